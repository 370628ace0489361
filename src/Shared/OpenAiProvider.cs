using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// The endpoint is optional here. A blank value is stored as null, which means OpenAI's own API is
/// used.
/// </summary>
[ConfigVariant(Kind)]
public sealed record OpenAiProvider : ProviderDefinition
{
    /// <summary>
    /// The kind's value in a configuration's <c>kind</c> —
    /// <c>providers[openai].kind = openai</c>.
    /// </summary>
    public const string Kind = "openai";

    /// <summary>
    /// The environment variable the API key is read from by default.
    /// </summary>
    public const string DefaultApiKeyVariable = "OPENAI_API_KEY";

    /// <summary>
    /// The API's URL, as its scheme, host and port; none uses OpenAI's own.
    /// </summary>
    [Description("The base URL of the API; none uses OpenAI's own.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    public string? Endpoint
    {
        get;
        init
        {
            // The null-conditional lets a null value pass straight through instead of throwing.
            var trimmed = value?.Trim().TrimEnd('/');
            // If only spaces or slashes were given, such as " / ", the result is empty and is
            // stored as null.
            field = trimmed is { Length: > 0 } ? trimmed : null;
        }
    }

    /// <summary>
    /// The API key.
    /// </summary>
    [Description("The API key.")]
    [Secret]
    public string? ApiKey { get; init; }
}
