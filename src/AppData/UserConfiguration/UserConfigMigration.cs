using System.Security.Cryptography;
using System.Text.Json;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.AppData.UserConfiguration;

/// <summary>
/// Carries the settings an earlier version kept as loose keys of local and secure storage (<see cref="ILegacySettings"/>)
/// into the user's configuration document, once: a marker in local storage says it is done.
/// </summary>
public static class UserConfigMigration
{
    /// <summary>The local storage key marking the carry-over done.</summary>
    public const string MarkerKey = "user_config_migrated";

    /// <summary>Whether reading an old value failed in a way that leaves its section at its default instead of stopping the carry-over.</summary>
    public static bool CannotBeRead(Exception exception) => exception is JsonException or FormatException or IOException
        or UnauthorizedAccessException or CryptographicException or ConfigException or InvalidOperationException;

    /// <summary>Runs every legacy reader the catalog's assemblies carry over <paramref name="config"/>; null when the carry-over was already done.</summary>
    public static async Task<ConfigMigrationResult?> RunAsync(Config config, ILocalStorage local, ISecureStorage secure, CancellationToken cancellationToken = default)
    {
        if (await local.GetAsync(MarkerKey).ConfigureAwait(false) is not null)
        {
            return null;
        }

        var migrations = ConfigMigrations.In<UserKeys>(config.Catalog.Sections.Select(s => s.Type.Assembly));
        return await ConfigMigrations.RunAsync(config, migrations, new UserKeys(local, secure), CannotBeRead, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Marks the carry-over done.</summary>
    public static Task MarkDoneAsync(ILocalStorage local) => local.SetAsync(MarkerKey, DateTimeOffset.UtcNow.ToString("O"));
}
