using System.Text.Json.Nodes;
using BridaVan.AppData.Settings;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared.Storage;

namespace BridaVan.AppData.UserConfiguration;

/// <summary>
/// This OS user's settings: one document (<c>bridavan.json</c> in the application data folder when the local storage
/// is that folder's, else a value of the local storage), its secrets kept in secure storage with a reference to each in
/// the document (<see cref="SecretRef"/>). Writers take <paramref name="settingsLock"/>, so programs change it one at a time.
/// </summary>
/// <param name="secretsAreStorable">Whether a secret may be written; where not, writing one is refused.</param>
/// <param name="migratedAtStart">Whether this process already carried over the earlier version's settings.</param>
public sealed class UserConfigStore(
    ConfigSchema catalog,
    ILocalStorage local,
    ISecureStorage secure,
    SettingsLock? settingsLock = null,
    bool secretsAreStorable = false,
    bool migratedAtStart = false) : IConfigStore
{
    /// <summary>The value of the local storage holding the document where it is no file.</summary>
    public const string DocumentKey = "bridavan_settings";

    private static readonly SemaphoreSlim InProcess = new(1, 1);

    private readonly string? _file = UserConfigs.DocumentBeside(local);

    private string Origin => _file ?? "the user's settings";

    public PersistenceScope Scope => PersistenceScope.User;

    /// <summary>Whether settings of an earlier version could not be carried over because secure storage could not be read.</summary>
    public bool WaitsForKeychain { get; private set; }

    public async Task<Config> LoadAsync(CancellationToken cancellationToken = default)
    {
        var raw = ConfigDocument.Raw(await ReadAsync().ConfigureAwait(false), Origin);
        var unread = new List<string>();
        foreach (var field in catalog.FieldsIn(raw).Where(static f => f.Secret).ToList())
        {
            if (SecretRef.OsKeychainNameOf(SecretRef.FromJson(JsonPath.Get(raw, field.Segments))) is not { } name)
            {
                continue;
            }

            string? value;
            try
            {
                value = await secure.GetAsync(name).ConfigureAwait(false);
            }
            catch (Exception e) when (UserConfigMigration.CannotBeRead(e))
            {
                unread.Add(field.Path);
                value = null;
            }

            if (value is null)
            {
                JsonPath.Remove(raw, field.Segments);
            }
            else
            {
                JsonPath.Set(raw, field.Segments, JsonValue.Create(value));
            }
        }

        return Config.FromRaw(catalog, raw, null, Origin).WithUnread(unread);
    }

    public Task<Config> UpdateAsync(Func<Config, Config> change, CancellationToken cancellationToken = default) =>
        UpdateAsync(change, static _ => Task.CompletedTask, cancellationToken);

    public async Task<Config> UpdateAsync(Func<Config, Config> change, Func<Config, Task> whileLocked, CancellationToken cancellationToken = default)
    {
        await InProcess.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var held = settingsLock is null ? null : await settingsLock.AcquireAsync("bridavan.json", cancellationToken).ConfigureAwait(false);
            var current = await LoadAsync(cancellationToken).ConfigureAwait(false);
            var next = change(current);
            if (!Equals(next, current))
            {
                await WriteAsync(current, next).ConfigureAwait(false);
            }

            await whileLocked(next).ConfigureAwait(false);
            return next;
        }
        finally
        {
            InProcess.Release();
        }
    }

    /// <summary>
    /// Carries over the earlier version's settings once (unless this process did at start), then resets the values
    /// that fail their checks; returns what could not be used.
    /// </summary>
    public async Task<IReadOnlyList<ConfigError>> MigrateAsync(CancellationToken cancellationToken = default)
    {
        var errors = new List<ConfigError>();
        if (!migratedAtStart)
        {
            var written = await UpdateAsync(c => c, async current =>
            {
                if (await UserConfigMigration.RunAsync(current, local, secure, cancellationToken).ConfigureAwait(false) is not { } result)
                {
                    return;
                }

                errors.AddRange(result.Report);
                WaitsForKeychain = result.Failed.Count > 0;
                if (result.Migrated.Count > 0)
                {
                    await WriteAsync(current, result.Config).ConfigureAwait(false);
                }

                if (!WaitsForKeychain)
                {
                    await UserConfigMigration.MarkDoneAsync(local).ConfigureAwait(false);
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        var config = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var (cleaned, reset) = ConfigValidator.ResetInvalid(config);
        if (reset.Count > 0)
        {
            await UpdateAsync(_ => cleaned, cancellationToken).ConfigureAwait(false);
        }

        return [.. errors, .. reset];
    }

    private Task<string?> ReadAsync() =>
        _file is null ? local.GetAsync(DocumentKey)
        : File.Exists(_file) ? File.ReadAllTextAsync(_file)! : Task.FromResult<string?>(null);

    /// <summary>Writes <paramref name="next"/>: its secrets to secure storage, references to them in the document; secrets it dropped are removed.</summary>
    private async Task WriteAsync(Config current, Config next)
    {
        var raw = next.ToRaw();
        var kept = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in catalog.FieldsIn(raw).Where(static f => f.Secret).ToList())
        {
            if (JsonPath.Get(raw, field.Segments) is not JsonValue value || !value.TryGetValue<string>(out var secret))
            {
                continue;
            }

            if (!secretsAreStorable)
            {
                throw new ConfigValueInvalidException(field.Path, Origin, "is a secret, which this program does not store");
            }

            var reference = SecretRef.ToOsKeychainRef(PersistenceScope.User, field.Path);
            await secure.SetAsync(SecretRef.OsKeychainNameOf(reference)!, secret).ConfigureAwait(false);
            JsonPath.Set(raw, field.Segments, SecretRef.ToJson(reference));
            kept.Add(field.Path);
        }

        var before = current.ToRaw();
        foreach (var field in catalog.FieldsIn(before).Where(f => f.Secret && !kept.Contains(f.Path) && JsonPath.Get(before, f.Segments) is not null).ToList())
        {
            await secure.RemoveAsync(SecretRef.OsKeychainNameOf(SecretRef.ToOsKeychainRef(PersistenceScope.User, field.Path))!).ConfigureAwait(false);
        }

        var text = ConfigDocument.Write(raw);
        if (_file is null)
        {
            await local.SetAsync(DocumentKey, text).ConfigureAwait(false);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            await BridaVan.Shared.IO.AtomicFile.WriteAllTextAsync(_file, text).ConfigureAwait(false);
        }
    }
}
