namespace BridaVan.Shared.Secrets;

/// <summary>Used on hosts that have no secure store (headless agent, tests). Stores nothing.</summary>
public sealed class NullSecretStore : ISecretStore
{
    /// <inheritdoc />
    public bool IsAvailable => false;

    /// <inheritdoc />
    public Task<IReadOnlyList<SecretInfo>> ListAsync() => Task.FromResult<IReadOnlyList<SecretInfo>>([]);

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<string, string>> GetAllAsync() => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());

    /// <inheritdoc />
    public Task SetAsync(string name, string value, string description = "", bool agentVisible = true) =>
        throw new InvalidOperationException("This host has no secure secret storage.");

    /// <inheritdoc />
    public Task SetTotpAsync(string name, string setupKey, string description = "") =>
        throw new InvalidOperationException("This host has no secure secret storage.");

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<string, string>> GetTotpSetupKeysAsync() => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());

    /// <inheritdoc />
    public Task RemoveAsync(string name) => Task.CompletedTask;
}
