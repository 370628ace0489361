namespace BridaVan.AppData.Storage;

using BridaVan.Shared.IO;
using BridaVan.Shared.Storage;

/// <summary>
/// The local store: a folder of plaintext files, <c>local/</c> by default.
/// One value per file, no index file, so two writers never lose each other's
/// update to a shared file.
/// </summary>
public sealed class FileLocalStorage : ILocalStorage
{
    private readonly string _baseDir;

    /// <summary>The folder the values live in.</summary>
    public string BaseDirectory => _baseDir;

    /// <summary>
    /// A null baseDir means the default local/ folder; it is created here, so later writes never
    /// fail on a missing folder.
    /// </summary>
    public FileLocalStorage(string? baseDir = null)
    {
        this._baseDir = baseDir ?? AppDataPaths.LocalDir;
        _ = Directory.CreateDirectory(this._baseDir);
    }

    public async Task<string?> GetAsync(string key)
    {
        string p = this.GetFilePath(key);
        // A missing file reads as null, not as an empty string.
        return File.Exists(p)
            ? await File.ReadAllTextAsync(p)
            : null;
    }

    /// <summary>
    /// Written through AtomicFile, so a reader never sees a half-written value.
    /// </summary>
    public async Task SetAsync(string key, string value) =>
        await AtomicFile.WriteAllTextAsync(this.GetFilePath(key), value);

    public Task RemoveAsync(string key)
    {
        // File.Delete does not throw for a missing file, so removing an absent key is a no-op.
        File.Delete(this.GetFilePath(key));
        return Task.CompletedTask;
    }

    private string GetFilePath(string key) => Path.Combine(this._baseDir, AppDataPaths.Sanitize(key));
}
