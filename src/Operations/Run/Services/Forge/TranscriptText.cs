using System.Text;
using System.Text.RegularExpressions;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Fixes up a chunk's transcript: rebases its timestamps onto the whole recording, strips the repetitions an
/// audio model slides into, and tells a reply like that apart from a good one.
/// </summary>
internal static partial class TranscriptText
{
    /// <summary>
    /// How many back-to-back repeats of one phrase make a reply a loop.</summary>
    public const int RepeatedPhraseThreshold = 6;

    /// <summary>
    /// Four identical content lines back to back mark a loop; three do not.
    /// </summary>
    public const int RepeatedLineThreshold = 4;

    /// <summary>
    /// Phrases longer than four words are never detected as repeats, which keeps the search at four
    /// passes per word.
    /// </summary>
    private const int LongestPhraseWords = 4;

    private const int RegexTimeoutMs = 1000;

    private const string CollapsedMarker = "[…]";

    /// <summary>
    /// Pro stamps its lines counted from the start of the chunk; each stamp is clamped to the chunk and moved
    /// onto the whole recording. A line without a stamp takes the time of the one before it.</summary>
    public static string Rebase(string text, TimeSpan chunkStart, TimeSpan chunkLength)
    {
        var builder = new StringBuilder();
        var last = TimeSpan.Zero;

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var match = StampedLine().Match(line);
            if (match.Success)
            {
                // Every stamped line updates the running time even when its text is empty, so
                // later unstamped lines inherit it.
                last = Clamp(ParseStamp(match), chunkLength);
                line = match.Groups["text"].Value.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
            }

            // Lines before any stamp are placed at the chunk start, because the running time
            // starts at zero.
            builder.Append('[').Append(ForgeTimestamps.Format(chunkStart + last)).Append("] ").Append(line).Append('\n');
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// A loop is the same stretch written over and over: either whole lines identical back to back — Pro saying
    /// "2:57:13 Mouse is moving to 625, 319." over and over — or one phrase repeated with nothing else between.
    /// Time stamps are stripped first, and the phrase rule looks across the whole chunk rather than per line.</summary>
    public static bool IsDegenerate(string text)
    {
        var lines = ContentLines(text);
        if (LongestIdenticalRun(lines) >= RepeatedLineThreshold)
        {
            return true;
        }

        // Lines are joined before splitting into words so a phrase repeated across line breaks
        // still counts.
        return LongestPhraseRun(Words(string.Join(' ', lines))) >= RepeatedPhraseThreshold;
    }

    /// <summary>
    /// Collapses a line's own repetitions to the phrase that repeated and one marker, rather than deleting the
    /// line. Adjacent lines with the same words are dropped whatever the time stamps say, so identical lines
    /// carrying different stamps count as one.</summary>
    public static string CollapseRepeats(string text)
    {
        var lines = new List<string>();
        string? previousText = null;

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var stripped = StripStamp(line);
            // Comparison uses the text without its stamp, so duplicates with different times are
            // dropped; only the first keeps its stamp.
            if (stripped == previousText)
            {
                continue;
            }

            previousText = stripped;
            // The stamp stays in the kept line; it is one word, so it only joins a repeat if it
            // matches its neighbours.
            lines.Add(CollapsePhrases(line));
        }

        return string.Join('\n', lines);
    }

    private static string CollapsePhrases(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var builder = new List<string>(words.Length);

        var i = 0;
        while (i < words.Length)
        {
            // RepeatAt always returns at least a count of one, so the loop always advances.
            var (length, count) = RepeatAt(words, i);
            if (count >= RepeatedPhraseThreshold)
            {
                builder.AddRange(words.Skip(i).Take(length));
                builder.Add(CollapsedMarker);
                // Skips every copy of the phrase, e.g. "go go go go go go go" with length 1 and
                // count 7 becomes "go […]".
                i += length * count;
            }
            else
            {
                builder.Add(words[i]);
                i++;
            }
        }

        return string.Join(' ', builder);
    }

    /// <summary>The most times the phrase starting here repeats itself back to back</summary>
    private static (int Length, int Count) RepeatAt(IReadOnlyList<string> words, int start)
    {
        var best = (Length: 1, Count: 1);
        for (var length = 1; length <= LongestPhraseWords; length++)
        {
            var count = 1;
            // Copies are compared against the first occurrence, so a run stops at the first copy
            // that differs or would overrun the list.
            while (SamePhrase(words, start, start + count * length, length))
            {
                count++;
            }

            // Ties keep the shorter phrase, since only a strictly larger count replaces the best.
            if (count > best.Count)
            {
                best = (length, count);
            }
        }

        return best;
    }

    private static bool SamePhrase(IReadOnlyList<string> words, int a, int b, int length)
    {
        // A copy that would run past the end never matches, which also ends the count in RepeatAt.
        if (b + length > words.Count)
        {
            return false;
        }

        for (var i = 0; i < length; i++)
        {
            // Matching ignores case, so "Mouse mouse MOUSE" counts as three repeats.
            if (!string.Equals(words[a + i], words[b + i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static int LongestPhraseRun(IReadOnlyList<string> words)
    {
        var run = 0;
        for (var i = 0; i < words.Count; i++)
        {
            run = Math.Max(run, RepeatAt(words, i).Count);
        }

        return run;
    }

    private static int LongestIdenticalRun(IReadOnlyList<string> lines)
    {
        var run = 0;
        var current = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            // The run resets to one whenever a line differs from the one before it; equality here
            // is exact and case-sensitive.
            current = i > 0 && lines[i] == lines[i - 1] ? current + 1 : 1;
            run = Math.Max(run, current);
        }

        return run;
    }

    private static List<string> ContentLines(string text) =>
        text.Split('\n').Select(l => StripStamp(l.Trim())).Where(l => l.Length > 0).ToList();

    private static string[] Words(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static string StripStamp(string line)
    {
        var match = StampedLine().Match(line);
        return match.Success ? match.Groups["text"].Value.Trim() : line;
    }

    private static TimeSpan ParseStamp(Match match)
    {
        var hours = match.Groups["h"].Success ? int.Parse(match.Groups["h"].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        var minutes = int.Parse(match.Groups["m"].Value, System.Globalization.CultureInfo.InvariantCulture);
        var seconds = int.Parse(match.Groups["s"].Value, System.Globalization.CultureInfo.InvariantCulture);
        return new TimeSpan(hours, minutes, seconds);
    }

    /// <summary>
    /// A zero or negative chunk length disables clamping; an offset past the chunk end is pulled
    /// back to the end, e.g. 0:75 in a 60-second chunk becomes 1:00.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan offset, TimeSpan chunkLength) =>
        chunkLength > TimeSpan.Zero && offset > chunkLength ? chunkLength : offset;

    /// <summary>
    /// Hours are optional and fractional seconds are accepted but dropped by ParseStamp; the
    /// timeout bounds matching on long lines.
    /// </summary>
    [GeneratedRegex(@"^\[(?:(?<h>\d{1,2}):)?(?<m>\d{1,2}):(?<s>\d{2})(?:\.\d+)?\]\s*(?<text>.*)$",
        RegexOptions.CultureInvariant, matchTimeoutMilliseconds: RegexTimeoutMs)]
    private static partial Regex StampedLine();
}
