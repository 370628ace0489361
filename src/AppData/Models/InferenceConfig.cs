using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.AppData.Models;

/// <summary>
/// Where hosted inference answers and the credentials its calls run as — the one place every
/// part of the application reads them from (<see cref="Endpoint"/>,
/// <see cref="WorkspaceId"/>, <see cref="Token"/>, <see cref="Authorization"/>).
/// </summary>
/// <remarks>
/// The settings are kept in the user scope or the back-office scope, the user scope by default.
/// Without a setting the endpoint is <see cref="DefaultEndpoint"/>.
/// </remarks>
[ConfigKey("inference")]
[Scopes(PersistenceScope.BackOffice, PersistenceScope.User, Default = PersistenceScope.User)]
public sealed record InferenceConfig : IConfigPart<BridaVanConfig>
{
    /// <summary>Hosted BridaVan inference — the built-in default, where there is no setting or variable.</summary>
    public const string DefaultEndpoint = "https://inference.example/";

    /// <summary>BridaVan Inference API — HTTP endpoint.</summary>
    [Description("The BridaVan Inference API; the build's appsettings name it, a stored value or the variable points it elsewhere.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    [AppSetting("BridaVan:InferenceEndpoint")]
    [Env("BRIDAVAN_INFERENCE_ENDPOINT")]
    public string Endpoint
    {
        get;
        // Blank or whitespace input resets to the default instead of storing an empty endpoint, so
        // Endpoint is never empty.
        init => field = string.IsNullOrWhiteSpace(value) ? DefaultEndpoint : value.Trim();
    } = DefaultEndpoint;

    /// <summary>Your BridaVan workspace — for a caller that is not signed in.</summary>
    [Description("Your BridaVan workspace, for a caller that is not signed in.")]
    [Env("BRIDAVAN_WORKSPACE_ID")]
    public string? WorkspaceId
    {
        get;
        // Blank input is stored as null, which HasCredentials relies on when it checks for a
        // workspace.
        init => field = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>An access token of that workspace — for a caller that isn't signed in.</summary>
    [Description("An access token of that workspace, from the BridaVan Hub (your workspace → Access tokens).")]
    [Secret]
    [Env("BRIDAVAN_TOKEN")]
    public string? Token
    {
        get;
        init;
    }

    /// <summary>The raw value of the <c>Authorization</c> header sent to BridaVan Inference, set instead of the token.</summary>
    [Description("A complete Authorization header for BridaVan Inference, sent instead of the token.")]
    [Secret]
    [Env("BRIDAVAN__AUTHORIZATION")]
    public string? Authorization
    {
        get;
        init;
    }

    /// <summary>Both a workspace and a credential — the caller is not signed in.</summary>
    public bool HasCredentials => WorkspaceId is not null
        && (!string.IsNullOrEmpty(Token) || !string.IsNullOrEmpty(Authorization));

    /// <summary>
    /// The endpoint in force for this configuration service — the one the user set, else the
    /// built-in default.
    /// </summary>
    public static string EndpointOf(IConfigService? config)
        => config?.Get<InferenceConfig>().Endpoint ?? DefaultEndpoint;

    /// <inheritdoc />
    public IBridaVanConfig AfterChangeFrom(IBridaVanConfig? previous, DateTimeOffset now)
    {
        // A token is good for one workspace on one API — pointing the endpoint somewhere else
        // takes the token along, so it never answers from the old place under the new one.
        if (previous is not InferenceConfig before
            || string.Equals(Endpoint, before.Endpoint, StringComparison.OrdinalIgnoreCase))
        {
            // With no previous configuration, or an endpoint differing only in case, both
            // credentials are kept.
            return this;
        }

        // Only a credential carried over unchanged is cleared; one set in the same change as the
        // new endpoint is kept, e.g. a new token given together with the new URL survives.
        return this with
        {
            Token = Token is not null && Token == before.Token ? null : Token,
            Authorization = Authorization is not null && Authorization == before.Authorization
                ? null
                : Authorization,
        };
    }
}
