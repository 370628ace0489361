using System.Globalization;
using System.Text;
using System.Text.Json;
using BridaVan.Messages;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// One screenshot gathered while slicing: its 1-based number within the slice, and its media type
/// and base64 data exactly as they appeared in the conversation's <c>image</c> block. Pure data.
/// </summary>
public sealed record SliceScreenshot(int Number, ImageMediaType MediaType, string Base64)
{
    /// <summary>The slice-relative filename the txt's <c>[screenshot N]</c> markers reference:
    /// <c>screenshot_{N}.{ext}</c>, with the extension the media type decodes to.</summary>
    public string FileName => $"screenshot_{Number.ToString(CultureInfo.InvariantCulture)}.{Extension}";

    // PNG is the fallback for every other media type.
    private string Extension => MediaType switch
    {
        ImageMediaType.Jpeg => "jpg",
        ImageMediaType.Gif => "gif",
        ImageMediaType.Webp => "webp",
        _ => "png",
    };
}

/// <summary>
/// One test's slice of a recorded conversation: the goal, a compact readable transcript (agent
/// narration, clipped tool calls and tool results, each screenshot a bare
/// <c>[screenshot N]</c> marker numbered within the slice), the screenshots kept while walking
/// (at most <see cref="MaxKeptScreenshots"/>, decimated beyond that), an evenly sampled subset of
/// at most <see cref="MaxScreenshots"/> of them, and the summed token usage of the slice's agent
/// messages. Built only by <see cref="Collector"/>.
/// </summary>
public sealed class ConversationSlice
{
    /// <summary>How many screenshots <see cref="Screenshots"/> samples at most.</summary>
    public const int MaxScreenshots = 12;

    // The cap on how many screenshots a single slice keeps in memory: once it is exceeded, every
    // other kept screenshot is dropped (the newest always stays). ScreenshotCount still counts
    // every marker, including the dropped ones.
    internal const int MaxKeptScreenshots = 48;

    // Tool-call input: one compact JSON line, clipped so a huge input can't
    // dominate the transcript.
    private const int MaxToolInputLength = 300;

    // Tool-result text: kept whole when short, clipped beyond this budget.
    private const int MaxToolResultLength = 600;

    private ConversationSlice(
        string goal,
        string transcript,
        IReadOnlyList<SliceScreenshot> kept,
        int screenshotCount,
        Usage usage)
    {
        // Screenshots is sampled once here from the kept list, so it is fixed for the life of the
        // slice.
        Goal = goal;
        Transcript = transcript;
        KeptScreenshots = kept;
        ScreenshotCount = screenshotCount;
        // With 48 kept and a cap of 12, the picks are indices 0, 4, 9, 13, 17, 21, 26, 30, 34, 38,
        // 43 and 47.
        Screenshots = Sample(kept, MaxScreenshots);
        ExecutionUsage = usage;
    }

    /// <summary>The summed token usage of every agent message within the slice.</summary>
    public Usage ExecutionUsage { get; }

    /// <summary>The user's goal text, taken from the first <c>User</c> row: an act's
    /// <c>act: "&lt;goal&gt;"</c> header is unwrapped, any other header stays as-is. Empty when
    /// the slice holds no user row.</summary>
    public string Goal { get; }

    /// <summary>The compact conversation: one line per content block, screenshots as bare
    /// <c>[screenshot N]</c> markers.</summary>
    public string Transcript { get; }

    /// <summary>How many screenshot markers the transcript carries. Not capped by
    /// <see cref="MaxKeptScreenshots"/> or <see cref="MaxScreenshots"/>.</summary>
    public int ScreenshotCount { get; }

    /// <summary>The screenshots kept while walking the slice; past
    /// <see cref="MaxKeptScreenshots"/>, decimation leaves gaps in their
    /// <see cref="SliceScreenshot.Number"/>s.</summary>
    public IReadOnlyList<SliceScreenshot> KeptScreenshots { get; }

    /// <summary>At most <see cref="MaxScreenshots"/> screenshots picked evenly spaced from
    /// <see cref="KeptScreenshots"/> by <see cref="Sample"/>, first through last, in order.</summary>
    public IReadOnlyList<SliceScreenshot> Screenshots { get; }

    /// <summary>The transcript split into consecutive chunks each at most <paramref name="maxChars"/>
    /// characters, preferring line boundaries (a single line longer than the budget is
    /// hard-split).</summary>
    public IReadOnlyList<string> Chunks(int maxChars)
    {
        // A budget of zero would make the hard-split loop below spin forever, so it is rejected up
        // front.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxChars, 1);

        var chunks = new List<string>();
        var current = new StringBuilder();
        // Splitting on '\n' yields an empty string for an empty transcript, so no chunk is
        // produced.
        foreach (var line in Transcript.Split('\n'))
        {
            // The + 1 counts the newline that joins this line to the chunk. A line that would
            // overflow starts a new chunk.
            if (current.Length > 0 && current.Length + 1 + line.Length > maxChars)
            {
                chunks.Add(current.ToString());
                current.Clear();
            }

            if (current.Length > 0)
                current.Append('\n');
            current.Append(line);

            // A single line beyond the budget (a huge tool result, minified JSON) is split
            // at the budget.
            while (current.Length > maxChars)
            {
                // After this split, the remainder of an overlong line stays in current and can
                // take further lines on.
                chunks.Add(current.ToString(0, maxChars));
                current.Remove(0, maxChars);
            }
        }

        // The last partial chunk is flushed here, and an empty one is never emitted.
        if (current.Length > 0)
            chunks.Add(current.ToString());
        return chunks;
    }

    /// Builds one test's slice, or null when the conversation holds no section for that file.
    /// See <see cref="Collector"/> for the behavior.
    public static ConversationSlice? ForTest(IEnumerable<ChatMessage> rows, string testFile) =>
        ForTests(rows, [testFile]).GetValueOrDefault(Path.GetFullPath(testFile));

    /// Builds a conversation's per-test slices in ONE pass over the rows, collecting only the
    /// ones for the files asked about. Absent tests are absent entries. See <see cref="Collector"/>
    /// for the behavior.
    public static IReadOnlyDictionary<string, ConversationSlice> ForTests(
        IEnumerable<ChatMessage> rows,
        IEnumerable<string> testFiles)
    {
        var collector = new Collector(testFiles);
        foreach (var row in rows)
            collector.Add(row);
        return collector.Slices();
    }

    /// Async variant of <see cref="ForTests"/>. Behavior is identical; see <see cref="Collector"/>.
    public static async Task<IReadOnlyDictionary<string, ConversationSlice>> ForTestsAsync(
        IAsyncEnumerable<ChatMessage> rows,
        IEnumerable<string> testFiles,
        CancellationToken cancellationToken = default)
    {
        var collector = new Collector(testFiles);
        await foreach (var row in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
            collector.Add(row);
        return collector.Slices();
    }

    // Deterministic and reproducible: at most max indices, spread from the first to the
    // last screenshot — the middle of a long execution then stays reachable without reading
    // every image.
    internal static IReadOnlyList<SliceScreenshot> Sample(IReadOnlyList<SliceScreenshot> all, int max)
    {
        // When the count is already within the cap, the same list is returned, not a copy.
        if (all.Count <= max)
            return all;

        var chosen = new List<SliceScreenshot>(max);
        for (var i = 0; i < max; i++)
        {
            // Spacing of (Count-1)/(max-1) pins pick 0 to the first item and pick max-1 to the
            // last. max must be at least 2 here, otherwise this divides by zero.
            var candidate = all[(int)Math.Round(i * (all.Count - 1) / (double)(max - 1))];
            // A collision with the previous pick would produce a smaller subset rather than
            // a duplicate file name.
            if (chosen.Count == 0 || chosen[^1].Number != candidate.Number)
                chosen.Add(candidate);
        }

        return chosen;
    }

    /// <summary>
    /// One walk over the conversation's rows collects every wanted test's slice at once. A
    /// <c>phase</c> row with <c>kind=test</c> for a wanted file opens a builder for it; the
    /// matching <c>phase_end</c> row closes it. Every other row is handed to all open builders,
    /// so nested sections land inside the outer slice in place. Builders still open at the end
    /// are handed over as they are.
    /// </summary>
    private sealed class Collector
    {
        private readonly HashSet<string> _wanted;
        private readonly Dictionary<string, Builder> _open;
        private readonly Dictionary<string, Builder> _finished;

        public Collector(IEnumerable<string> testFiles)
        {
            // Paths are compared ordinally after normalising, so case differences count as
            // different files even on case-insensitive file systems.
            _wanted = testFiles.Select(Path.GetFullPath).ToHashSet(StringComparer.Ordinal);
            _open = new Dictionary<string, Builder>(StringComparer.Ordinal);
            _finished = new Dictionary<string, Builder>(StringComparer.Ordinal);
        }

        public void Add(ChatMessage row)
        {
            if (TestMarkerFile(row, "phase") is { } beginFile && _wanted.Contains(beginFile))
            {
                // A second begin marker for a file that is already open replaces its builder,
                // which drops what it had collected so far.
                _open[beginFile] = new Builder();
                return;
            }

            // An end marker for a file that isn't open falls through and is passed to the open
            // builders as an ordinary row.
            if (TestMarkerFile(row, "phase_end") is { } endFile && _open.Remove(endFile, out var ended))
            {
                // If a file's section runs twice, the later finished builder overwrites the
                // earlier one.
                _finished[endFile] = ended;
                return;
            }

            foreach (var builder in _open.Values)
                builder.Add(row);
        }

        public IReadOnlyDictionary<string, ConversationSlice> Slices()
        {
            // TryAdd lets a closed section win over a reopened one that was still running at the
            // end.
            foreach (var (file, builder) in _open)
                _finished.TryAdd(file, builder);
            return _finished.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Build(), StringComparer.Ordinal);
        }

        private static string? TestMarkerFile(ChatMessage row, string role)
        {
            if (!string.Equals(row.Role, role, StringComparison.Ordinal)
                || row.Content.ValueKind != JsonValueKind.Object)
                return null;
            // A kind or file value that isn't a string throws in GetString instead of returning
            // null.
            var kind = row.Content.TryGetProperty("kind", out var k) ? k.GetString() : null;
            var file = row.Content.TryGetProperty("file", out var f) ? f.GetString() : null;
            return kind == "test" && file is not null
                ? Path.GetFullPath(file)
                : null;
        }
    }

    private sealed class Builder
    {
        private readonly StringBuilder _transcript = new();
        private readonly List<SliceScreenshot> _kept = [];
        private int _screenshotCount;
        private string _goal = "";
        private Usage _usage = Usage.Zero;

        private delegate int KeepScreenshot(ImageMediaType mediaType, string base64);

        public void Add(ChatMessage row)
        {
            switch (row.Role)
            {
                case "User":
                    // Only the first user row sets the goal. An empty header leaves the goal
                    // empty, so the next user row gets a chance.
                    if (_goal.Length == 0)
                        _goal = ActGoal(row.AsText());
                    break;
                // An agent row whose content doesn't deserialize to a Message fails this guard and
                // is silently skipped.
                case "AgentSpeaker" when MessageOf(row) is { } message:
                    AppendMessage(message, _transcript, Keep);
                    // A message without usage adds zero, so the total only covers messages that
                    // reported usage.
                    _usage += message.Usage ?? Usage.Zero;
                    break;
                case "error":
                    _transcript.AppendLine(CultureInfo.InvariantCulture, $"[error] {row.AsText()}");
                    break;
                case "guidance":
                    _transcript.AppendLine(
                        CultureInfo.InvariantCulture,
                        $"[in-flight guidance] {row.Content.GetRawText()}");
                    break;
            }
        }

        // Stores the image's exact data, counts it so the transcript marker index always lines
        // up with the block order, and keeps memory bounded to MaxKeptScreenshots: once the
        // kept list exceeds that ceiling, every other kept screenshot is dropped (the earliest
        // and the newest stay), so a long unit's slice still carries a spread across its history.
        private int Keep(ImageMediaType mediaType, string base64)
        {
            // The counter goes up before the number is assigned, so numbering starts at 1 and
            // follows block order, even after decimation.
            _screenshotCount++;
            _kept.Add(new SliceScreenshot(_screenshotCount, mediaType, base64));
            if (_kept.Count > MaxKeptScreenshots)
            {
                var last = _kept.Count - 1;
                // When the 49th screenshot arrives, the even indices 0 to 48 are kept, leaving 25.
                // Index 48 is the newest and is even, so it stays anyway.
                var decimated = _kept.Where((_, i) => i % 2 == 0 || i == last).ToList();
                _kept.Clear();
                _kept.AddRange(decimated);
            }

            return _screenshotCount;
        }

        public ConversationSlice Build()
        {
            return new ConversationSlice(
                _goal,
                _transcript.ToString().Trim(),
                [.. _kept],
                _screenshotCount,
                usage: _usage);
        }

        private static Message? MessageOf(ChatMessage row)
        {
            if (row.Content.ValueKind != JsonValueKind.Object)
                return null;
            try
            {
                return row.Content.Deserialize(BridaVanJsonContext.Default.Message);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // The act row header is `act: "<goal>"` and is unwrapped; any other header
        // stays verbatim.
        private static string ActGoal(string header) =>
            header.StartsWith("act: \"", StringComparison.Ordinal) && header.EndsWith('"')
                ? header["act: \"".Length..^1]
                : header;

        private static void AppendMessage(Message message, StringBuilder transcript, KeepScreenshot keep)
        {
            // Any role other than Assistant is labelled as tool.
            var speaker = message.Role is MessageRole.Assistant ? "agent" : "tool";
            foreach (var block in message.Content)
                AppendBlock(block, speaker, transcript, keep);
        }

        // Compact by design: tool inputs and textual tool results are clipped, image bodies are
        // kept aside and replaced by markers. A tool result's own images stay inline inside its
        // `[tool result]` line, while a message's own images get a bare `[screenshot N]` line.
        private static void AppendBlock(ContentBlock block, string speaker, StringBuilder transcript, KeepScreenshot keep)
        {
            switch (block)
            {
                // Empty text blocks add no line.
                case TextBlock text when text.Text is { Length: > 0 } body:
                    transcript.AppendLine(CultureInfo.InvariantCulture, $"[{speaker}] {body}");
                    break;
                case ToolUseBlock use:
                    transcript.AppendLine(CultureInfo.InvariantCulture, $"[tool call] {use.Name} {Clip(use.Input.ToJsonString(), MaxToolInputLength)}");
                    break;
                case ToolResultBlock result:
                    AppendToolResult(result, transcript, keep);
                    break;
                // Images that aren't base64, or have no data, produce no marker and are not
                // counted.
                case ImageBlock { Source: Base64ImageSource { Data: { Length: > 0 } data } source }:
                    transcript.AppendLine(CultureInfo.InvariantCulture, $"[screenshot {keep(source.MediaType, data)}]");
                    break;
            }
        }

        // Textual content clipped, every image kept as its own marker inside the same line —
        // error flags noted: a failed tool result says so in the transcript too.
        private static void AppendToolResult(ToolResultBlock result, StringBuilder transcript, KeepScreenshot keep)
        {
            var line = new StringBuilder("[tool result]");
            // The error flag is written before any content, so an error result with no content
            // still shows up as "[tool result] (error)".
            if (result.IsError)
                line.Append(" (error)");
            foreach (var inner in result.Content)
            {
                switch (inner)
                {
                    case TextBlock { Text: { Length: > 0 } body }:
                        line.Append(' ').Append(Clip(body, MaxToolResultLength));
                        break;
                    case ImageBlock { Source: Base64ImageSource { Data: { Length: > 0 } data } source }:
                        line.Append(CultureInfo.InvariantCulture, $" [screenshot {keep(source.MediaType, data)}]");
                        break;
                }
            }

            transcript.AppendLine(line.ToString());
        }

        /// <summary>
        /// The ellipsis is added after the cut, so a clipped text is max + 1 characters long.
        /// </summary>
        private static string Clip(string text, int max) => text.Length > max
            ? text[..max] + "…"
            : text;
    }
}
