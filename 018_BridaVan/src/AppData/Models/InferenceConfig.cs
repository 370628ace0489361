using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.AppData.Models;

/// <summary>
/// The CLI's inference endpoint: where the model messages go.
/// <para>
/// It is not the model's own provider endpoint (that is a provider's <c>endpoint</c> and it applies there
/// only). The default names the release inference runtime; <c>BRIDAVAN_INFERENCE_ENDPOINT</c> points it elsewhere.
/// </para>
/// </summary>
[ConfigKey("inference")]
[Scopes(PersistenceScope.User, PersistenceScope.Local, Default = PersistenceScope.Local)]
public sealed partial record InferenceConfig : IConfigPart<BridaVanConfig>
{
    /// <summary>
    /// Where the model messages go.
    /// <para>
    /// <b>Magic value(s):</b> trimmed of surrounding whitespace, so a hand-edited path passes
    /// the validator rather than failing it on an invisible space, and a blank value falls back to
    /// the default. The default is the hosted inference, and the build's appsettings name the same
    /// one as the authored source: one answer for "what is BridaVan's inference" in every place it has one.
    /// </para>
    /// </summary>
    [Description("The BridaVan Inference API; the build's appsettings name it, a stored value or the variable points it elsewhere.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    [AppSetting("BridaVan:InferenceEndpoint")]
    [Env("BRIDAVAN_INFERENCE_ENDPOINT")]
    public string Endpoint
    {
        // The getter returns whatever init stored, so a read never sees untrimmed or blank text.
        get;
        init => field = string.IsNullOrWhiteSpace(value) ? DefaultEndpoint : value.Trim();
    } = DefaultEndpoint;

    /// <summary>
    /// Where the model messages go, as the service serves it: the default names BridaVan's
    /// inference when the service serves none at all.
    /// </summary>
    public static string EndpointOf(IConfigService? config) => config?.Get<InferenceConfig>().Endpoint ?? DefaultEndpoint;
}
