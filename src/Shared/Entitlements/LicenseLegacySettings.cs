using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared.Entitlements;

/// <inheritdoc />
/// <remarks>
/// One secure value without a version document; a blank value is no key at all.
/// </remarks>
public sealed partial class LicenseLegacySettings : ILegacySettings
{
    /// <inheritdoc />
    public Type Section => typeof(LicenseConfig);

    /// <inheritdoc />
    public IReadOnlyList<string> LocalKeys => [];

    /// <inheritdoc />
    public IReadOnlyList<string> SecureKeys => [Key];

    /// <inheritdoc />
    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        // The license is a single secure value with no version document around it.
        var key = await secure.GetAsync(Key).ConfigureAwait(false);

        // An empty or whitespace-only value migrates as no key; otherwise surrounding whitespace
        // is trimmed, so " ABC " becomes "ABC".
        return string.IsNullOrWhiteSpace(key) ? null : new LicenseConfig { Key = key.Trim() };
    }
}
