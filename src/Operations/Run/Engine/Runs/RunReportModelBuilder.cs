using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Runs;

/// Builds the report's typed view model from the captured run inputs: the message log is split
/// into test segments, one report execution each. Verdict status comes from the connector stats
/// where a row matches; version pins and pricing travel beside it, from <see cref="RunProvenance"/>.
public static class RunReportModelBuilder
{
    private const string ContentProperty = "content";
    private const string NotAvailableNote = "What the test needs is not available on this system.";
    private const string ActPrefix = "act: \"";
    private const string PlanSuffix = ".plan";

    public static RunReportModel Build(RunReportInputs input)
    {
        // The stamped rate decides up front whether any cost can be reported.
        var rate = input.Provenance?.Rate;
        var segments = TestExecutionSegmenter.Segment(input.Messages);
        // An empty segmentation marks a legacy log; it changes status fallback and turns off
        // never-started detection.
        var legacy = segments.Count == 0;
        if (legacy)
        {
            // A log with no engine test phase records exactly one execution.
            var single = new TestExecutionSegment();
            single.Rows.AddRange(input.Messages);
            segments = [single];
        }

        var executions = new List<RunReportExecution>();
        long totalTokens = 0;
        decimal totalCost = 0;
        var haveCost = rate is not null;
        var startClock = input.StartedAt;
        var index = 0;
        foreach (var segment in segments)
        {
            var execution = BuildExecution(segment, input, legacy, index, startClock);
            executions.Add(execution);
            // Execution totals are summed before the start clock moves, so each execution's start
            // second is the clock after all earlier durations. Example: a run started at 10:00:00
            // with durations 30 and 45 gives start seconds 36000, 36030 and 36075.
            totalTokens += execution.Tokens;
            // Cost is null whenever no rate was stamped, so in practice every execution has a cost
            // or none does.
            if (execution.Cost is { } c)
            {
                totalCost += c;
            }
            else
            {
                // One execution without a cost makes the run total null, so a partial sum is never
                // shown as the run cost.
                haveCost = false;
            }

            startClock = startClock.AddSeconds(execution.DurationSec);
            index++;
        }

        // Never-started rows are matched against segments, and a legacy log's single segment
        // carries no file, so the check is skipped there.
        if (!legacy)
        {
            // A test the run never started still gets an execution, so it cannot go unreported.
            foreach (var row in NeverStarted(input.Stats, segments))
            {
                var execution = BuildNotStartedExecution(row, input, index, startClock);
                executions.Add(execution);
                totalTokens += execution.Tokens;
                if (execution.Cost is { } c)
                {
                    totalCost += c;
                }
                else
                {
                    haveCost = false;
                }

                startClock = startClock.AddSeconds(execution.DurationSec);
                index++;
            }
        }

        var counts = new RunReportCounts(Count(TestOutcome.Passed), Count(TestOutcome.Failed), Count(TestOutcome.Error), executions.Count)
        {
            Warning = Count(TestOutcome.Warning),
            Skipped = Count(TestOutcome.Skipped),
            Unclear = Count(TestOutcome.Unclear),
            Blocked = Count(TestOutcome.Blocked)
        };

        var provenance = BuildProvenance(input);
        // Agent time is the sum of per-test durations, not wall-clock time; overlapping or
        // unrecorded durations are not corrected for.
        var agentTime = FormatAgentTime(executions.Sum(e => e.DurationSec));

        // Counts compare wire strings, so a status outside the listed outcomes adds to Total but
        // to no bucket.
        int Count(TestOutcome outcome) =>
            executions.Count(e => e.Status == TestOutcomes.ReportWire(outcome));

        return new RunReportModel(
            new RunReportRun(
                RunTitle(input),
                input.RunId,
                input.StartedAt.ToString("dd MMM yyyy · HH:mm"),
                counts,
                haveCost ? totalCost : null,
                totalTokens,
                agentTime,
                provenance),
            executions);
    }

    /// The attestation panel reads "what produced this report". Without stamped provenance every
    /// field reads "—"; the guidance model id the run log recorded travels beside it either way.
    private static RunReportProvenance BuildProvenance(RunReportInputs input)
    {
        var message = input.Guidance?.ModelId;
        if (input.Provenance is not { } p)
        {
            return new RunReportProvenance("—", "—", "—", "—", "—", input.DeviceLabel, message);
        }

        return new RunReportProvenance(
            p.SdkVersion,
            p.AppVersion,
            p.ModelId,
            p.Provider,
            p.License,
            input.DeviceLabel,
            message);
    }

    /// The plan name, else the target file stem, else the target path's last segment. Prettified;
    /// the `.plan` suffix is not part of the stem.
    private static string RunTitle(RunReportInputs input) =>
        Prettify(Stem(input.Plan)) ?? Prettify(Stem(input.Target)) ?? Path.GetFileName(input.Target.TrimEnd('/', '\\'));

    /// The stats rows no segment executed, in suite order, lifecycle rows left out. Rows are
    /// matched to executed segments by identity, not by name, so two tests that share a display
    /// name stay distinguishable.
    private static IEnumerable<RunTestRow> NeverStarted(
        RunStats? stats,
        IReadOnlyList<TestExecutionSegment> segments)
    {
        if (stats is null)
        {
            return [];
        }

        // Each executed segment may claim at most one row, the first match; a row matched by two
        // segments is still claimed once.
        var started = segments
            .Select(segment => MatchStatsRow(stats, segment.File))
            .OfType<RunTestRow>()
            .ToHashSet(ReferenceEqualityComparer.Instance);
        // Lifecycle rows are setup or teardown entries, not tests, and would otherwise show as
        // never-started executions.
        return stats.Rows.Where(row => !started.Contains(row) && !TestTally.IsLifecycleName(row.Name));
    }

    /// An execution the engine never made. The row's notes, when present, carry the reason.
    private static RunReportExecution BuildNotStartedExecution(
        RunTestRow row,
        RunReportInputs input,
        int index,
        DateTimeOffset startClock)
    {
        // The row came from stats, so its Status is non-null; an unknown verdict string still maps
        // to error, never null.
        var status = StatusFromRow(row)!;
        // With no file the suite is "Run", so ids read "run-N" and continue the index after the
        // executed segments.
        var id = $"{Slug(SuiteOf(null))}-{index}";
        var n = index + 1;
        var startSec = (int)startClock.TimeOfDay.TotalSeconds;
        var suite = SuiteOf(null);
        var name = row.Name;
        var tag = TagFor(status, firstError: null);
        const long tokens = 0;
        const long input1 = 0;
        const long output = 0;
        const long cacheRead = 0;
        const long cacheWrite = 0;
        const int guidanceSteps = 0;
        // An unparsable or missing duration counts as zero seconds and leaves the start clock
        // where it is.
        var durationSec = (int)(SummaryCollector.ParseDuration(row.Duration)?.TotalSeconds ?? 0);
        // A default Usage prices only zero tokens, so the cost is zero when a rate was stamped and
        // null otherwise.
        var cost = ExecutionCost(input, default, guidance: null);
        // The row's notes replace the status note entirely rather than being appended to it.
        var note = row.Notes ?? NoteFor(status, errorMessage: null, reason: null);
        IReadOnlyList<ReportBlock> blocks = [];
        RunReportGuidance? guidance = null;
        return new RunReportExecution(
            id, n, startSec, suite, name, Path: null, status, tag,
            tokens, input1, output, cacheRead, cacheWrite, guidanceSteps,
            durationSec, cost, note, blocks, guidance);
    }

    private static RunReportExecution BuildExecution(
        TestExecutionSegment segment,
        RunReportInputs input,
        bool legacy,
        int index,
        DateTimeOffset startClock)
    {
        // The stats row, when matched, supplies status, name, duration and notes; unmatched
        // segments fall back to their own data.
        var row = MatchStatsRow(input.Stats, segment.File);
        var status = ResolveStatus(row, segment, legacy, input.Success);
        var (blocks, usage, steps) = ExtractBlocks(segment.Rows);
        // Guidance usage is counted apart from the agent usage, so guidance tokens are not added
        // to execution tokens.
        var guidance = BuildExecutionGuidance(segment.Rows, input.Guidance);
        // Suite is the name of the test file's parent directory.
        var suite = SuiteOf(segment.File);
        var firstError = FirstError(blocks);
        var id = $"{Slug(suite)}-{index}";
        var n = index + 1;
        var startSec = (int)startClock.TimeOfDay.TotalSeconds;
        var name = ExecutionName(row, segment, index);
        var file = segment.File;
        var tag = TagFor(status, firstError);
        var tokens = usage.Total;
        var input1 = usage.Input;
        var output = usage.Output;
        var cacheRead = usage.CacheRead;
        var cacheWrite = usage.CacheWrite;
        var guidanceSteps = steps;
        var durationSec = (int)(SummaryCollector.ParseDuration(row?.Duration)?.TotalSeconds ?? 0);
        var cost = ExecutionCost(input, usage, guidance);
        // For skipped tests the row notes become the reason after the fixed note; for other
        // statuses they are ignored.
        var note = NoteFor(status, firstError?.Message, row?.Notes);
        return new RunReportExecution(
            id, n, startSec, suite, name, file, status, tag,
            tokens, input1, output, cacheRead, cacheWrite, guidanceSteps,
            durationSec, cost, note, blocks, guidance);
    }

    /// <summary>Connector status rows win, then the segment's phase status. A legacy log falls back
    /// to the run's success flag: false→failed, otherwise passed; any other segment reads error.</summary>
    private static string ResolveStatus(RunTestRow? row, TestExecutionSegment segment, bool legacy, bool? success) =>
        StatusFromRow(row)
        ?? NormalizePhaseStatus(segment.Status)
        ?? TestOutcomes.ReportWire(legacy
            ? (success == false ? TestOutcome.Failed : TestOutcome.Passed)
            : TestOutcome.Error);

    /// Display name fallback: connector row name → file stem prettified → "Execution N".
    private static string ExecutionName(RunTestRow? row, TestExecutionSegment segment, int index) =>
        row is { Name.Length: > 0 }
            ? row.Name
            : Prettify(Stem(segment.File)) ?? $"Execution {index + 1}";

    /// Agent tokens priced by the stamped rate, plus any guidance cost priced by the guidance
    /// model's own rate. <c>null</c> when no rate was stamped.
    private static decimal? ExecutionCost(RunReportInputs input, Usage usage, RunReportGuidance? guidance)
    {
        if (input.Provenance?.Rate is not { } rate)
        {
            return null;
        }

        var agent = rate.Cost(usage.Input, usage.Output, usage.CacheWrite, usage.CacheRead);
        // Guidance cost is null when the guidance model had no rate, and then it adds zero rather
        // than making the whole cost null.
        return agent + (guidance?.Cost ?? 0);
    }

    /// Every rendered message, in order, as one execution's transcript.
    private static (List<ReportBlock> Blocks, Usage Usage, int Steps) ExtractBlocks(IReadOnlyList<ChatMessage> rows)
    {
        // Tool results are collected up front so a tool_use can be paired with its result without
        // tracking forward state.
        var results = CollectToolResults(rows);
        var blocks = new List<ReportBlock>();
        var usage = new Usage();
        var steps = 0;
        foreach (var row in rows)
        {
            // Narrative rows are checked first, so a row matching both a narrative role and a
            // later role renders only as narrative.
            if (NarrativeBlock(row) is { } narrative)
            {
                blocks.Add(narrative);
                continue;
            }

            if (IsRole(row, "truncation"))
            {
                // Truncation usage counts toward the execution's tokens even though no agent turn
                // produced it.
                usage = usage.Add(AppendTruncation(row, blocks));
            }
            else if (IsRole(row, "guidance"))
            {
                // Guidance rows render here but their usage is counted only through
                // BuildExecutionGuidance.
                AppendGuidance(row, blocks);
            }
            else if (IsRole(row, "AgentSpeaker"))
            {
                usage = usage.Add(AppendAssistantTurn(row, results, blocks, ref steps));
            }
        }

        return (blocks, usage, steps);
    }

    /// Case-insensitive: a log mixes "User" with lowercased role values.
    private static bool IsRole(ChatMessage row, string role) => row.Role.Equals(role, StringComparison.OrdinalIgnoreCase);

    /// The standalone narrative rows; null for anything that isn't one.
    private static ReportBlock? NarrativeBlock(ChatMessage row)
    {
        if (IsRole(row, "system_prompt"))
        {
            return ReportBlock.System(AsString(row.Content));
        }

        if (IsRole(row, "User"))
        {
            // A user message wrapped as act: "..." shows only the quoted text; the prefix is
            // stripped only when the closing quote is last.
            return ReportBlock.Narration("User", StripActPrefix(AsString(row.Content)), strong: true);
        }

        if (IsRole(row, "error"))
        {
            return ReportBlock.Error("Error", AsString(row.Content));
        }

        if (SurfaceRows.IsSurface(row))
        {
            // Only the surface row's finding is shown.
            return SurfaceRows.Finding(row) is { } finding ? ReportBlock.Notice(finding) : null;
        }

        if (IsRole(row, "notice"))
        {
            return ReportBlock.Notice(AsString(row.Content));
        }

        // Engine stage breadcrumbs and their ends render as notices.
        if (IsRole(row, "stage") || IsRole(row, "stage_end"))
        {
            return ReportBlock.Notice(AsString(row.Content));
        }

        return null;
    }

    private static Usage AppendTruncation(ChatMessage row, List<ReportBlock> blocks)
    {
        var content = row.Content;
        if (content.ValueKind is not JsonValueKind.Object)
        {
            return default;
        }

        var u = ReadUsage(content);
        blocks.Add(ReportBlock.Truncation(JoinText(content), u.Total > 0 ? UsageLabel(u) : null));
        return u;
    }

    private static void AppendGuidance(ChatMessage row, List<ReportBlock> blocks)
    {
        var content = row.Content;
        if (content.ValueKind is not JsonValueKind.Object)
        {
            return;
        }

        var step = content.TryGetProperty("step", out var s) && s.ValueKind is JsonValueKind.Number ? s.GetInt32() : 0;
        var onTrack = content.TryGetProperty("onTrack", out var t) && t.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? t.GetBoolean()
            : (bool?)null;
        var gu = ReadUsage(content);
        blocks.Add(ReportBlock.Guidance(
            step,
            onTrack,
            GuidanceString(content, "message"),
            GuidanceString(content, "rationale"),
            GuidanceString(content, "error"),
            gu.Total > 0 ? UsageLabel(gu) : null));
    }

    /// Emits the assistant turn's render rows: thinking, text, tool calls. Usage is read once and
    /// attached to the first rendered block of the turn; the other blocks keep tok null.
    private static Usage AppendAssistantTurn(
        ChatMessage row,
        Dictionary<string, ToolResultInfo> results,
        List<ReportBlock> blocks,
        ref int steps)
    {
        var content = row.Content;
        if (content.ValueKind is not JsonValueKind.Object)
        {
            return default;
        }

        // An AgentSpeaker row whose inner role is not assistant, such as a tool-result carrier,
        // renders nothing and adds no usage.
        if (!content.TryGetProperty("role", out var role) || role.GetString() != "assistant")
        {
            return default;
        }

        var u = ReadUsage(content);
        var turnTok = u.Total > 0 ? UsageLabel(u) : null;
        var firstOfTurn = true;
        // The first block that renders takes the turn's token label; empty text or thinking blocks
        // do not call it and so do not consume it.
        string? Tok()
        {
            if (!firstOfTurn)
            {
                return null;
            }

            firstOfTurn = false;
            return turnTok;
        }

        if (content.TryGetProperty(ContentProperty, out var blocksArr) && blocksArr.ValueKind is JsonValueKind.Array)
        {
            foreach (var block in blocksArr.EnumerateArray())
            {
                AppendContentBlock(block, results, blocks, ref steps, Tok);
            }
        }

        return u;
    }

    private static void AppendContentBlock(
        JsonElement block,
        Dictionary<string, ToolResultInfo> results,
        List<ReportBlock> blocks,
        ref int steps,
        Func<string?> tok)
    {
        var type = block.TryGetProperty("type", out var t) ? t.GetString() : null;
        switch (type)
        {
            case "thinking":
                AppendNarration(blocks, StringProperty(block, "thinking"), think: true, tok);
                break;
            case "text":
                AppendNarration(blocks, StringProperty(block, "text"), false, tok);
                break;
            case "tool_use":
                // Every tool_use counts as a guidance step, whether or not a result was found for
                // it.
                steps++;
                // Tok is called here unconditionally, since a tool block always renders.
                blocks.Add(ToolBlock(block, results, tok()));
                break;
        }
    }

    private static void AppendNarration(List<ReportBlock> blocks, string text, bool think, Func<string?> tok)
    {
        if (text.Length > 0)
        {
            blocks.Add(ReportBlock.Narration("Agent", text, think: think, tok: tok()));
        }
    }

    private static string StringProperty(JsonElement block, string name) =>
        block.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

    /// Pairs each <c>tool_result</c> with the <c>tool_use</c> id it answers, flattening its text and
    /// recording the first screenshot.
    private static Dictionary<string, ToolResultInfo> CollectToolResults(IReadOnlyList<ChatMessage> rows)
    {
        var dict = new Dictionary<string, ToolResultInfo>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (!IsRole(row, "AgentSpeaker") || row.Content.ValueKind is not JsonValueKind.Object)
            {
                continue;
            }

            if (!row.Content.TryGetProperty(ContentProperty, out var arr) || arr.ValueKind is not JsonValueKind.Array)
            {
                continue;
            }

            foreach (var block in arr.EnumerateArray())
            {
                if (ToolResultId(block) is { } id)
                {
                    dict[id] = ReadToolResult(block);
                }
            }
        }

        return dict;
    }

    private static string? ToolResultId(JsonElement block) =>
        BlockType(block) is "tool_result" &&
        block.TryGetProperty("tool_use_id", out var i) &&
        i.GetString() is { Length: > 0 } id
            ? id
            : null;

    private static ToolResultInfo ReadToolResult(JsonElement block)
    {
        var isError = block.TryGetProperty("is_error", out var e) && e.ValueKind is JsonValueKind.True;
        if (!block.TryGetProperty(ContentProperty, out var arr) || arr.ValueKind is not JsonValueKind.Array)
        {
            return new ToolResultInfo(null, null, isError);
        }

        var texts = new List<string>();
        string? image = null;
        foreach (var sub in arr.EnumerateArray())
        {
            if (SubText(sub) is { } text)
            {
                texts.Add(text);
            }
            else
            {
                // Only the first image per result is kept; later images are ignored and text parts
                // never set it.
                image ??= SubImage(sub);
            }
        }

        return new ToolResultInfo(texts.Count > 0 ? string.Join("\n", texts) : null, image, isError);
    }

    private static string? BlockType(JsonElement block) =>
        block.TryGetProperty("type", out var t) ? t.GetString() : null;

    private static string? SubText(JsonElement sub) =>
        BlockType(sub) is "text" && sub.TryGetProperty("text", out var te) ? te.GetString() ?? "" : null;

    private static string? SubImage(JsonElement sub) =>
        BlockType(sub) is "image" ? ImageDataUri(sub) : null;

    private static ReportBlock ToolBlock(JsonElement toolUse, Dictionary<string, ToolResultInfo> results, string? tok)
    {
        var name = toolUse.TryGetProperty("name", out var n) ? n.GetString() ?? "tool" : "tool";
        // The input is re-parsed into a mutable node tree so it outlives the JsonElement and can
        // be read by key.
        var input = toolUse.TryGetProperty("input", out var inp) ? JsonNode.Parse(inp.GetRawText()) : null;
        var (verb, arg) = VerbAndArg(name, input as JsonObject);
        var result = ResultFor(toolUse, results);
        return new ReportBlock(
            Kind: "tool",
            Verb: verb,
            Arg: arg,
            Target: TargetOf(input as JsonObject),
            Tok: tok,
            Params: input,
            Result: result.Text,
            ResultBad: result.IsError ? true : null,
            Shot: result.Image,
            ShotCap: result.Image is not null ? "screenshot" : null);
    }

    private static ToolResultInfo ResultFor(JsonElement toolUse, Dictionary<string, ToolResultInfo> results)
    {
        var id = toolUse.TryGetProperty("id", out var i) ? i.GetString() : null;
        // A tool_use without an id or without a matching result renders with no output, no image
        // and no error flag.
        return id is not null && results.TryGetValue(id, out var info) ? info : NoResult;
    }

    private static readonly ToolResultInfo NoResult = new(null, null, false);

    /// "verb (arg)" from the input's "action", with the tool name as the argument.
    /// Without an action the tool name alone is the verb.
    private static (string? Verb, string? Arg) VerbAndArg(string name, JsonObject? input)
    {
        if (input is not null && input.TryGetPropertyValue("action", out var actionNode) &&
            actionNode?.GetValue<string>() is { } action)
        {
            // Example: action "left_click" on tool "computer" gives ("Left click", "Computer").
            return (Prettify(action), Prettify(name));
        }

        return (Prettify(name), null);
    }

    /// The input's "locator", else its "target", as a raw string; null when neither is a string.
    private static string? TargetOf(JsonObject? input)
    {
        if (input is null)
        {
            return null;
        }

        foreach (var key in new[] { "locator", "target" })
        {
            if (input.TryGetPropertyValue(key, out var node) && node is JsonValue { } value &&
                value.TryGetValue<string>(out var text))
            {
                return text;
            }
        }

        return null;
    }

    private static Usage ReadUsage(JsonElement message)
    {
        if (!message.TryGetProperty("usage", out var u) || u.ValueKind is not JsonValueKind.Object)
        {
            return default;
        }

        // Missing or non-numeric counts read as zero, so partial usage objects still sum.
        long Get(string k) => u.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.Number
            ? v.GetInt64()
            : 0;

        return new Usage(
            Input: Get("input_tokens"),
            Output: Get("output_tokens"),
            CacheWrite: Get("cache_creation_input_tokens"),
            CacheRead: Get("cache_read_input_tokens"));
    }

    /// The stats row for a test file: the row's name stem, its slug, or its id may equal the file
    /// stem. No match returns null; matching the wrong row would be worse.
    private static RunTestRow? MatchStatsRow(RunStats? stats, string? file)
    {
        if (stats is null || string.IsNullOrEmpty(file))
        {
            return null;
        }

        var stem = Stem(file);
        // The first matching row wins, so rows listed earlier take precedence on ambiguous stems.
        return stats.Rows.FirstOrDefault(x =>
            string.Equals(Stem(x.Name), stem, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Slug(x.Name), Slug(stem ?? ""), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Id, stem, StringComparison.OrdinalIgnoreCase));
    }

    /// File-phase status normalised to a canonical verdict; running/unknown stay null and defer.
    private static string? NormalizePhaseStatus(string? status) =>
        TestOutcomes.FromPhaseEnd(status) is { } outcome ? TestOutcomes.ReportWire(outcome) : null;

    private static string? StatusFromRow(RunTestRow? row) =>
        row?.Status is null
            ? null
            : TestOutcomes.FromReportVerdict(row.Status) is { } outcome
                ? TestOutcomes.ReportWire(outcome)
                : TestOutcomes.ReportWire(TestOutcome.Error);

    /// The error kind and message a test would tag with: the first rendered error row's type and
    /// content. Null for a test with no error rows.
    private static ErrorInfo? FirstError(IReadOnlyList<ReportBlock> blocks)
    {
        var b = blocks.FirstOrDefault(b => b.Kind is "error");
        return b is null ? null : new ErrorInfo(b.Type ?? "Error", b.Message);
    }

    /// The tag surfaces a failure or error: the error's type when one was recorded, "failed" for a
    /// genuine verdict miss. Passed and warning tests carry no tag.
    private static string? TagFor(string status, ErrorInfo? firstError)
    {
        // Passed and warning never carry a tag even when an error row was recorded.
        if (status == TestOutcomes.ReportWire(TestOutcome.Passed) || status == TestOutcomes.ReportWire(TestOutcome.Warning))
        {
            return null;
        }

        if (firstError is not null)
        {
            return firstError.Type;
        }

        // Statuses other than failed with no error row, such as skipped or blocked, carry no tag.
        return status == TestOutcomes.ReportWire(TestOutcome.Failed) ? "failed" : null;
    }

    private static string NoteFor(string status, string? errorMessage, string? reason)
    {
        if (status == TestOutcomes.ReportWire(TestOutcome.Passed))
        {
            return "Agent completed the goal and verified the end state.";
        }

        if (status == TestOutcomes.ReportWire(TestOutcome.Warning))
        {
            return "Agent completed the goal with a warning.";
        }

        if (status == TestOutcomes.ReportWire(TestOutcome.Skipped))
        {
            return reason is null ? NotAvailableNote : $"{NotAvailableNote} {reason}";
        }

        if (status == TestOutcomes.ReportWire(TestOutcome.Blocked))
        {
            return "Not executed: the run never finished this test.";
        }

        if (status == TestOutcomes.ReportWire(TestOutcome.Unclear))
        {
            return "The agent could not tell whether the system behaved as expected.";
        }

        // Only failed and error statuses reach here; the first line of the first error row
        // replaces the generic note.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            return FirstLine(errorMessage!);
        }

        return status == TestOutcomes.ReportWire(TestOutcome.Error)
            ? "Run aborted before a verdict — a tool failed to respond."
            : "The test failed.";
    }

    private static string FormatAgentTime(long seconds)
    {
        var h = seconds / 3600;
        var m = seconds % 3600 / 60;
        var s = seconds % 60;
        // Hours pad minutes and seconds to two digits; below an hour nothing is padded. Example:
        // 3725 gives "1h 02m 05s", 125 gives "2m 5s", 0 gives "0s".
        return h > 0 ? $"{h}h {m:00}m {s:00}s" : m > 0 ? $"{m}m {s}s" : $"{s}s";
    }

    private static string UsageLabel(Usage u)
    {
        var parts = new List<string>(4);
        if (u.Input > 0)
        {
            parts.Add($"{u.Input:N0} in");
        }

        if (u.CacheRead > 0)
        {
            parts.Add($"{u.CacheRead:N0} cache-r");
        }

        if (u.CacheWrite > 0)
        {
            parts.Add($"{u.CacheWrite:N0} cache-w");
        }

        if (u.Output > 0)
        {
            parts.Add($"{u.Output:N0} out");
        }

        // A usage whose parts are all zero, or only negative, reads "0 tok"; callers only label
        // when Total is positive.
        return parts.Count == 0 ? "0 tok" : string.Join(" · ", parts);
    }

    /// The chat content property is either a string or another JSON value, rendered raw.
    private static string AsString(JsonElement content) =>
        content.ValueKind is JsonValueKind.String ? content.GetString() ?? "" : content.GetRawText();

    /// Guidance calls this execution is charged for: the <c>guidance</c> rows inside its segment.
    /// Null when none ran. The cost is these tokens priced by the guidance model's own rate, not
    /// the provider rate the agent tokens are priced by.
    private static RunReportGuidance? BuildExecutionGuidance(
        IReadOnlyList<ChatMessage> rows,
        RunGuidanceProvenance? provenance)
    {
        Usage usage = default;
        var calls = 0;
        foreach (var row in rows)
        {
            if (!row.Role.Equals("guidance", StringComparison.OrdinalIgnoreCase) ||
                row.Content.ValueKind is not JsonValueKind.Object)
            {
                continue;
            }

            calls++;
            usage = usage.Add(ReadUsage(row.Content));
        }

        if (calls == 0)
        {
            return null;
        }

        var cost = provenance?.Rate is { } rate
            ? rate.Cost(usage.Input, usage.Output, usage.CacheWrite, usage.CacheRead)
            : (decimal?)null;
        return new RunReportGuidance(provenance?.ModelId ?? "—", calls, usage.Total, cost);
    }

    private static string? GuidanceString(JsonElement row, string name) =>
        row.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.String ? v.GetString() : null;

    private static string JoinText(JsonElement message)
    {
        if (!message.TryGetProperty(ContentProperty, out var arr) || arr.ValueKind is not JsonValueKind.Array)
        {
            return "";
        }

        var texts = new List<string>();
        foreach (var b in arr.EnumerateArray())
        {
            if (b.TryGetProperty("type", out var t) && t.GetString() == "text" &&
                b.TryGetProperty("text", out var te) && te.GetString() is { Length: > 0 } s)
            {
                texts.Add(s);
            }
        }

        return string.Join("\n", texts);
    }

    private static string StripActPrefix(string s) =>
        s.StartsWith(ActPrefix, StringComparison.Ordinal) && s.EndsWith('"')
            ? s[ActPrefix.Length..^1]
            : s;

    /// Only embedded payloads are known data URIs; a raw base64 payload is assumed to be a PNG.
    private static string? ImageDataUri(JsonElement imageBlock)
    {
        if (!imageBlock.TryGetProperty("source", out var src) || src.ValueKind is not JsonValueKind.Object ||
            !src.TryGetProperty("data", out var d) || d.ValueKind is not JsonValueKind.String)
        {
            return null;
        }

        var data = d.GetString();
        // A placeholder starting with "[Base64" stands for data not kept, so no image is produced.
        if (string.IsNullOrEmpty(data) || data.StartsWith("[Base64", StringComparison.Ordinal))
        {
            return null;
        }

        return data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? data : $"data:image/png;base64,{data}";
    }

    /// Case-insensitive suffix strip: definition file names are entered by hand and may use any
    /// case.
    private static string? Stem(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        var name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/'));
        if (name.EndsWith(PlanSuffix, StringComparison.OrdinalIgnoreCase))
        {
            // Example: "Login-Flow.PLAN.md" loses ".md" then ".PLAN", giving "Login-Flow".
            name = name[..^PlanSuffix.Length];
        }

        return name;
    }

    /// The directory the definition lives under; "Run" when the path carries none.
    private static string SuiteOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "Run";
        }

        var dir = Path.GetDirectoryName(path.Replace('\\', '/'));
        // Only the last directory is used. Example: "tests/checkout/pay.plan.md" gives "Checkout".
        return Prettify(string.IsNullOrEmpty(dir) ? null : Path.GetFileName(dir)) ?? "Run";
    }

    /// "login-flow" / "login_flow" → "Login flow".
    private static string? Prettify(string? stem)
    {
        if (string.IsNullOrWhiteSpace(stem))
        {
            return null;
        }

        var parts = stem.Replace('-', ' ').Replace('_', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        // Only the first letter is upper-cased; the rest keep their case. Example: "login_flow"
        // gives "Login flow".
        parts[0] = char.ToUpperInvariant(parts[0][0]) + parts[0][1..];
        return string.Join(' ', parts);
    }

    private static string Slug(string s) =>
        new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

    private static string FirstLine(string s)
    {
        var nl = s.IndexOf('\n', StringComparison.Ordinal);
        return nl < 0 ? s : s[..nl];
    }

    private readonly record struct Usage(long Input, long Output, long CacheWrite, long CacheRead)
    {
        /// <summary>
        /// Total counts cache reads and writes as tokens too, so it can exceed input plus output.
        /// </summary>
        public long Total => Input + Output + CacheWrite + CacheRead;

        public Usage Add(Usage o) =>
            new(Input + o.Input, Output + o.Output, CacheWrite + o.CacheWrite, CacheRead + o.CacheRead);
    }

    private sealed record ErrorInfo(string Type, string? Message);

    private sealed record ToolResultInfo(string? Text, string? Image, bool IsError);
}
