using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BridaVan.Configuration;

namespace BridaVan.Shared;

[ConfigVariant(Kind)]
public sealed record OpenAiCompatibleProvider : ProviderDefinition
{
    /// <summary>
    /// The kind's value in a configuration's <c>kind</c> —
    /// <c>providers[local].kind = openai-compatible</c>.
    /// </summary>
    public const string Kind = "openai-compatible";

    /// <summary>
    /// The provider's base URL, as its scheme, host and port (and path).
    /// </summary>
    [Description("The base URL of the provider's API.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    public required string Endpoint { get; init => field = value.Trim().TrimEnd('/'); }

    /// <summary>
    /// The API key, if the endpoint asks for one.
    /// </summary>
    [Description("The API key.")]
    [Secret]
    public string? ApiKey { get; init; }
}
