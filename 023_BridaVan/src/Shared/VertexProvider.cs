using System.ComponentModel;
using System.Text.Json.Serialization;
using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// This kind has no endpoint or key. Project and Location are required and are stored as given,
/// without any trimming. A null Credentials means the computer's own Google login is used.
/// </summary>
[ConfigVariant(Kind)]
public sealed record VertexProvider : ProviderDefinition
{
    /// <summary>
    /// The kind's value in a configuration's <c>kind</c> —
    /// <c>providers[vertex].kind = vertex</c>.
    /// </summary>
    public const string Kind = "vertex";

    /// <summary>
    /// Fixed to Vertex by the type and never serialized.
    /// </summary>
    [JsonIgnore]
    public override ModelBridgeTarget Tab => ModelBridgeTarget.Vertex;

    /// <summary>
    /// The Google Cloud project Claude is enabled in.
    /// </summary>
    [Description("The Google Cloud project with Claude enabled.")]
    [Host]
    public required string Project { get; init; }

    /// <summary>
    /// The Vertex AI location — <c>us-central1</c>, <c>europe-west4</c> and so
    /// forth, where requests are processed.
    /// </summary>
    [Description("The Vertex AI location, where requests are processed.")]
    [Host]
    public required string Location { get; init; }

    /// <summary>
    /// The service account's credentials JSON, inline — or none, for authenticating
    /// with the computer's own Google login instead.
    /// </summary>
    [Description("The Google credentials JSON; none uses this computer's Google login.")]
    [Secret]
    public string? Credentials { get; init; }
}
