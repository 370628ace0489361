namespace BridaVan.AppData.Storage;

using BridaVan.Persistence;

/// <summary>
/// Where the data BridaVan keeps about a person lives.
///
/// Folders under <see cref="Root"/>:
///
///     data/   secrets on Windows, one DPAPI-protected file per value.
///     local/  plaintext values, one file per value.
///     locks/  lock files.
///     logs/   BridaVan's own logs.
/// </summary>
public static class AppDataPaths
{
    /// <summary>
    /// Name of the plaintext folder under Root; the migration looks for a folder of the same name,
    /// "local", inside a moved data folder.
    /// </summary>
    public const string LocalFolderName = "local";

    /// <summary>The user's data folder.</summary>
    public static string Root => PersistenceLocations.Of(PersistenceScope.User);

    /// <summary><c>local/</c> under <see cref="Root"/>.</summary>
    public static string LocalDir => Path.Combine(Root, LocalFolderName);

    /// <summary><c>data/</c> under <see cref="Root"/>.</summary>
    public static string SecureDir => Path.Combine(Root, "data");

    /// <summary>Where the lock files live.</summary>
    public static string LocksDir => Path.Combine(Root, "locks");

    /// <summary>Where BridaVan's own log (<c>update.log</c>) is kept.</summary>
    public static string LogsDir => Path.Combine(Root, "logs");

    /// <summary>
    /// BridaVan's own log file, inside logs/ under Root.
    /// </summary>
    public static string UpdateLog => Path.Combine(LogsDir, "update.log");

    /// <summary>
    /// Anything saved by an earlier version is on disk: the <c>local/</c> folder exists.
    /// </summary>
    public static bool Exists => Directory.Exists(LocalDir);

    /// <summary>
    /// Key to file name. Letters, digits, <c>-</c> and <c>_</c> are kept; anything
    /// else becomes <c>_</c>.
    /// </summary>
    public static string Sanitize(string key)
    {
        // Output is always exactly as long as the key, since every char maps to one char.
        // Different keys can collide: "a.b" and "a/b" both give "a_b". An empty key gives an empty
        // name, which then names the folder itself.
        System.Text.StringBuilder s = new(key.Length);
        foreach (char c in key)
        {
            // Dropping path separators and dots means a key can never climb out of its folder;
            // "../x" becomes "___x".
            _ = s.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }

        return s.ToString();
    }
}
