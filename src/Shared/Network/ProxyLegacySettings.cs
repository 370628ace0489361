using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared.Network;

/// <inheritdoc />
/// <remarks>
/// The proxy document lives in secure storage under a versioned key; only version 1 is read.
/// </remarks>
public sealed partial class ProxyLegacySettings : ILegacySettings
{
    /// <inheritdoc />
    public Type Section => typeof(ProxyConfig);

    /// <inheritdoc />
    public IReadOnlyList<string> LocalKeys => [];

    /// <inheritdoc />
    public IReadOnlyList<string> SecureKeys => [DocumentKey];

    /// <inheritdoc />
    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        // The store is opened at version 1 and only a version 1 document deserializes; any other
        // stored version yields null, so nothing is migrated.
        var settings = await new VersionedStore<ProxySettings>(
                secure,
                DocumentKey,
                1,
                static s => System.Text.Json.JsonSerializer.Serialize(s),
                static (json, version) => version == 1
                    ? System.Text.Json.JsonSerializer.Deserialize<ProxySettings>(json)
                    : null)
            .LoadAsync().ConfigureAwait(false);

        // No readable document means no proxy section, leaving the new configuration's own default
        // in place.
        return settings is null ? null : ProxyConfig.From(settings);
    }
}
