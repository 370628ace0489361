namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Resolves a tool binary's name to a full path the way a bare-name
/// <see cref="System.Diagnostics.ProcessStartInfo"/> lookup would find it.
/// </summary>
public static class ExecutablePath
{
    /// <summary>
    /// A rooted or separator-containing path as given; otherwise a PATH-order
    /// scan, also trying <c>PATHEXT</c>-suffixed names on Windows (defaulting to
    /// <c>.EXE;.CMD;.BAT</c>). No match: the bare name through, so the spawn
    /// gets the same "file not found" a missing tool always produced.
    /// </summary>
    public static string Resolve(string name)
    {
        if (Path.IsPathRooted(name) || name.Contains(Path.DirectorySeparatorChar))
        {
            return name;
        }
        var exts = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [];
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in dirs)
        {
            var full = Path.Combine(dir, name);
            if (File.Exists(full))
            {
                return full;
            }
            foreach (var ext in exts)
            {
                var withExt = full + ext.ToLowerInvariant();
                if (File.Exists(withExt))
                {
                    return withExt;
                }
            }
        }
        return name;
    }
}
