namespace BridaVan.Shared.Storage;

/// <summary>
/// The store of secret values kept for this OS user: the Keychain on macOS, DPAPI-protected files on Windows.
/// </summary>
public interface ISecureStorage : IKeyValueStore
{
}
