using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BridaVan.Configuration;

namespace BridaVan.Shared;

[ConfigVariant(Kind)]
public sealed record AirGapProvider : ProviderDefinition
{
    /// <summary>
    /// The kind's value in a configuration's <c>kind</c> —
    /// <c>providers[airgap].kind = airgap</c>.
    /// </summary>
    public const string Kind = "airgap";

    /// <summary>
    /// This value comes from the type, not from the configuration, so it is never written out.
    /// </summary>
    [JsonIgnore]
    public override ModelBridgeTarget Tab => ModelBridgeTarget.AirGap;

    /// <summary>
    /// The AirGap Hosting's URL, as its scheme, host and port.
    /// </summary>
    [Description("The base URL of the AirGap Hosting's API.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    public required string Endpoint { get; init => field = value.Trim().TrimEnd('/'); }

    /// <summary>
    /// The API key, if the hosting is one of those with one.
    /// </summary>
    [Description("The API key, if the hosting asks for one.")]
    [Secret]
    public string? ApiKey { get; init; }

    /// <summary>
    /// The protocol the provider's models are spoken in.
    /// </summary>
    [Description("The API its models speak: anthropic for Claude, openai-compatible for the others.")]
    public ModelProtocol Protocol { get; init; } = default;
}
