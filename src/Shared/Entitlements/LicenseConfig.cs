using System.ComponentModel;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Shared.Entitlements;

/// <summary>
/// The BridaVan license: the local key.
/// </summary>
[ConfigKey("license")]
[Scopes(PersistenceScope.Machine, PersistenceScope.ComputerUser, Default = PersistenceScope.ComputerUser)]
public sealed record LicenseConfig : IConfigPart<BridaVanConfig>
{
    /// <summary>The local license key.</summary>
    [Description("The local license key.")]
    [Inline]
    [Env("BRIDAVAN_LICENSE_KEY", null)]
    [Secret]
    [AppliesAfterRestart]
    public string? Key { get; init; }
}
