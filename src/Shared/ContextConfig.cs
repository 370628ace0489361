using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// Configuration for when and how a long conversation is summarized as it nears the
/// context window. Every property is nullable so that "unset" stays distinguishable from
/// an explicit value.
/// </summary>
public sealed record ContextConfig : IBridaVanConfig
{
    /// <summary>The context window, in tokens, for summarizing the conversation.</summary>
    [Description("The context window, in tokens, for summarizing the conversation.")]
    [Range(1, int.MaxValue, ErrorMessage = "must be a whole number of at least 1")]
    public int? MaxInputTokens { get; init; }

    /// <summary>The share of the context window at which the conversation is summarized.</summary>
    [Description("The share of the context window at which the conversation is summarized.")]
    [Range(0, 1.0, ErrorMessage = "must be a number between 0 and 1")]
    public double? TruncationThreshold { get; init; }
}
