using System.IO;

namespace BridaVan.Desktop.Core.Updates;

/// <summary>
/// The folder an update is applied through, placed next to the installation it replaces, so
/// that every rename stays on one file system (docs/design/0049-updates-replace-the-installation.md).
/// </summary>
public static class UpdateFolder
{
    /// <summary>How long a folder stays free of changes before it counts as a leftover.</summary>
    public static readonly TimeSpan LeftoverAge = TimeSpan.FromHours(1);

    /// <summary>Appended to the installation's name, after a dot prefix, to name the update folder.</summary>
    public const string Suffix = ".update";

    /// <summary>Where the new version is unpacked and checked, inside the update folder.</summary>
    public const string NewName = "new";

    /// <summary>Where the installed version waits while the staged one moves in.</summary>
    public const string OldName = "old";

    /// <summary>The folder for <paramref name="installPath"/>.</summary>
    public static string For(string installPath)
    {
        // A trailing separator would make GetDirectoryName return the installation itself rather
        // than its parent.
        var full = Path.TrimEndingDirectorySeparator(installPath);
        var parent = Path.GetDirectoryName(full)
                     ?? throw new ArgumentException($"'{installPath}' has no parent folder.", nameof(installPath));
        // The dot prefix hides the folder; e.g. "/Applications/X.app" gives
        // "/Applications/.X.app.update".
        return Path.Combine(parent, "." + Path.GetFileName(full) + Suffix);
    }

    /// <summary>Removes a folder an update left behind, once time has passed since it was used.</summary>
    /// <param name="installPath">The installation the leftover belongs to.</param>
    public static void RemoveLeftover(string installPath)
    {
        var folder = For(installPath);
        // No folder means no update ran or the last one cleaned up.
        if (!Directory.Exists(folder))
        {
            return;
        }

        // A leftover that was just made belongs to an update still in progress; it
        // goes the next time the app runs.
        if (DateTimeOffset.UtcNow - new DateTimeOffset(Directory.GetLastWriteTimeUtc(folder), TimeSpan.Zero)
            < LeftoverAge)
        {
            return;
        }

        try
        {
            // The whole tree goes, including any old copy left in it by a failed swap.
            Directory.Delete(folder, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Cleanup that did not happen is noticed by the next start.
        }
    }
}
