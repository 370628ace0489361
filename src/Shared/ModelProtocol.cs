using System.Text.Json.Serialization;

namespace BridaVan.Shared;

/// <summary>The wire protocol a stored provider speaks.</summary>
public enum ModelProtocol
{
    /// <summary>The OpenAI-compatible request shape.</summary>
    [JsonStringEnumMemberName("openai-compatible")]
    OpenAiCompatible = 0,

    /// <summary>The Anthropic request shape.</summary>
    [JsonStringEnumMemberName("anthropic")]
    Anthropic = 1,
}
