using System.Text.Json;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared.Secrets;

/// <summary>
/// Stores secrets and enrolled authenticators in the platform's secret storage (DPAPI on
/// Windows, Keychain on macOS, libsecret on Linux). Encrypted at rest, tied to the OS account.
/// When a project is open, its secrets and authenticators live under a key of their own, so the
/// same secret name means different things for different clients; with no project open it falls back
/// to one unqualified key. Secrets and authenticators share a name space because they are the same
/// kind of thing - the names a flow can reference - and a flow resolves only one, so a name has to
/// mean one thing.
/// </summary>
public sealed class SecureSecretStore(ISecureStorage storage, IProjectScope scope) : ISecretStore
{
    private const string LegacyKey = "secrets";

    /// <inheritdoc />
    public bool IsAvailable => true;

    /// <summary>
    /// The storage key for secrets: the unqualified fallback key when no project is open. Every
    /// project that has a path gets its own entry instead - otherwise opening a second project
    /// would overwrite secrets the first one had loaded.
    /// </summary>
    private string CurrentKey
    {
        get
        {
            var project = scope.CurrentProjectPath;
            // The project path is used verbatim as a suffix: an open project at /work/a stores
            // under "secrets_/work/a". Different paths always give different keys.
            return project is null ? LegacyKey : $"{LegacyKey}_{project}";
        }
    }

    /// <summary>
    /// Like <see cref="CurrentKey"/>, authenticators sit under their own key rather than inside
    /// the secrets item.
    /// </summary>
    private string AuthenticatorKey
    {
        get
        {
            var project = scope.CurrentProjectPath;
            // Unlike secrets, authenticators have no fallback to the unqualified key when a
            // project's entry is empty.
            return project is null ? "authenticators" : $"authenticators_{project}";
        }
    }

    /// <summary>
    /// Built per call so the key reflects the project open right now. Deserialization yields a
    /// case-sensitive dictionary, so it is copied under OrdinalIgnoreCase. Stored names differing
    /// only in case would make that copy throw.
    /// </summary>
    private VersionedStore<Dictionary<string, StoredSecret>> StoreFor(string key) => new(
        storage,
        key,
        1,
        s => JsonSerializer.Serialize(s),
        (json, version) => version switch
        {
            1 => JsonSerializer.Deserialize<Dictionary<string, StoredSecret>>(json)
                is { } items
                ? new Dictionary<string, StoredSecret>(items, StringComparer.OrdinalIgnoreCase)
                : null,
            // Intentionally null: treated as "nothing stored". Not worth wiping an unreadable blob.
            _ => null,
        });

    /// <summary>
    /// A property rather than a field, so each access picks up the currently open project.
    /// </summary>
    private VersionedStore<Dictionary<string, StoredAuthenticator>> AuthenticatorStore => new(
        storage,
        AuthenticatorKey,
        1,
        a => JsonSerializer.Serialize(a),
        (json, version) => version switch
        {
            1 => JsonSerializer.Deserialize<Dictionary<string, StoredAuthenticator>>(json)
                is { } items
                ? new Dictionary<string, StoredAuthenticator>(items, StringComparer.OrdinalIgnoreCase)
                : null,
            _ => null,
        });

    /// <inheritdoc />
    public async Task<IReadOnlyList<SecretInfo>> ListAsync()
    {
        var secrets = from s in await LoadAsync().ConfigureAwait(false)
                      select new SecretInfo(s.Key, s.Value.Description, s.Value.AgentVisible);

        // Authenticators are always reported as hidden from the assistant, whatever was stored.
        var authenticators = from a in await LoadAuthenticatorsAsync().ConfigureAwait(false)
                             select new SecretInfo(a.Key, a.Value.Description, AgentVisible: false, SecretKind.Totp);

        return [.. secrets.Concat(authenticators).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, string>> GetAllAsync()
    {
        var secrets = await LoadAsync().ConfigureAwait(false);
        // Only ordinary values; setup keys come from GetTotpSetupKeysAsync. Visibility is not
        // filtered here.
        return secrets.ToDictionary(s => s.Key, s => s.Value.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task SetAsync(string name, string value, string description = "", bool agentVisible = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Taken in either form is taken - a secret and an authenticator resolve by the same name,
        // and a flow names one of them. Checked both ways precisely because the two are stored
        // apart now: without this, setting a secret over an authenticator's name would shadow it
        // for as long as the secret exists, and vice versa.
        var authenticators = await LoadAuthenticatorsAsync().ConfigureAwait(false);
        await RefuseIfTakenAsync(name, authenticators, "an enrolled authenticator").ConfigureAwait(false);

        var secrets = await LoadAsync().ConfigureAwait(false);
        // Stored under the trimmed name, replacing any existing entry of the same name in any
        // case, description and visibility included.
        secrets[name.Trim()] = new StoredSecret(value, description, agentVisible);
        await StoreFor(CurrentKey).SaveAsync(secrets).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SetTotpAsync(string name, string setupKey, string description = "")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Checked both ways - see SetAsync. In particular, an authenticator cannot silently
        // displace a stored value: the name a flow already resolves must not start meaning a
        // seed.
        var secrets = await LoadAsync().ConfigureAwait(false);
        await RefuseIfTakenAsync(name, secrets, "a stored secret").ConfigureAwait(false);

        var authenticators = await LoadAuthenticatorsAsync().ConfigureAwait(false);
        authenticators[name.Trim()] = new StoredAuthenticator(setupKey, description);
        await AuthenticatorStore.SaveAsync(authenticators).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, string>> GetTotpSetupKeysAsync()
    {
        var authenticators = await LoadAuthenticatorsAsync().ConfigureAwait(false);
        return authenticators.ToDictionary(a => a.Key, a => a.Value.SetupKey, StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task RemoveAsync(string name)
    {
        var secrets = await LoadAsync().ConfigureAwait(false);
        // Secrets are tried first, and the method stops at the first hit. If neither kind holds
        // the name, nothing is saved.
        if (secrets.Remove(name))
        {
            await StoreFor(CurrentKey).SaveAsync(secrets).ConfigureAwait(false);
            return;
        }

        var authenticators = await LoadAuthenticatorsAsync().ConfigureAwait(false);
        if (authenticators.Remove(name))
        {
            await AuthenticatorStore.SaveAsync(authenticators).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fails if <paramref name="name"/> is already taken by the other kind.
    /// </summary>
    private static Task RefuseIfTakenAsync<T>(string name, Dictionary<string, T> other, string what)
    {
        // Trimmed to match how names are stored. The dictionary's own comparer makes the check
        // case-insensitive.
        if (other.ContainsKey(name.Trim()))
        {
            throw new InvalidOperationException($"'{name.Trim()}' is already {what}. Remove it first, or pick another name.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A null load, meaning nothing stored or an unknown version, becomes an empty case-insensitive
    /// dictionary.
    /// </summary>
    private async Task<Dictionary<string, StoredAuthenticator>> LoadAuthenticatorsAsync() =>
        await AuthenticatorStore.LoadAsync().ConfigureAwait(false)
            ?? new Dictionary<string, StoredAuthenticator>(StringComparer.OrdinalIgnoreCase);

    private async Task<Dictionary<string, StoredSecret>> LoadAsync()
    {
        // Read once, so the same key serves both the load and any migration even if the open
        // project changes meanwhile.
        var key = CurrentKey;
        var store = StoreFor(key);
        if (await store.LoadAsync().ConfigureAwait(false) is { } stored)
        {
            return stored;
        }

        // Nothing under this project - bring over whatever the unqualified layout held before.
        if (key != LegacyKey &&
            await StoreFor(LegacyKey).LoadAsync().ConfigureAwait(false) is { Count: > 0 } legacy)
        {
            // Saved under the project key so the next load finds it there and does not copy again.
            await store.SaveAsync(legacy).ConfigureAwait(false);
            return new Dictionary<string, StoredSecret>(legacy, StringComparer.OrdinalIgnoreCase);
        }

        // Empty rather than null, so callers can add to it and save it directly.
        return new Dictionary<string, StoredSecret>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One stored secret.</summary>
    /// <param name="AgentVisible">Whether an assistant may read this secret's value.</param>
    internal sealed record StoredSecret(string Value, string Description, bool AgentVisible = true);

    /// <summary>
    /// One enrolled authenticator as stored: the RFC 6238 setup key behind it, plus its
    /// description. Kept apart from <see cref="StoredSecret"/> deliberately: a setup key mints
    /// codes rather than being a value to read.
    /// </summary>
    internal sealed record StoredAuthenticator(string SetupKey, string Description);
}
