namespace BridaVan.Shared.Network;

/// <summary>The secure storage key of <see cref="ProxyLegacySettings"/>.</summary>
public sealed partial class ProxyLegacySettings
{
    /// <summary>Where an earlier version kept its proxy document in secure storage.</summary>
    public const string DocumentKey = "proxy_settings";
}
