namespace BridaVan.AppData.Projects;

using BridaVan.Configuration;
using BridaVan.Shared.Storage;

/// <summary>
/// <see cref="IUserValues"/> over plain local storage, for a resolver that has no
/// keyring, such as the desktop client. Values are not DPAPI-protected at this layer
/// (the local store writes plaintext by design).
/// </summary>
public sealed class LocalUserValues(ILocalStorage local) : IUserValues
{
    /// <summary>
    /// Reads are plaintext, and the store offers no write; missing keys read as null.
    /// </summary>
    public Task<string?> GetAsync(string key) => local.GetAsync(key);

    /// <summary>
    /// Removing a missing key does nothing when the store is FileLocalStorage.
    /// </summary>
    public Task RemoveAsync(string key) => local.RemoveAsync(key);
}
