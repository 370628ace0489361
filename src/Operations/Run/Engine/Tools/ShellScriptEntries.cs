namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>One configured script of the shell-script tool: the tool name the model calls it by, the script's path
/// on this machine, and what it does.</summary>
public sealed record ShellScriptEntry(string Name, string Path, string? Description);

/// <summary>
/// The one format of the shell-script tool's <c>scripts</c> setting, for the app's editor and the tool alike: one
/// script per LF line, its name, path and description separated by tabs (the description may be left out).
/// </summary>
public static class ShellScriptEntries
{
    private const char FieldSeparator = '\t';

    public static IReadOnlyList<ShellScriptEntry> Parse(string? value) =>
    [
        .. (value ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(FieldSeparator, 3))
            .Select(f => new ShellScriptEntry(f[0].Trim(), f.Length > 1 ? f[1].Trim() : "",
                f.Length > 2 && f[2].Trim().Length > 0 ? f[2].Trim() : null)),
    ];

    public static string Serialize(IEnumerable<ShellScriptEntry> entries) =>
        string.Join('\n', entries.Select(e =>
            string.Join(FieldSeparator, Clean(e.Name), Clean(e.Path), Clean(e.Description ?? "")).TrimEnd(FieldSeparator)));

    /// <summary>What is wrong with the list, for the operator; null when every script has a usable name and a path
    /// and no name is taken twice.</summary>
    public static string? Validate(string? value)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in Parse(value))
        {
            if (entry.Name.Length == 0 || entry.Name.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '_' or '-')))
                return $"Script name '{entry.Name}' can only use letters, digits, '_' and '-'.";
            if (entry.Path.Length == 0)
                return $"Script '{entry.Name}' has no path.";
            if (!seen.Add(entry.Name))
                return $"Two scripts are named '{entry.Name}'. Give each its own name.";
        }

        return null;
    }

    // Tabs and line breaks would split a field, so they become spaces.
    private static string Clean(string text) => text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
}
