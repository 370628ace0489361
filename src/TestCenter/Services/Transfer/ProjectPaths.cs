using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BridaVan.TestCenter.Services.Transfer;

/// <summary>
/// The path rules a project and an update share, kept in one place.
/// </summary>
public static class ProjectPaths
{
    /// <summary>
    /// Only the forward-slash form is needed, because Normalize has already turned backslashes into
    /// "/" before it looks for this prefix.
    /// </summary>
    private const string CurrentFolderPrefix = "./";

    /// <summary>The folder of AppleDouble sidecars, written by anything zipping a project on a Mac.</summary>
    public const string MacResourceFolder = "__MACOSX";

    /// <summary>
    /// Machine-owned paths, relative to the project root.
    ///
    /// Version control, environments, BridaVan's own folders and what runs produce on this
    /// computer are never part of a shared project and are never carried either way.
    /// </summary>
    private static readonly HashSet<string> MachineEntries = new(StringComparer.OrdinalIgnoreCase)
    {
        // Version control and local environments
        ".git", ".env", ".venv",
        // BridaVan's own bookkeeping
        ".bridavan", ".bridavan_cache",
        // Files and folders created at run time
        "reports", "agent_workspace"
    };

    /// <summary>Small records platforms leave inside folders, which are not the user's files.</summary>
    private static readonly HashSet<string> JunkNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".DS_Store", "Thumbs.db", "desktop.ini"
    };

    /// <summary>Whether a relative path is one a project keeps for itself. Exchange paths use "/" on every platform.</summary>
    public static bool IsMachineOwned(string relativePath) =>
        MachineEntries.Contains(FirstSegment(relativePath));

    /// <summary>Whether a relative path is a file that travels with a copy but is not the user's to carry.</summary>
    public static bool IsJunk(string relativePath) =>
        FirstSegment(relativePath).Equals(MacResourceFolder, StringComparison.OrdinalIgnoreCase)
        || JunkNames.Contains(relativePath[(relativePath.LastIndexOf('/') + 1)..]);

    /// <summary>
    /// First segment of a relative path.
    /// </summary>
    public static string FirstSegment(string relativePath) =>
        relativePath.IndexOf('/') is var slash and >= 0 ? relativePath[..slash] : relativePath;

    /// <summary>A relative path under a project, with the platform's separators.</summary>
    public static string Under(string projectRoot, string relativePath) =>
        Path.Combine(projectRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>The path as the exchange spells it: "/" always, or null when it is absolute or leaves the project.</summary>
    public static string Normalize(string path)
    {
        // Backslashes become "/" first, so a path zipped on Windows is held to the same rules as
        // any other, and "a\..\b" is refused like "a/../b".
        string p = path.Trim().Replace('\\', '/');
        // A loop rather than one check, so "././x" is reduced to "x".
        while (p.StartsWith(CurrentFolderPrefix, StringComparison.Ordinal))
            p = p[CurrentFolderPrefix.Length..];
        // Any colon is refused, which covers a drive letter like "C:x" and also any legitimate
        // name that contains a colon.
        if (p.Length == 0 || p.StartsWith('/') || p.Contains(':')) return null;   // absolute
        string[] parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Empty segments are dropped, so "a//b" becomes "a/b". A path made only of slashes leaves
        // no parts and is refused.
        return parts.Length == 0 || parts.Any(s => s == ".." || s == ".") ? null : string.Join('/', parts);
    }
}
