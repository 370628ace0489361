using BridaVan.Shared.IO;
using BridaVan.Shared.Mcp;
using System.Text;

namespace BridaVan.Desktop.Core.Mcp.Files;

/// <summary>
/// Codex's settings file, which is TOML. Only BridaVan's own table is read, so comments and
/// the rest of the file survive.
/// </summary>
public sealed class TomlMcpFile(string path) : IMcpFile
{
    private const string Header = "[mcp_servers.bridavan]";
    private const string SubTablePrefix = "[mcp_servers.bridavan.";

    /// <inheritdoc />
    public string Path => path;

    /// <inheritdoc />
    public string? Command()
    {
        // Only the first line in BridaVan's table that starts with "command" and holds an "="
        // counts.
        var line = Split().Own.FirstOrDefault(l => l.TrimStart().StartsWith("command", StringComparison.Ordinal) && l.Contains('='));

        // For example, command = "C:\\x" gives C:\x.
        return line is null ? null : Unquote(line[(line.IndexOf('=') + 1)..].Trim());
    }

    /// <inheritdoc />
    public void Write(McpEntry entry)
    {
        var (leading, own, trailing) = Split();

        // BridaVan's own table is replaced as a whole by a fresh one.
        var table = new[]
        {
            Header,
            "command = " + Quote(entry.Command),
            "args = [" + string.Join(", ", McpEntry.Args.Select(Quote)) + "]",
        };

        // One blank line separates the table from the content before it, unless that content
        // already ends blank. Another blank line comes before any content after it.
        var lines =
            leading
                .Append(leading.Count > 0 && leading[^1].Length > 0 ? "" : null)
                .Where(l => l is not null)
                .Concat(table)
                .Concat(trailing.Count > 0 ? new[] { "" } : [])
                .Concat(trailing);

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Lines are joined with \n and end with exactly one newline, whatever the original line
        // endings were.
        AtomicFile.WriteAllText(path, string.Join('\n', lines).TrimEnd('\n') + "\n");
    }

    /// <inheritdoc />
    public void Remove()
    {
        var (leading, own, trailing) = Split();
        if (own.Count == 0)
        {
            return;
        }

        // Only BridaVan's table is dropped; the lines before and after it are kept in order.
        AtomicFile.WriteAllText(path, string.Join('\n', leading.Concat(trailing)).TrimEnd('\n') + "\n");
    }

    private (List<string> Leading, List<string> Own, List<string> Trailing) Split()
    {
        var lines = File.Exists(path)
            ? File.ReadAllText(path).Replace("\r\n", "\n").Split('\n').ToList()
            : [];

        var start = lines.FindIndex(l => l.Trim() == Header);
        if (start < 0)
        {
            // The empty string after a final newline is dropped, so that rewriting does not pile
            // up blank lines.
            return (lines.Where((l, i) => i < lines.Count - 1 || l.Length > 0).ToList(), [], []);
        }

        // The table ends at the next header, except for BridaVan's own subtables such as
        // [mcp_servers.bridavan.env], which are treated as part of it.
        var end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('[') && !l.Trim().StartsWith(SubTablePrefix, StringComparison.Ordinal));
        if (end < 0)
        {
            end = lines.Count;
        }

        return (lines.Take(start).ToList(), lines.Skip(start).Take(end - start).ToList(), lines.Skip(end).ToList());
    }

    private static string Quote(string value)
    {
        var escaped = new StringBuilder();
        foreach (var c in value)
        {
            // Only quotes and backslashes are escaped, which is enough for a TOML basic string
            // holding a path.
            escaped.Append(c == '"' || c == '\\' ? $"\\{c}" : c.ToString());
        }

        return $"\"{escaped}\"";
    }

    /// <summary>
    /// Double-quoted values are unescaped, and single-quoted values are taken literally.
    /// </summary>
    private static string Unquote(string value)
        => value.Length >= 2 && value[0] == '"' && value[^1] == '"'
            ? value[1..^1].Replace("\\\\", "\\", StringComparison.Ordinal).Replace("\\\"", "\"", StringComparison.Ordinal)
            : value.Trim('\'');
}
