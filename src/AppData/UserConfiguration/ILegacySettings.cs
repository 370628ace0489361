using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.AppData.UserConfiguration;

/// <summary>
/// Where an earlier version kept one section's settings, as loose keys of local and secure storage, and how to read
/// them as the section; <see cref="UserConfigMigration"/> carries them over once and then removes the keys.
/// </summary>
public interface ILegacySettings : IConfigMigration<UserKeys>
{
    /// <summary>The section the keys fill.</summary>
    Type Section { get; }

    /// <summary>The local storage keys the earlier version wrote.</summary>
    IReadOnlyList<string> LocalKeys { get; }

    /// <summary>The secure storage keys the earlier version wrote.</summary>
    IReadOnlyList<string> SecureKeys => [];

    /// <summary>The section as the keys hold it; null when they hold nothing.</summary>
    Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure);

    Type IConfigMigration<UserKeys>.Part => Section;

    Task<IBridaVanConfig?> IConfigMigration<UserKeys>.ReadAsync(UserKeys source, CancellationToken cancellationToken) =>
        ReadAsync(source.Local, source.Secure);

    async Task IConfigMigration<UserKeys>.ForgetAsync(UserKeys source, CancellationToken cancellationToken)
    {
        foreach (var key in LocalKeys)
        {
            await source.Local.RemoveAsync(key).ConfigureAwait(false);
        }

        foreach (var key in SecureKeys)
        {
            await source.Secure.RemoveAsync(key).ConfigureAwait(false);
        }
    }
}
