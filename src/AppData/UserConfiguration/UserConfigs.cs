#pragma warning disable S1144 // Definitive pragma for: https://github.com/SonarSource/sonar-dotnet/issues/4991

using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using BridaVan.AppData.Settings;
using BridaVan.AppData.Storage;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.AppData.UserConfiguration;

/// <summary>
/// The UI-independent pieces of the one catalog and the one document the SDK, the CLI and the
/// UI share, which live next to storage and configuration: the catalog over the assemblies
/// given, the store over storage, building the service over the store, fetching with defaults
/// for the clients that cannot fail, and carrying over an earlier version's settings. The
/// typed surface (one section per catalog type, over the service) is <see cref="UserConfigSection{T}"/>;
/// reading, issuing and rendering settings is <c>BridaVan.Configuration.Cli.ConfigSchemaCommands</c>
/// over it.
/// </summary>
public static class UserConfigs
{
    /// <summary>
    /// One catalog per set of assemblies, built once and then shared: a scan reads every property
    /// of every type in the assemblies of this SDK and of every runner, the documentation attribute
    /// of each, the converter for its type and the enums among them, so an invocation that reads
    /// the document and then writes it must not pay for it twice (and other runners' assemblies
    /// must not delay the first command of an SDK). Sets that contain the same assemblies share
    /// one catalog, whatever their order.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConfigSchema> Catalogs = new(StringComparer.Ordinal);

    /// <summary>
    /// The storages whose earlier settings were carried over by this process at start.
    /// </summary>
    private static readonly ConditionalWeakTable<ILocalStorage, object> MigratedAtStart = new();

    /// <summary>
    /// The catalog over the assemblies scanned, built at most once for each set of them.
    /// </summary>
    public static ConfigSchema CatalogOf(params Assembly[] assemblies)
    {
        // The key is the sorted, distinct assembly full names joined by '|', so {A, B}, {B, A} and
        // {A, B, A} share one catalog.
        var key = string.Join('|', assemblies.Select(a => a.FullName).Distinct().Order(StringComparer.Ordinal));
        // GetOrAdd can run the factory on more than one thread at once for a new key; only one
        // result is kept, so a racing caller may pay for an extra scan but all callers see the
        // same catalog.
        return Catalogs.GetOrAdd(key, _ => ConfigSchema.Scan(assemblies));
    }

    /// <summary>
    /// The line reported when settings of an earlier version wait for the Keychain to be unlocked.
    /// </summary>
    public const string WaitsForKeychainLine = "Some settings of an earlier version wait for an unlocked Keychain; they are carried over at the next start that can read it.";

    /// <summary>
    /// The catalog over this assembly.
    /// </summary>
    public static ConfigSchema AppData => CatalogOf(typeof(UserConfigs).Assembly);

    /// <summary>
    /// How the SDK and the CLI reach the catalog and the document: over the storage they are asked
    /// to run under, with the application data directory backing the lock that keeps writers to at
    /// most one at a time, and with earlier settings carried over to where they belong.
    /// Passing the secure storage makes secrets storable and walks the keychain routing a stale
    /// document left behind: the CLI wants it, for it is the command-line tool and the endpoint the
    /// UI talks to. Migration is the UI's to do, once.
    /// </summary>
    public static UserConfigStore StoreOver(ConfigSchema catalog, ILocalStorage local, ISecureStorage? secure) => new(
        catalog,
        local,
        secure ?? NoSecrets.Instance,
        LockBeside(local),
        secretsAreStorable: secure != null,
        migratedAtStart: MigratedAtStart.TryGetValue(local, out _));

    /// <summary>
    /// The service every client shares (the <c>BridaVanSettings</c> constant is the name its values
    /// use on the command line): defaults under file under overrides, while this process runs,
    /// questioning a required value only where there is a terminal to ask, and reporting which
    /// reader answered only with the CLI's <c>-v</c>.
    /// </summary>
    public static ConfigService ServiceOver(ConfigSchema catalog, ILocalStorage local, ISecureStorage? secure, Func<IReadOnlyList<ConfigLayer>>? layers = null, TimeProvider? time = null) => new(
        catalog,
        [StoreOver(catalog, local, secure)],
        layers,
        time);

    /// <summary>
    /// The inter-process lock for writes to this store's settings, in the application data
    /// directory whenever the storage is one. <c>null</c> for other storage.
    /// </summary>
    public static SettingsLock? LockBeside(ILocalStorage local)
    {
        // The lock file sits at locks/settings under the application data root; every store over
        // the same root shares it.
        var root = AppDataRootOf(local);
        return root == null
            ? null
            : new SettingsLock(Path.Combine(root, "locks", "settings"));
    }

    /// <summary>
    /// The document a UI reads and writes through <see cref="LockBeside"/>: the configuration
    /// document beside the settings file in the application data directory. <c>null</c> for
    /// other storage.
    /// </summary>
    public static string? DocumentBeside(ILocalStorage local)
    {
        // The document path is bridavan.json under the same root as the lock, so the lock guards
        // the document a UI reads.
        var root = AppDataRootOf(local);
        return root == null
            ? null
            : Path.Combine(root, "bridavan.json");
    }

    /// <summary>
    /// The application data directory a file storage is rooted in (the parent of its settings
    /// directory), or <c>null</c> for storage that is not one.
    /// </summary>
    private static string? AppDataRootOf(ILocalStorage local) =>
        local is FileLocalStorage files == false
            ? null
            : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(files.BaseDirectory));

    /// <summary>
    /// What a client needs the file to say: loads it, or, where it cannot be read (corrupt, or
    /// unreadable under this user), substitutes the catalog's defaults, because a client that
    /// cannot read its settings must still run. The values that could not be read show up in the
    /// settings command, removing them starts from defaults, and that command is how they are
    /// found out about.
    /// </summary>
    public static async Task<Config> LoadOrDefaultsAsync(IConfigStore store, ConfigSchema catalog)
    {
        try
        {
            // A store that returns null, with nothing stored, yields the catalog's defaults just
            // as an unreadable file does.
            return await store.LoadAsync().ConfigureAwait(false) ?? Config.Defaults(catalog);
        }
        catch (ConfigException)
        {
            return Config.Defaults(catalog);
        }
    }

    /// <summary>
    /// The settings an earlier version wrote where this one does not keep them, carried over to
    /// where they belong, one time: the values below where the first section of the token
    /// document carries them (the cloud storage's definition and proxy), the local
    /// <c>HuggingFaceHubAuthenticated</c>, and every per setting override whose location name
    /// this catalog still reads. Values that are already where they belong, that this catalog
    /// does not reach for, or that already have a value where they are read from, stay as they
    /// are. The first two families are exact matches for the locations they left behind, so no
    /// substitute of any kind enters these settings. A no-op at every start after the first that
    /// can write the document (<see cref="UserConfigNotice.MigrationMarkerPath"/>, written once
    /// it has read the document: the earlier version's document does not go away); where the
    /// document is still behind a locked secure storage, values previously carried over wait for
    /// it, and the earlier version's document still holds them until the document is readable.
    /// Where the settings cannot be written (unusable, or another set is in progress now), the
    /// lines say so and no marker is written yet: the carry over retries at the next start that
    /// can write them. A busy lock or an unreadable legacy document does not raise: the client
    /// has to start even though a legacy document or its keychain cannot be read until the UI
    /// answers. The lines say what happened, blank where there is nothing to tell: saying
    /// something on every invocation is noise, and the carry over happens once.
    /// </summary>
    public static async Task<IReadOnlyList<string>> MigrateAsync(ConfigSchema catalog, ILocalStorage local, ISecureStorage secure)
    {
        // The carry over uses its own store rather than one from StoreOver, with the real secure
        // storage, secrets storable and migratedAtStart false, so it always attempts the move.
        var store = new UserConfigStore(catalog, local, secure, LockBeside(local), secretsAreStorable: true, migratedAtStart: false);
        // The storage is recorded before the carry over runs, so a store built later by StoreOver
        // in this process reports migratedAtStart even when the carry over below raises or only
        // reports its failure in the lines.
        MigratedAtStart.AddOrUpdate(local, catalog);
        try
        {
            IReadOnlyList<string> lines = [.. (await store.MigrateAsync().ConfigureAwait(false)).Select(e => $"Setting {e}")];
            if (!store.WaitsForKeychain)
            {
                return lines;
            }
            // A notice is written only when the store reports it still waits for the keychain;
            // otherwise the lines are returned without touching the notice.
            await UserConfigNotice.WriteAsync(local, [WaitsForKeychainLine]).ConfigureAwait(false);
            // The keychain line goes after the carried over lines, so a caller sees what moved
            // before what still waits.
            return [.. lines, WaitsForKeychainLine];
        }
        catch (Exception exception) when (exception is SettingBusyException || UserConfigMigration.CannotBeRead(exception))
        {
            // The exception's own message is appended, so the notice and the returned line say why
            // the carry over did not happen.
            var message = "The settings of an earlier version were not carried over: " + exception.Message;
            // The same message is both written as a notice and returned, so a client that ignores
            // the returned lines can still find it in the notice.
            await UserConfigNotice.WriteAsync(local, [message]).ConfigureAwait(false);
            return [message];
        }
    }

    /// <summary>
    /// Secrets are unavailable where nothing was asked to store them: empty reads, and nothing
    /// is written over them where the secrets are a separate storage from the settings.
    /// </summary>
    private sealed class NoSecrets : ISecureStorage
    {
        /// <summary>
        /// One shared instance serves every store built without secure storage; it holds no state.
        /// </summary>
        public static NoSecrets Instance { get; } = new();

        /// <summary>
        /// Every key reads as absent, so a secret value is never found through this storage.
        /// </summary>
        public Task<string?> GetAsync(string key) => Task.FromResult<string?>(null);

        /// <summary>
        /// Writes are discarded, which is why StoreOver also passes secretsAreStorable false when
        /// no secure storage is given.
        /// </summary>
        public Task SetAsync(string key, string? value) => Task.CompletedTask;

        public Task RemoveAsync(string key) => Task.CompletedTask;
    }
}

/// <summary>
/// The typed surface in one access to a type group of the catalog, over the shared service: a
/// client that edits one group reads it, changes it which starts from the layers in order,
/// writes only what could take effect, and reports back, and clears a group whose properties are
/// not required to settle on nothing, with the service holding the one copy in the process and
/// the store's file lock holding between instances: the typed <see cref="ConfigService.Get{T}"/>
/// and <see cref="ConfigService.ChangeAsync{T}"/>, on a fixed scope, for the caller running in
/// the process that runs the service. Status, in the scope of the caller, and running the
/// command lines are the CLI's (<c>BridaVan.Configuration.Cli.ConfigSchemaCommands</c>).
/// </summary>
/// <param name="config">The shared service over the catalog over the storage.</param>
public sealed class UserConfigSection<T>(IConfigService config)
    where T : class, IBridaVanConfig
{
    /// <summary>
    /// The settings of every type group of the catalog, loaded first, the values an upgraded
    /// document happens to miss serve their defaults, so every type group reads without
    /// exception, including the configuration's own, with whatever a reader stashes answered
    /// from alongside what the terminal said.
    /// </summary>
    public async Task<T> ReadAsync()
    {
        try
        {
            // Loading first refreshes the service's copy, so Get below answers from the current
            // document when it can be read.
            await config.LoadAsync().ConfigureAwait(false);
        }
        catch (ConfigException)
        {
            // Every type group has a default, so what could not be read (a reader that raises,
            // or stored secrets that are readable no longer) serves one instead of failing
            // every caller alike.
        }
        // After a failed load this still returns a value, built from whatever the service holds or
        // the type's defaults.
        return config.Get<T>();
    }

    /// <summary>
    /// Changes the type group through the service (load, change the fresh value, which starts
    /// from defaults under the document, save), writing only what could take effect in the
    /// shared document, the per terminal process overrides, questioning nothing: the values a
    /// client's side sets, if any, the orchestrator's command line persisting its options, and
    /// what the logged in account does to account scope values.
    /// </summary>
    public async Task<T> ChangeAsync(Func<T, IBridaVanConfig> change)
    {
        // The load happens before the change so the change starts from the document as it is now;
        // a load failure here is not caught and stops the change.
        await config.LoadAsync().ConfigureAwait(false);
        // Only the resulting value is returned to the caller; the rest of the change result is
        // dropped.
        return (await config.ChangeAsync(change).ConfigureAwait(false)).Value;
    }

    /// <summary>
    /// Clears the type group: removes it from the shared document, the per terminal process
    /// overrides, and the stored secrets, and settles until only a layer later than the document
    /// decides. What a login or logout clears, through the service.
    /// </summary>
    public async Task UnsetAsync()
    {
        // Loading first makes the unset act on the current document; a failure raises instead of
        // clearing a stale copy.
        await config.LoadAsync().ConfigureAwait(false);
        await config.UnsetAsync<T>().ConfigureAwait(false);
    }
}
