namespace BridaVan.Shared.Entitlements;

/// <summary>The secure storage key of <see cref="LicenseLegacySettings"/>.</summary>
public sealed partial class LicenseLegacySettings
{
    /// <summary>Where an earlier version kept the licence key in secure storage.</summary>
    public const string Key = "license_key";
}
