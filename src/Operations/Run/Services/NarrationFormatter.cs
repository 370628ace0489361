namespace BridaVan.Operations.Run.Services;

using System.Text.RegularExpressions;

public static class NarrationFormatter
{
    /// <summary>
    /// Each pattern has a two-second timeout, so an overly slow match throws
    /// RegexMatchTimeoutException instead of hanging.
    /// </summary>
    private static readonly Regex[] Patterns =
    [
        new(@"(?:\.{1,2}/|/)?[\w.-]+(?:/[\w.-]+)+(?:\.[a-z]{2,5})?",
            RegexOptions.Compiled, TimeSpan.FromSeconds(2)),
        new(@"\b(?:cmd|ctrl|alt|shift|opt|meta|fn|super)(?:\+[a-z0-9]+)+\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(2)),
        new(@"\b[a-z_][a-z0-9_]*=[a-z0-9_""'.\-]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(2)),
        new(@"\b[a-z][a-z0-9_]*_tool\b",
            RegexOptions.Compiled, TimeSpan.FromSeconds(2)),
        new(@"\b[a-z][a-z0-9]*(?:_[a-z0-9]+){1,}\b",
            RegexOptions.Compiled, TimeSpan.FromSeconds(2)),
        new(@"\b[Pp][Ii][Dd]\s+\d{3,}",
            RegexOptions.Compiled, TimeSpan.FromSeconds(2)),
    ];

    public abstract record Segment(string Text);

    public sealed record PlainSegment(string Text) : Segment(Text);

    public sealed record CodeSegment(string Text) : Segment(Text);

    public static IReadOnlyList<Segment> Wrap(string text)
    {
        // Null or empty input yields an empty list rather than one empty plain segment.
        if (string.IsNullOrEmpty(text)) return [];

        var matches = NonOverlappingMatches(text);
        if (matches.Count == 0) return [new PlainSegment(text)];

        return Splice(text, matches);
    }

    private static List<(int Start, int End, string Value)> NonOverlappingMatches(string text)
    {
        var all = new List<(int Start, int End, string Value)>();
        foreach (var regex in Patterns)
        {
            foreach (Match m in regex.Matches(text))
            {
                // Skips empty matches so they cannot become empty code segments.
                if (m.Length == 0) continue;
                all.Add((m.Index, m.Index + m.Length, m.Value));
            }
        }

        // Sorts by start ascending, then by length descending, so at a shared start the longest
        // candidate comes first and wins the greedy pass below.
        all.Sort((a, b) =>
        {
            int c = a.Start.CompareTo(b.Start);
            return c != 0 ? c : (b.End - b.Start).CompareTo(a.End - a.Start);
        });

        var kept = new List<(int Start, int End, string Value)>();
        int lastEnd = -1;
        foreach (var m in all)
        {
            // Drops any candidate that begins inside an already kept span; because of the sort
            // order, the kept spans are disjoint and ascending, which Splice relies on.
            if (m.Start < lastEnd) continue;
            kept.Add(m);
            lastEnd = m.End;
        }
        return kept;
    }

    private static List<Segment> Splice(
        string text,
        List<(int Start, int End, string Value)> kept
    )
    {
        var result = new List<Segment>();
        int cursor = 0;
        foreach (var (start, end, value) in kept)
        {
            // Adds a plain segment only for a non-empty gap, so adjacent code spans produce no
            // empty plain segments.
            if (start > cursor)
            {
                result.Add(new PlainSegment(text.Substring(cursor, start - cursor)));
            }
            result.Add(new CodeSegment(value));
            cursor = end;
        }
        if (cursor < text.Length)
        {
            result.Add(new PlainSegment(text.Substring(cursor)));
        }
        return result;
    }
}
