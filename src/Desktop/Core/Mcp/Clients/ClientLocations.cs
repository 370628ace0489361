namespace BridaVan.Desktop.Core.Mcp.Clients;

/// <summary>Where an AI client's command-line tool may be installed: the folders of <c>PATH</c>, then the usual install folders (an app started from the Dock does not inherit the shell's <c>PATH</c>).</summary>
public static class ClientLocations
{
    public static IReadOnlyList<string> Candidates(string tool, string home)
    {
        var name = OperatingSystem.IsWindows() ? tool + ".cmd" : tool;
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        folders.AddRange(OperatingSystem.IsWindows()
            ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"), Path.Combine(home, ".local", "bin")]
            : [Path.Combine(home, ".local", "bin"), Path.Combine(home, ".npm-global", "bin"), Path.Combine(home, ".bun", "bin"),
               Path.Combine(home, ".claude", "local"), "/opt/homebrew/bin", "/usr/local/bin", "/usr/bin"]);
        return [.. folders.Distinct(StringComparer.Ordinal).Select(folder => Path.Combine(folder, name))];
    }
}
