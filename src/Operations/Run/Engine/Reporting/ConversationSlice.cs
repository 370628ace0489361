using System.Globalization;
using System.Text.Json;
using BridaVan.Messages;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// What happened during ONE test. It is carved out of the whole session's transcript by the
/// test's bracketing <c>phase</c>/<c>phase_end</c> marker rows.
/// </summary>
public sealed class ConversationSlice
{
    /// <param name="goal">The test's own goal text (the "act:" row header's quoted text when one matches).</param>
    /// <param name="transcript">The rendered execution: agent speech, tool calls with their (clipped)
    /// arguments, tool results, and the reference numbers of the screenshots the model saw.</param>
    /// <param name="kept">The screenshots retained while folding.</param>
    /// <param name="screenshotCount">Screenshots the model saw (the transcript references [screenshot 1..N]).</param>
    /// <param name="usage">The usage summed over the test's agent messages.</param>
    private ConversationSlice(
        string goal,
        string transcript,
        IReadOnlyList<SliceScreenshot> kept,
        int screenshotCount,
        Usage usage
    )
    {
        Goal = goal;
        Transcript = transcript;
        KeptScreenshots = kept;
        ScreenshotCount = screenshotCount;
        Screenshots = Sample(kept, MaxScreenshots);
        ExecutionUsage = usage;
    }

    /// <summary>
    /// Clipping appends "…" after the cut, so a clipped piece is one character longer than its
    /// limit.
    /// </summary>
    private const int MaxToolInputLength = 300;
    private const int MaxToolResultLength = 600;

    /// <summary>
    /// The slice of one test file, or null when the transcript holds no markers for it.
    /// </summary>
    public static ConversationSlice? ForTest(IEnumerable<ChatMessage> rows, string testFile) =>
        ForTests(rows, [testFile]).GetValueOrDefault(Path.GetFullPath(testFile));

    /// <summary>
    /// Slice the transcript per test file: every row between a test's <c>phase</c> and
    /// <c>phase_end</c> markers is folded into that test's slice. Keyed by the full path.
    /// </summary>
    public static IReadOnlyDictionary<string, ConversationSlice> ForTests(IEnumerable<ChatMessage> rows, IEnumerable<string> testFiles)
    {
        var collector = new Collector(testFiles);
        foreach (var row in rows)
        {
            collector.Add(row);
        }

        return collector.Slices();
    }

    /// <summary>
    /// Streaming variant of <see cref="ForTests" />: folds each row as the async stream
    /// produces it, so the whole transcript is never held in memory.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, ConversationSlice>> ForTestsAsync(
        IAsyncEnumerable<ChatMessage> rows,
        IEnumerable<string> testFiles,
        CancellationToken cancellationToken = default
    )
    {
        var collector = new Collector(testFiles);
        await foreach (var row in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            collector.Add(row);
        }

        return collector.Slices();
    }

    private sealed class Collector
    {
        private readonly HashSet<string> _wanted;
        private readonly Dictionary<string, Builder> _open = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Builder> _finished = new(StringComparer.Ordinal);

        public Collector(IEnumerable<string> testFiles) =>
            _wanted = testFiles.Select(Path.GetFullPath).ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// Fold one row: a <c>phase</c> marker of a wanted test opens its Builder, the matching
        /// <c>phase_end</c> closes it, and every other row goes to each open Builder.
        /// </summary>
        public void Add(ChatMessage row)
        {
            // A second phase marker for a test that is already open replaces its Builder, which
            // discards everything folded so far for that test.
            var openFile = TestMarkerFile(row, "phase");
            if (openFile is not null && _wanted.Contains(openFile))
            {
                // While several tests are open at once, every other row is copied into each of
                // them.
                _open[openFile] = new Builder();
                return;
            }

            // A phase_end for a test that is not open, or not wanted, is not consumed. It falls
            // through and is folded into the open Builders as an ordinary row.
            var closeFile = TestMarkerFile(row, "phase_end");
            if (closeFile is not null && _open.Remove(closeFile, out var finished))
            {
                _finished[closeFile] = finished;
                return;
            }

            foreach (var builder in _open.Values)
            {
                builder.Add(row);
            }
        }

        public IReadOnlyDictionary<string, ConversationSlice> Slices()
        {
            // Tests whose phase_end never arrived still get a slice, built from whatever was
            // folded. TryAdd keeps an earlier finished slice for the same file instead of letting
            // the reopened one replace it.
            foreach (var (file, builder) in _open)
            {
                _finished.TryAdd(file, builder);
            }

            // Build runs here, once per test, after every row has been folded.
            return _finished.ToDictionary(e => e.Key, e => e.Value.Build(), StringComparer.Ordinal);
        }

        /// <summary>
        /// Paths are normalised with GetFullPath on both sides, so a marker matches a wanted file
        /// even when the two spell the path differently. The comparison is ordinal, so letter case
        /// still matters.
        /// </summary>
        private static string? TestMarkerFile(ChatMessage row, string role) =>
            string.Equals(row.Role, role, StringComparison.Ordinal)
            && row.Content.ValueKind is System.Text.Json.JsonValueKind.Object
            && row.Content.TryGetProperty("kind", out var kind)
            && kind.GetString() == "test"
            && row.Content.TryGetProperty("file", out var file)
            && file.GetString() is { } path
                ? Path.GetFullPath(path)
                : null;
    }

    private sealed class Builder
    {
        private readonly System.Text.StringBuilder _transcript = new();
        private readonly List<SliceScreenshot> _kept = [];
        private int _screenshotCount;
        private string _goal = "";
        private Usage _usage = Usage.Zero;

        /// <summary>
        /// Bounds the retained screenshot Base64s: past this cap every OTHER still is dropped
        /// (keeping the latest), and <see cref="Sample" /> later picks the rendered subset.
        /// </summary>
        internal const int MaxKeptScreenshots = 48;

        public void Add(ChatMessage row)
        {
            switch (row.Role)
            {
                // Only the first User row sets the goal. Later User rows fall through to the
                // device finding check below.
                case "User" when _goal.Length is 0:
                    _goal = ActGoal(row.AsText());
                    return;
                // Agent rows whose content is not a Message object fall through to the finding
                // check instead of being dropped.
                case "AgentSpeaker"
                    when MessageOf(row) is { } message:
                    AppendMessage(message, _transcript, Keep);
                    _usage += message.Usage ?? Usage.Zero;
                    return;
                case "error":
                    _transcript.AppendLine(CultureInfo.InvariantCulture, $"[error] {row.AsText()}");
                    return;
                case "guidance":
                    _transcript.AppendLine(CultureInfo.InvariantCulture, $"[in-flight guidance] {row.Content.GetRawText()}");
                    return;
            }
            if (SurfaceRows.Finding(row) is { } finding)
            {
                _transcript.AppendLine(CultureInfo.InvariantCulture, $"[device] {finding}");
            }

            int Keep(ImageMediaType mediaType, string base64)
            {
                // The count goes up for every screenshot the model saw, even ones later thinned
                // away. Transcript references therefore keep their original numbers and may point
                // to stills that are no longer kept.
                _screenshotCount++;
                _kept.Add(new SliceScreenshot(_screenshotCount, mediaType, base64));
                // Thinning keeps the even indices plus the newest one. With 49 kept, indices 0, 2,
                // … 48 survive, which is 25 stills, so the cap is only crossed again after 24 more
                // arrive.
                if (_kept.Count > MaxKeptScreenshots)
                {
                    var last = _kept.Count - 1;
                    var halved = _kept.Where((_, i) => i % 2 == 0 || i == last).ToList();
                    _kept.Clear();
                    _kept.AddRange(halved);
                }

                return _screenshotCount;
            }
        }

        public ConversationSlice Build() =>
            new(
                _goal,
                _transcript.ToString().Trim(),
                _kept.ToArray(),
                _screenshotCount,
                _usage
            );

        private static Message? MessageOf(ChatMessage row)
        {
            if (row.Content.ValueKind is not System.Text.Json.JsonValueKind.Object) return null;
            try
            {
                // A malformed message is treated like a non-message row rather than failing the
                // whole slice.
                return row.Content.Deserialize(BridaVanJsonContext.Default.Message);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// The "act: \"…\"" row header names the goal; any other header is the goal as it stands.
        /// </summary>
        private static string ActGoal(string header) =>
            header.StartsWith("act: \"", StringComparison.Ordinal) && header.EndsWith('"')
                ? header["act: \"".Length..^1]
                : header;

        private delegate int KeepScreenshot(ImageMediaType mediaType, string base64);

        private static void AppendMessage(Message message, System.Text.StringBuilder transcript, KeepScreenshot keep)
        {
            var speaker = message.Role is MessageRole.Assistant ? "agent" : "tool";
            foreach (var block in message.Content)
            {
                AppendBlock(block, speaker, transcript, keep);
            }
        }

        private static void AppendBlock(ContentBlock block, string speaker, System.Text.StringBuilder transcript, KeepScreenshot keep)
        {
            switch (block)
            {
                case TextBlock { Text: { Length: > 0 } text }:
                    transcript.AppendLine(CultureInfo.InvariantCulture, $"[{speaker}] {text}");
                    break;
                case ToolUseBlock use:
                    transcript.AppendLine(CultureInfo.InvariantCulture, $"[tool call] {use.Name} {Clip(use.Input.ToJsonString(), MaxToolInputLength)}");
                    break;
                case ToolResultBlock result:
                    AppendToolResult(result, transcript, keep);
                    break;
                // ImageBlock = a screenshot in an assistant/elsewhere message (the common
                // case is a screenshot INSIDE a tool result, handled by AppendToolResult).
                case ImageBlock { Source: Base64ImageSource { Data: { Length: > 0 } data } source }:
                    transcript.AppendLine(CultureInfo.InvariantCulture, $"[screenshot {keep(source.MediaType, data)}]");
                    break;
            }
        }

        private static void AppendToolResult(ToolResultBlock result, System.Text.StringBuilder transcript, KeepScreenshot keep)
        {
            var line = new System.Text.StringBuilder("[tool result]");
            if (result.IsError) line.Append(" (error)");
            foreach (var block in result.Content)
            {
                switch (block)
                {
                    case TextBlock { Text: { Length: > 0 } text }:
                        line.Append(' ').Append(Clip(text, MaxToolResultLength));
                        break;
                    case ImageBlock { Source: Base64ImageSource { Data: { Length: > 0 } data } source }:
                        line.Append(CultureInfo.InvariantCulture, $" [screenshot {keep(source.MediaType, data)}]");
                        break;
                }
            }

            transcript.AppendLine(line.ToString());
        }

        private static string Clip(string text, int max) =>
            text.Length > max ? string.Concat(text.AsSpan(0, max), "…") : text;
    }

    /// <summary>
    /// The most screenshots a slice renders. <see cref="Sample" /> picks the first, the last and
    /// evenly spaced ones between them, so the first and last still are always present.
    /// </summary>
    public const int MaxScreenshots = 12;

    /// <summary>The usage summed over the test's agent messages.</summary>
    public Usage ExecutionUsage { get; }

    public string Goal { get; }
    public string Transcript { get; }

    /// <summary>
    /// Screenshots the model saw during the test.
    /// </summary>
    public int ScreenshotCount { get; }

    /// <summary>
    /// The screenshots retained from those the model saw, thinned by halving whenever
    /// more than the kept-screenshot cap piled up.
    /// </summary>
    public IReadOnlyList<SliceScreenshot> KeptScreenshots { get; }

    /// <summary>
    /// The up-to-<see cref="MaxScreenshots" /> screenshots to render: the first and last kept,
    /// then evenly spaced between them.
    /// </summary>
    public IReadOnlyList<SliceScreenshot> Screenshots { get; }

    /// <summary>
    /// Break the transcript into chunks of at most <paramref name="maxChars"/> characters
    /// for a long-context model - preferring line boundaries, splitting longer lines hard.
    /// </summary>
    public IReadOnlyList<string> Chunks(int maxChars)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxChars, 1);
        var chunks = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var line in Transcript.Split('\n'))
        {
            // The 1 accounts for the newline joining this line to the chunk. A line that alone
            // exceeds maxChars starts a fresh chunk and is then split hard below.
            if (current.Length > 0 && current.Length + 1 + line.Length > maxChars)
            {
                chunks.Add(current.ToString());
                current.Clear();
            }
            if (current.Length > 0) current.Append('\n');
            current.Append(line);
            // Example: with maxChars 10 and a 25-character line, chunks of 10 and 10 are emitted
            // and 5 characters carry over into the next chunk.
            while (current.Length > maxChars)
            {
                chunks.Add(current.ToString(0, maxChars));
                current.Remove(0, maxChars);
            }
        }

        // An empty transcript still yields one empty chunk, because Split always returns at least
        // one line.
        if (current.Length > 0) chunks.Add(current.ToString());
        return chunks;
    }

    /// <summary>
    /// Sample always includes the first and last kept screenshots. Example: 20 kept and max 12
    /// gives strides of 19/11, so the picks are indices 0, 2, 3, 5, 7, 9, 10, 12, 14, 16, 17, 19.
    /// If rounding lands twice on the same Number, the number check skips the repeat, so the result
    /// can hold fewer than max.
    /// </summary>
    internal static IReadOnlyList<SliceScreenshot> Sample(IReadOnlyList<SliceScreenshot> all, int max)
    {
        // When the list already fits, the same instance comes back unchanged, not a copy.
        if (all.Count <= max) return all;
        var picked = new List<SliceScreenshot>(max);
        for (var i = 0; i < max; i++)
        {
            // FIRST, LAST, evenly spaced between: max-1 strides from index 0 to
            // count-1, dedup'd by number - the first and last still are ALWAYS present.
            var index = (int)Math.Round((double)i * (all.Count - 1) / (max - 1));
            // The check compares only against the previous pick. That is enough because the
            // indices never go down as i grows.
            if (picked.Count is 0 || picked[^1].Number != all[index].Number)
            {
                picked.Add(all[index]);
            }
        }

        return picked;
    }
}
