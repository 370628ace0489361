using System.ComponentModel;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>The IDP (cloud VMs) section: its API endpoint, the key to it, and its web console.</summary>
[ConfigKey("idp")]
[Scopes(PersistenceScope.Machine, PersistenceScope.User, Default = PersistenceScope.User)]
public sealed record IdpConfig : IConfigPart<BridaVanConfig>
{
    [Description("The IDP API endpoint.")]
    public string? Endpoint { get; init; }

    [Description("The IDP API key (X-API-KEY).")]
    [Secret]
    public string? ApiKey { get; init; }

    [Description("The IDP web console, where API keys are made.")]
    public string? ConsoleUrl { get; init; }
}
