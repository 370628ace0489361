namespace BridaVan.TestCenter.Services;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Identifies what is on disk at a path: two readings are equal when the path's content — or, for a folder, its file list
/// — is unchanged. This is how a file-watch trigger tells "nothing moved" from "something moved".
/// </summary>
public static class PathFingerprint
{
    /// <summary>What a path reads as while it is absent. Its own value, so creating or removing an entry is itself a change.</summary>
    public const string Missing = "missing";
/// <summary>
/// Null means nothing could be learned, which the trigger reads as keep the previous fingerprint.
/// </summary>
public static string? Take(WatchedPath entry)
{
    try
    {
        return entry.IsFolder ? OfFolder(entry.Path) : OfFile(entry.Path);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
    {
        // Nothing learned about the entry, so the baseline stays untouched. A baseline rewritten to match a mount that went
        // away would start a run from whatever the drive shows when it returns.
        return null;
    }
}
    /// <summary>
    /// Caps the walk so a huge tree bounds the time and memory of one poll; files past the cap do
    /// not move the fingerprint.
    /// </summary>
    public const int MaxFolderFiles = 20000;
    /// <summary>
    /// What shapes the walk: subfolders are included, inaccessible entries are passed over, and hidden, system and reparse
    /// entries are skipped.
    /// </summary>
    private static readonly EnumerationOptions Recursive = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
    };
    // Length and write time rather than a hash of the contents.
    private static string OfFile(string path)
    {
        var file = new FileInfo(path);
        // Length and write time joined, for example "1024:638000000000000000"; a rewrite that
        // keeps both unchanged goes unnoticed.
        return file.Exists ? $"{file.Length}:{file.LastWriteTimeUtc.Ticks}" : MissingOrThrow(path);
    }
/// <summary>
/// A hash over the files' relative names, lengths and write times, sorted so enumeration order does not move it.
/// </summary>
private static string OfFolder(string path)
{
    var folder = new DirectoryInfo(path);
    if (!folder.Exists)
    {
        return MissingOrThrow(path);
    }
    // Which files fall inside the cap follows enumeration order, and sorting happens only after
    // the cap is applied.
    var entries = folder.EnumerateFiles("*", Recursive).Take(MaxFolderFiles)
        .Select(f => $"{Path.GetRelativePath(folder.FullName, f.FullName)}|{f.Length}|{f.LastWriteTimeUtc.Ticks}")
        .Order(StringComparer.Ordinal);
    // Newline-joined lines hashed so the fingerprint stays a fixed length whatever the folder
    // holds; an empty folder still hashes to a constant value.
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', entries))));
}
private static string MissingOrThrow(string path)
{
    // A relative path has no root and is treated as unreachable, so the poll keeps the previous
    // baseline.
    var root = Path.GetPathRoot(path);
    if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
    {
        // An unreachable volume is not a missing path; reading it as missing would fire whenever a share unmounts.
        throw new IOException($"The volume of {path} cannot be reached.");
    }
    // Any failure other than not-found propagates, so an unreadable path is not taken for a missing one.
    try
    {
        // Probing the attributes tells not-found apart from denied or unreachable, which throw
        // past this method and leave the baseline unchanged.
        _ = File.GetAttributes(path);
        return Missing;
    }
    catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
    {
        return Missing;
    }
}
}
