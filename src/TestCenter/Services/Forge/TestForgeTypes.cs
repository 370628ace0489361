using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>A tool the test writer may refer to — a built-in one, or a Custom Tool.</summary>
public sealed record TestForgeToolInfo(string Name, string Blurb, bool BuiltIn);

/// <summary>What is already known about the system under test.</summary>
public sealed record TestForgeContext(
    IReadOnlyList<TestForgeProcedure> Procedures,
    IReadOnlyList<TestForgeToolInfo> Tools,
    string UiInformation = "",
    string SetupSteps = "")
{
    public static readonly TestForgeContext Empty = new([], []);
}

/// <summary>Everything the writer needs to produce one test.</summary>
public sealed record TestForgeRequest(
    TestForgeItem Item,
    ForgeVideo Preparation,
    string Description,
    IReadOnlyList<ForgeRound> Rounds,
    TestForgeContext Context)
{
    public static TestForgeRequest From(TestForgeItem item, ForgeVideo preparation, string description,
        TestForgeContext? context = null)
        => new(item, preparation, description, [], context ?? TestForgeContext.Empty);
}

public sealed record GeneratedTest(string Markdown, ForgeCost Cost);

/// <summary>
/// Where a forged test lands. The title comes from the test's own `# ` heading rather than the model
/// being asked for a filename.
/// </summary>
public static class TestForgePaths
{
    private const int MaxTitleStem = 60;

    public static string SuggestedTestPath(string relativePath)
    {
        // Backslashes become slashes so both separator styles split alike, and "." and ".."
        // segments are dropped so the result never holds a parent step. For example, "a\\..\\b
        // c.txt" gives "a/b_c.md".
        var segments = (relativePath ?? "").Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s is not "." and not "..")
            .Select(Sanitize)
            .Where(s => s.Length > 0)
            .ToList();

        // Null, empty or wholly unusable input falls back to "test.md".
        if (segments.Count == 0) return "test.md";

        var last = segments[^1];
        var dot = last.LastIndexOf('.');
        // Any extension on the last segment is replaced by ".md".
        var stem = dot > 0 ? last[..dot] : last;
        if (stem.Length == 0) stem = "test";

        segments[^1] = stem + ".md";
        return string.Join('/', segments);
    }

    public static string FromTitle(string markdown, string fallback)
    {
        var title = (markdown ?? "").Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith("# ", StringComparison.Ordinal));
        // Only a trimmed line starting with "# " counts, so "## " headings are skipped. Dots
        // become spaces so the title cannot create an extension: "# Login v2.1" gives
        // "login_v2_1".
        var stem = title is null ? "" : Sanitize(title[2..].Trim().ToLowerInvariant().Replace('.', ' ')).Trim('_');

        // The cut may end on a separator, so trailing underscores are stripped again.
        if (stem.Length > MaxTitleStem) stem = stem[..MaxTitleStem].TrimEnd('_');
        return SuggestedTestPath(stem.Length > 0 ? stem : fallback);
    }

    private static string Sanitize(string segment)
    {
        var sb = new System.Text.StringBuilder(segment.Length);
        foreach (var ch in segment)
        {
            // Each run of other characters collapses to one underscore, and none leads.
            if (char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_') sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        return sb.ToString().Trim('_', '.');
    }
}
