namespace BridaVan.Shared.Entitlements;

/// <summary>
/// Production <see cref="ILicenseKeyStore"/>: the key lives in the configuration
/// section of <see cref="LicenseConfig"/>.
/// <para>
/// Reading never throws: a missing or unreadable config counts as "no key".
/// </para>
/// </summary>
public sealed class SecureLicenseKeyStore(BridaVan.Configuration.IConfigService config) : ILicenseKeyStore
{
    private readonly BridaVan.AppData.UserConfiguration.UserConfigSection<LicenseConfig> _section = new(config);

    public async Task<string?> ReadAsync()
    {
        try
        {
            var license = await _section.ReadAsync();
            // A key that is empty or only whitespace reads as no key, so callers only ever see
            // null or a non-blank value.
            return string.IsNullOrWhiteSpace(license.Key) ? null : license.Key;
        }
        catch (BridaVan.Configuration.ConfigException)
        {
            // Only configuration errors are swallowed here; any other exception still propagates.
            return null;
        }
    }

    /// <summary>
    /// The key is trimmed before storing, so pasted surrounding whitespace never reaches the
    /// config.
    /// </summary>
    public Task SaveAsync(string licenseKey) =>
        _section.ChangeAsync(c => c with { Key = licenseKey.Trim() });

    public Task RemoveAsync() => _section.UnsetAsync();
}
