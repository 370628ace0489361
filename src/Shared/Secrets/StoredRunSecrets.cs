using BridaVan.Shared.Storage;

namespace BridaVan.Shared.Secrets;

/// <summary>
/// The persisted runtime secrets for a run: the secret values, the display-only <see cref="Infos"/>
/// sidecar that tells a secret's kind, and — for secrets enrolled as an authenticator — the plaintext
/// <see cref="Authenticators"/> setup key. Built once from the encrypted store so a run reads one
/// consistent snapshot.
/// </summary>
public sealed record StoredRunSecrets(
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<SecretInfo> Infos,
    IReadOnlyDictionary<string, string> Authenticators)
{
    /// <summary>
    /// Secret names compare case-insensitively, so a name enrolled as authenticator matches
    /// regardless of the casing the caller used.
    /// </summary>
    private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Reads the secret snapshot for one store — the secret values, the sidecar of what each one is,
    /// and the setup keys of the secrets enrolled as a TOTP authenticator.
    /// </summary>
    public static async Task<StoredRunSecrets> ReadAsync(ISecretStore store)
    {
        var values = await store.GetAllAsync().ConfigureAwait(false);
        var infos = await store.ListAsync().ConfigureAwait(false);

        // Only secrets whose sidecar marks them as TOTP count as enrolled; setup keys stored for
        // any other name are ignored, as are empty ones.
        var enrolled = infos.Where(i => i.Kind == SecretKind.Totp).Select(i => i.Name)
            .ToHashSet(NameComparer);
        var authenticators = new Dictionary<string, string>(NameComparer);
        // A later setup key whose name differs only in case overwrites the earlier one instead of
        // throwing.
        foreach (var (name, keys) in await store.GetTotpSetupKeysAsync().ConfigureAwait(false))
        {
            if (enrolled.Contains(name) && keys.Length > 0)
                authenticators[name] = keys;
        }

        return new StoredRunSecrets(values, infos, authenticators);
    }

    /// <summary>
    /// Reads the secrets stored for a project under both spellings of its full root path — with and
    /// without a trailing directory separator — and merges them. The spelling without the separator
    /// wins a shared name; its infos are listed first, followed by those only the other spelling has.
    /// </summary>
    public static async Task<StoredRunSecrets> ReadForProjectAsync(ISecureStorage secure, string projectRoot)
    {
        // GetFullPath resolves a relative root and the trim drops any trailing separator, so
        // "proj" and "proj/" both give the same base and the same two scopes.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        var withSeparator = await ReadForScope(path + Path.DirectorySeparatorChar).ConfigureAwait(false);
        var without = await ReadForScope(path).ConfigureAwait(false);
        // The spelling without the separator is passed as the winner, so its value replaces the
        // other's for a name both scopes store.
        var values = Merge(withSeparator.Values, without.Values);
        var infos = new List<SecretInfo>(without.Infos);
        // Keeps only the infos whose name, compared case-insensitively, is absent from the
        // unseparated scope, so each name is listed once.
        infos.AddRange(withSeparator.Infos.Where(i => without.Infos.All(o => !NameComparer.Equals(o.Name, i.Name))));

        return new StoredRunSecrets(
            values, new ReadOnlyView<SecretInfo>(infos), Merge(withSeparator.Authenticators, without.Authenticators));

        // Each spelling is read through its own fixed scope, so a secret is found only under the
        // exact scope string it was saved with.
        Task<StoredRunSecrets> ReadForScope(string scope) =>
            ReadAsync(new SecureSecretStore(secure, new FixedProjectScope(scope)));
    }

    /// <summary>
    /// <paramref name="first"/> with <paramref name="winner"/>'s entries written on top — the winner wins a
    /// shared key but keeps the first key's spelling.
    /// </summary>
    private static Dictionary<string, string> Merge(
        IReadOnlyDictionary<string, string> first, IReadOnlyDictionary<string, string> winner)
    {
        var merged = new Dictionary<string, string>(first, NameComparer);
        // The indexer overwrites a shared key instead of throwing as Add would, and it keeps the
        // spelling already stored.
        foreach (var (name, value) in winner) merged[name] = value;
        return merged;
    }
}
