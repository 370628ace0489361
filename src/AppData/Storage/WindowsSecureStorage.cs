namespace BridaVan.AppData.Storage;

using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

using BridaVan.Shared.IO;
using BridaVan.Shared.Storage;

/// <summary>
/// <see cref="ISecureStorage"/> on Windows: DPAPI (current user) with one file per
/// value in <c>data/</c> under <see cref="AppDataPaths.Root"/>. The directory is
/// created when the store is.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSecureStorage : ISecureStorage
{
    private readonly string _baseDir;

    /// <summary>
    /// Always uses data/ under Root; unlike the local store, the folder cannot be changed.
    /// </summary>
    public WindowsSecureStorage()
    {
        this._baseDir = AppDataPaths.SecureDir;
        _ = Directory.CreateDirectory(this._baseDir);
    }

    public Task<string?> GetAsync(string key)
    {
        string protectedFile = this.GetFilePath(key);
        if (!File.Exists(protectedFile))
        {
            return Task.FromResult<string?>(null);
        }

        byte[] protectedBytes = File.ReadAllBytes(protectedFile);
        // CurrentUser scope means only the same Windows user can decrypt. Corrupt or foreign data
        // throws CryptographicException instead of returning null.
        byte[] bytes = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
        return Task.FromResult<string?>(Encoding.UTF8.GetString(bytes));
    }

    public Task SetAsync(string key, string value)
    {
        // No entropy is used, so any code running as this user can decrypt the value.
        byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        return AtomicFile.WriteAsync(this.GetFilePath(key), (temp, ct) => File.WriteAllBytesAsync(temp, encrypted, ct));
    }

    public Task RemoveAsync(string key)
    {
        // An absent file is a no-op.
        File.Delete(this.GetFilePath(key));
        return Task.CompletedTask;
    }

    private string GetFilePath(string key) => Path.Combine(this._baseDir, SanitizeKey(key));

    private static string SanitizeKey(string key) => AppDataPaths.Sanitize(key);
}
