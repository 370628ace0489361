using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BridaVan.Configuration;

namespace BridaVan.Shared;

[ConfigVariant(Kind)]
public sealed record AzureProvider : ProviderDefinition
{
    /// <summary>
    /// The kind's value in a configuration's <c>kind</c> —
    /// <c>providers[azure].kind = azure</c>.
    /// </summary>
    public const string Kind = "azure";

    /// <summary>
    /// Fixed by the type and left out of the JSON, like every Tab.
    /// </summary>
    [JsonIgnore]
    public override ModelBridgeTarget Tab => ModelBridgeTarget.Azure;

    /// <summary>
    /// The Foundry resource's endpoint, as its scheme, host and port (and path).
    /// </summary>
    [Description("The Foundry resource's endpoint: ending in /anthropic for Claude, /openai/v1 for the others.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    public required string Endpoint { get; init => field = value.Trim().TrimEnd('/'); }

    /// <summary>
    /// The resource's API key.
    /// </summary>
    [Description("The resource's API key.")]
    [Secret]
    public string? ApiKey { get; init; }

    /// <summary>
    /// The protocol the provider's models are spoken in.
    /// </summary>
    [Description("The API its models speak: anthropic for Claude, openai-compatible for the others.")]
    public ModelProtocol Protocol { get; init; } = default;
}
