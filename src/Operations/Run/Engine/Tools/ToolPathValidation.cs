namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Where a tool's configuration is about to send data — a folder Android is pointed at.
/// Path-shaped input is checked once, at save time, before it becomes the tool
/// argument that every later device command splices.
/// </summary>
/// <remarks>
/// Two systems: a server or an Android device may be POSIX, and a Windows device is the common
/// case of the other one. Only shape is checked. ADB push, pull and shell cross filesystems, and
/// whether the named folder exists on the particular device is something Android answers better
/// than a guess made on a Windows host does.
/// </remarks>
public static class ToolPathValidation
{
    /// <summary>A drive letter and its separator — the prefix length of a drive path.</summary>
    private const int DriveSeparator = 2;

    /// <summary>
    /// ':' is forbidden too; InvalidWindowsChars strips a leading drive prefix first so "C:" is not
    /// reported.
    /// </summary>
    private static readonly char[] WindowsForbidden = ['<', '>', '"', '|', '?', '*', ':'];

    /// <summary>
    /// A field holding one path per line, split the same way the tool splits it — blank lines
    /// and the editor's trailing newlines contribute nothing. Empty when there is none.
    /// </summary>
    public static IReadOnlyList<string> SplitList(string? value) =>
        (value ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// <see cref="Validate"/> over every line, labelling lines only when there is more than one
    /// to disambiguate. Null when the field is empty or every line is sound.
    /// </summary>
    public static string? ValidateList(string label, string? value, bool devicePath, bool projectRelative = false)
    {
        // Lines are validated in order and the first problem is returned; later lines are not
        // checked.
        var lines = SplitList(value);
        for (var index = 0; index < lines.Count; index++)
        {
            var problem = Validate(label, lines[index], devicePath, projectRelative);
            if (problem is not null)
                return lines.Count > 1 ? $"Path {index + 1}: {problem}" : problem;
        }
        return null;
    }

    /// <summary>
    /// The problem with a text field that must hold a filesystem path — absolute on the machine
    /// it belongs to, and shaped for the platform it will be used on. Null when the value is
    /// absent or sound.
    /// </summary>
    /// <param name="devicePath">
    /// <see langword="true"/> when the path names a folder on the attached device rather than on
    /// the machine driving the test — it is then checked for either shape (POSIX, e.g.
    /// <c>/var/app/logs</c>, or Windows, e.g. <c>C:\app\logs</c>), and it is not resolved on this host.
    /// </param>
    /// <param name="projectRelative">
    /// Additionally permits a path relative to the test project — <c>data</c>, <c>events/x.json</c>
    /// — as a folder under the working tree a step maps onto the attached device. Takes precedence
    /// over <paramref name="devicePath"/>.
    /// </param>
    public static string? Validate(string label, string? value, bool devicePath, bool projectRelative = false)
    {
        var path = (value ?? "").Trim();
        if (path.Length == 0)
            // Emptiness is the required-field check's to report, not a shape error.
            return null;

        // Control characters are refused for every path kind, before any mode-specific check.
        if (path.Any(char.IsControl))
            return $"{label} contains control characters.";

        // Project-relative mode overrides devicePath, so its order ahead of the devicePath check
        // matters.
        if (projectRelative)
            return ValidateProjectOrAbsolute(label, path);

        if (!devicePath)
            return ValidateHostPath(label, path);

        return ValidateDevicePath(label, path);
    }

    /// <summary>
    /// A project-relative value (no drive, no leading root) is always acceptable; anything else
    /// is held to the device-path shape rules. Used for destinations a step maps onto the
    /// attached device's working tree.
    /// </summary>
    private static string? ValidateProjectOrAbsolute(string label, string path)
    {
        // "/x" and "C:\x" or "C:/x" are absolute; "C:x" has a drive but no root and is rejected
        // below.
        var isAbsolute = path.StartsWith('/') || IsWindowsRooted(path);
        if (isAbsolute)
            return ValidateDevicePath(label, path);

        // A lone leading backslash is rooted on the current drive, which is neither
        // project-relative nor absolute enough to accept.
        if (HasDriveLetter(path) || path.StartsWith('\\'))
            return $"{label} must be a folder in the test project, such as data, or an absolute folder, such as C:\\exports or /home/tester/exports.";

        // Climbing is checked per segment, so "a/../.." fails at the second "..", while "a/../b"
        // stays at depth 1 and passes.
        if (ClimbsAboveStart(path))
            return $"{label} must stay inside the test project: a relative folder cannot start with or climb above it through '..'.";

        if (LooksWindows(path) && InvalidWindowsChars(path) is { } unsafeCharacter)
            return $"{label} contains '{unsafeCharacter}', which is not allowed in Windows paths.";

        return null;
    }

    /// <summary>
    /// Whether stepping through the path can reach above where it started.
    /// </summary>
    private static bool ClimbsAboveStart(string path)
    {
        var depth = 0;
        // Both separators split, so "..\\x" is caught the same as "../x".
        foreach (var segment in path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            depth += segment switch
            {
                ".." => -1,
                "." => 0,
                _ => 1,
            };
            if (depth < 0)
                return true;
        }
        return false;
    }

    private static string? ValidateHostPath(string label, string path)
    {
        // Path.IsPathRooted follows the host OS: on Linux "C:\\x" is not rooted and is refused
        // here.
        if (!Path.IsPathRooted(path))
            return $"{label} must be an absolute path on this machine — e.g. {HostExample}.";

        // Windows forbids these characters, Linux treats them as ordinary name characters.
        if (LooksWindows(path) && InvalidWindowsChars(path) is { } unsafeCharacter)
            return $"{label} contains '{unsafeCharacter}', which is not allowed in Windows paths.";

        // Rooted in a way the platform cannot make sense of — reported at save time, not at run time.
        try
        {
            // Only called for its exceptions; the full path is discarded.
            _ = Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or PathTooLongException or NotSupportedException)
        {
            return $"{label} is not a valid path: {exception.Message}";
        }

        return null;
    }

    private static string? ValidateDevicePath(string label, string path)
    {
        var isRooted = path.StartsWith('/') || IsWindowsRooted(path);
        if (!isRooted)
            return $"{label} must be an absolute path on the test machine — e.g. /var/app/logs or C:\\app\\logs.";

        // A Windows device's paths are judged by the shape of the device's filesystem; forbidden
        // characters are still refused when the path looks like Windows.
        if (LooksWindows(path) && InvalidWindowsChars(path) is { } unsafeCharacter)
            return $"{label} contains '{unsafeCharacter}', which is not allowed in Windows paths.";

        return null;
    }

    /// <summary>
    /// Rooted the way Windows means it — a drive path or a UNC share, forward or back slashes.
    /// </summary>
    private static bool IsWindowsRooted(string path)
    {
        // Checked first because "\\\\server\\share" has no drive letter.
        if (path.StartsWith("\\\\", StringComparison.Ordinal))
            // UNC — the share root names a server, which also marks a Windows path by shape.
            return true;

        // Example: "C:\\logs" gives true; "C:" and "C:logs" give false.
        return HasDriveLetter(path)
            && path.Length > DriveSeparator
            && path[DriveSeparator] is '\\' or '/';
    }

    /// <summary>Whether the path opens with an ASCII drive letter and its separator ("X:").</summary>
    private static bool HasDriveLetter(string path) =>
        path.Length >= DriveSeparator && char.IsAsciiLetter(path[0]) && path[1] == ':';

    /// <summary>
    /// Whether the path is written as a Windows one — a backslash always means it, since POSIX
    /// treats the character as an ordinary file-name character.
    /// </summary>
    private static bool LooksWindows(string path) => path.Contains('\\') || IsWindowsRooted(path);

    /// <summary>The first character Windows forbids in a path's components, if any.</summary>
    private static char? InvalidWindowsChars(string path)
    {
        // The drive's own ':' is the separator and is legal exactly where it can appear — strip it.
        var rest = HasDriveLetter(path) ? path[DriveSeparator..] : path;
        var index = rest.IndexOfAny(WindowsForbidden);
        return index < 0 ? null : rest[index];
    }

    /// <summary>An example of a local absolute path, for messages — Windows only on Windows.</summary>
    public static string HostExample =>
        OperatingSystem.IsWindows() ? @"C:\path\to\folder" : "/path/to/folder";
}
