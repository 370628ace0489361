namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// String path arithmetic for destinations that live elsewhere than the app's own
/// disk: an SFTP server, an FTPS server (its listing reports absolute paths, so
/// joins and prefix checks work the same way), or a share as Windows renders it.
/// Deliberately free of <see cref="System.IO.Path"/>: those call the host's
/// <c>GetFullPath</c>, which resolves against the current directory and reads
/// backslashes on a Windows host — exactly wrong for a remote POSIX tree, and wrong
/// about Windows paths on a POSIX host. Pure string work keeps the rules portable and
/// testable; everything is normalised to forward slashes, which every server accepts.
/// </summary>
internal static class RemotePaths {

    /// <summary>True for paths rooted somewhere — the tool's destination is an
    /// absolute path, a separate root from the OS one.</summary>
    public static bool IsAbsolute(string path) => path.StartsWith('/')
        || path.StartsWith(@"\\", StringComparison.Ordinal)
        || HasDriveLetter(path);

    /// <summary>
    /// Only the letter and colon are checked, so "C:" and "C:foo" count as drive-rooted just like
    /// "C:\foo".
    /// </summary>
    private static bool HasDriveLetter(string path) => path.Length >= 2
        && char.IsAsciiLetter(path[0])
        && path[1] == ':';

    /// <summary>Joins a directory and a relative path under forward slashes, without
    /// doubling separators.</summary>
    public static string Join(string baseDir, string relative) =>
        baseDir.TrimEnd('/', '\\') + "/" + relative.TrimStart('/', '\\');

    /// <summary>True when <paramref name="path"/> is <paramref name="baseDir"/> itself
    /// or sits beneath it — compared case-insensitively after <see cref="Normalize"/>,
    /// so <c>root</c>, <c>root/</c> and <c>root/./</c> agree.</summary>
    public static bool IsInside(string path, string baseDir)
    {
        var normalizedPath = Normalize(path);
        var normalizedBase = Normalize(baseDir);
        // The trailing slash keeps sibling names out: base "/data" must not match "/database/x".
        return normalizedPath.StartsWith(normalizedBase + "/", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedPath, normalizedBase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collapses an absolute path to one canonical spelling: single forward slashes and
    /// no <c>.</c> / <c>..</c> segments. Prefix checks need this — <c>root/../escape</c>
    /// names a sibling of <c>root</c> yet <c>StartsWith("root")</c> reads it as inside,
    /// and both servers resolve the dots themselves on access. A UNC root keeps its
    /// leading double slash; drive roots keep their letter.
    /// </summary>
    public static string Normalize(string path)
    {
        // Backslashes become slashes first, so a UNC path reaches RootOf as "//".
        var unified = path.Replace('\\', '/');
        var root = RootOf(unified);
        var body = string.Join('/', ResolveSegments(unified[root.Length..]));
        // "/" and "//" already end in a slash and drive roots do not: "C:\a\..\b" becomes "C:/b".
        // Trimming makes "/" normalise to "" and "C:\" to "C:". IsInside still works because it
        // appends "/" to the base.
        return ((root.Length == 0 || root.EndsWith('/') ? root : root + "/") + body)
            .TrimEnd('/');
    }

    private static string RootOf(string unified)
    {
        // This must come before the single-slash test, since a UNC path also starts with "/".
        if (unified.StartsWith("//"))
        {
            return "//";
        }
        if (unified.StartsWith('/'))
        {
            return "/";
        }
        return HasDriveLetter(unified) ? unified[..2] : "";
    }

    /// <summary>The body's segments with dotted ones resolved — <c>.</c> dropped,
    /// <c>..</c> popping the previous segment and discarded against the root, where the
    /// server would clamp it anyway.</summary>
    private static List<string> ResolveSegments(string body)
    {
        var segments = new List<string>();
        // Empty entries are dropped, so doubled slashes collapse: "a//b" gives "a" and "b".
        foreach (var segment in body.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
            {
                continue;
            }
            if (segment == "..")
            {
                // A ".." with nothing left to pop is discarded: "/../etc" normalises to "/etc".
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
                continue;
            }
            segments.Add(segment);
        }
        return segments;
    }

    private const int DriveRootLength = 2;
}
