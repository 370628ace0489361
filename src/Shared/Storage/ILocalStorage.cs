namespace BridaVan.Shared.Storage;

public interface IKeyValueStore
{
	Task<string?> GetAsync(string key);
	Task SetAsync(string key, string value);
	Task RemoveAsync(string key);
}

/// <summary>
/// The plain store of values kept for this OS user (one file per value on disk); no secrets.
/// </summary>
public interface ILocalStorage : IKeyValueStore
{
}

/// <summary>
/// Combines secure storage with plain key-value access and adds a stricter read.
/// </summary>
public interface IStrictSecureStorage : ISecureStorage, IKeyValueStore
{
	Task<string?> GetStrictAsync(string key);
}

/// <summary>IKeyValueStore whose keys live inside one project's runtime data directory.</summary>
public interface IProjectRuntimeStorage : IKeyValueStore
{
	string ProjectRoot { get; }
}
