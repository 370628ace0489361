using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BridaVan.Operations.Run.Engine.CustomTools;

public sealed record PackageDirective(string Id, string Version)
{
    public override string ToString() => $"{Id}@{Version}";
}

public sealed record PackageDirectiveScan(IReadOnlyList<PackageDirective> Directives, IReadOnlyList<string> Errors);

public static partial class PackageDirectiveParser
{
    /// <summary>The directives at the top of the file, read across `\r\n` and `\n` endings alike.</summary>
    public static PackageDirectiveScan Parse(string source)
    {
        List<PackageDirective> directives = [];
        List<string> errors = [];

        // Only the preamble is read. Blank lines and // lines are skipped, and the first line not
        // starting with "#:" ends the scan, so directives below code are never seen.
        foreach (string rawLine in source.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r').Trim();
            if (line.Length == 0 || line.StartsWith("//", System.StringComparison.Ordinal))
            {
                continue;
            }
            if (!line.StartsWith("#:", System.StringComparison.Ordinal))
            {
                break;
            }

            Match match = DirectivePattern().Match(line);
            if (match.Success)
            {
                directives.Add(new PackageDirective(match.Groups["id"].Value, match.Groups["version"].Value));
            }
            else
            {
                // Any other "#:" line, such as one that is not a package directive, is reported
                // here rather than ignored.
                errors.Add($"Malformed directive '{line}' — expected '#:package Name@Version'.");
            }
        }

        return new PackageDirectiveScan(directives, errors);
    }

    /// <summary>
    /// The cleaned source: every directive line — well-formed or not — blanked in place, so a line
    /// number in a compiler diagnostic still points at the line the tool author wrote. Blanked
    /// rather than removed on purpose: shifting lines up by one would misread every diagnostic in
    /// tools that once passed checking.
    /// </summary>
    /// <remarks>Same ending-independence as <see cref="Parse"/>: the `TrimEnd('\r')` must stay, or a CRLF preamble stops *this*.</remarks>
    public static string StripDirectives(string source)
    {
        string[] lines = source.Split('\n');
        bool inPreamble = true;
        // Stops at the same line Parse stops at, so exactly the lines Parse read, malformed ones
        // included, are blanked.
        for (int i = 0; i < lines.Length && inPreamble; i++)
        {
            string line = lines[i].TrimEnd('\r').Trim();
            if (line.Length == 0 || line.StartsWith("//", System.StringComparison.Ordinal))
            {
                continue;
            }
            if (!line.StartsWith("#:", System.StringComparison.Ordinal))
            {
                inPreamble = false;
            }
            else
            {
                lines[i] = string.Empty;
            }
        }
        // Kept lines still carry their '\r', so CRLF text round-trips unchanged apart from the
        // blanked lines.
        return string.Join('\n', lines);
    }

    /// <summary>
    /// "#:package Foo.Bar @ 1.2.3+meta" gives id "Foo.Bar" and version "1.2.3+meta". '*', '[' and
    /// ',' are outside the version class, so wildcards and ranges fail to match.
    /// </summary>
    [GeneratedRegex(@"^#:package\s+(?<id>[A-Za-z0-9_.\-]+)\s*@\s*(?<version>[A-Za-z0-9_.\-+]+)\s*$")]
    private static partial Regex DirectivePattern();
}
