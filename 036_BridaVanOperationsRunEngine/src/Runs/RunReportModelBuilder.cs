using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Assembles a <see cref="RunReportModel"/> from a finished run: splits the message log per execution,
/// extracts the hydrated report blocks, attributes per-execution cost, and converts verdicts onto the
/// report's vocabulary. Pure — the caller reads the raw inputs; this touches no disk and no model.
/// </summary>
public static class RunReportModelBuilder
{
    private const string ContentProperty = "content";
    private const string ActPrefix = "act: \"";
    private const string PlanSuffix = ".plan";

    /// <summary>
    /// Shared empty result for a tool call whose id has no matching tool_result; its text and image
    /// are null and IsError is false.
    /// </summary>
    private static readonly ToolResultInfo NoResult = new(null, null, false);

    public static RunReportModel Build(RunReportInputs input)
    {
        var rate = input.Provenance?.Rate;
        var segments = TestExecutionSegmenter.Segment(input.Messages);
        // An empty segment list is what marks a legacy trace. The flag then changes the status
        // fallback in ResolveStatus, so it is computed before the list is replaced below.
        var legacy = segments.Count == 0;

        // A suite trace written before per-row test messages arrives as one flat log — keep the report
        // working by treating it as a single execution rather than an empty run.
        if (legacy)
        {
            var single = new TestExecutionSegment();
            single.Rows.AddRange(input.Messages);
            segments = [single];
        }

        var executions = new List<RunReportExecution>();
        long tokens = 0;
        decimal cost = 0;
        // The run is priced only if a rate exists and every execution produced a cost. One
        // unpriced execution makes the run total null rather than understated.
        var priced = rate.HasValue;
        // Executions are laid end to end from the run start: each one starts where the previous
        // one's DurationSec ended. If a duration is missing it counts as 0, so the next start
        // repeats the same clock.
        var clock = input.StartedAt;

        var index = 0;

        foreach (var segment in segments)
        {
            var execution = BuildExecution(segment, input, legacy, index, clock);

            executions.Add(execution);
            tokens += execution.Tokens;

            if (execution.Cost is { } executionCost)
            {
                cost += executionCost;
            }
            else
            {
                priced = false;
            }

            // This is applied after the execution is built, so the execution is stamped with its
            // own start and not its end.
            clock = clock.AddSeconds(execution.DurationSec);
            index++;
        }

        // Statuses are already wire strings here, so the counts compare against the wire form of
        // each outcome. Any status outside these three still counts toward the total.
        var counts = new RunReportCounts(
            executions.Count(static x => x.Status == TestOutcomes.ReportWire(TestOutcome.Passed)),
            executions.Count(static x => x.Status == TestOutcomes.ReportWire(TestOutcome.Failed)),
            executions.Count(static x => x.Status == TestOutcomes.ReportWire(TestOutcome.Broken)),
            executions.Count);

        var provenance = BuildProvenance(input);
        // The agent time is the sum of the execution durations, not the wall-clock span of the
        // run.
        var agentTime = FormatAgentTime(executions.Sum(static x => x.DurationSec));

        var run = new RunReportRun(
            RunTitle(input),
            input.RunId,
            input.StartedAt.ToString("dd MMM yyyy · HH:mm"),
            counts,
            priced ? cost : null,
            tokens,
            agentTime,
            provenance);

        return new RunReportModel(run, executions);
    }

    /// <summary>The Run / Diagnostics provenance strip.</summary>
    private static RunReportProvenance BuildProvenance(RunReportInputs input)
    {
        var guidance = input.Guidance?.ModelId;

        // Without a run header the strip falls back to dashes rather than omitting itself.
        return input.Provenance is not { } p
            ? new RunReportProvenance("—", "—", "—", "—", "—", input.DeviceLabel, guidance)
            : new RunReportProvenance(p.SdkVersion, p.AppVersion, p.ModelId, p.Provider, p.License, input.DeviceLabel, guidance);
    }

    /// <summary>
    /// Title order is the plan stem, then the target stem, then the target's last path segment.
    /// Trailing slashes are trimmed so that a folder target still yields its name rather than an
    /// empty string.
    /// </summary>
    private static string RunTitle(RunReportInputs input) =>
        Prettify(Stem(input.Plan))
        ?? Prettify(Stem(input.Target))
        ?? Path.GetFileName(input.Target.TrimEnd('/', '\\'));

    private static RunReportExecution BuildExecution(
        TestExecutionSegment segment,
        RunReportInputs input,
        bool legacy,
        int index,
        DateTimeOffset startClock)
    {
        // The row can be null when there are no stats, the segment has no file, or nothing
        // matches. Everything downstream has to tolerate that.
        var row = MatchStatsRow(input.Stats, segment.File);
        var status = ResolveStatus(row, segment, legacy, input.Success);

        var (blocks, usage, steps) = ExtractBlocks(segment.Rows);
        var guidance = BuildExecutionGuidance(segment.Rows, input.Guidance);
        var suite = SuiteOf(segment.File);
        var error = FirstError(blocks);

        // The id is suite slug plus the zero-based index, so two executions in the same suite stay
        // distinct. For example, suite "Checkout" at index 2 gives "checkout-2".
        var id = $"{Slug(suite)}-{index}";
        var n = index + 1;
        // The start is stored as seconds since midnight of the offset's own time of day. For
        // example, 14:05:30 becomes 50730. It wraps back to 0 past midnight.
        var start = (int)startClock.TimeOfDay.TotalSeconds;
        var name = ExecutionName(row, segment, index);
        var file = segment.File;
        // Every non-passed status carries an error type. When no error block exists the type is
        // "failed", even for broken runs.
        string? errorType = status == TestOutcomes.ReportWire(TestOutcome.Passed) ? null : error?.Type ?? "failed";
        var executionTokens = usage.Total;
        var executionInputTokens = usage.Input;
        var executionOutputTokens = usage.Output;
        var executionCacheReadTokens = usage.CacheRead;
        var executionCacheWriteTokens = usage.CacheWrite;
        var executionStepCount = steps;

        // A segment with no row yet (a run that never finished) simply has no duration.
        var durationSec = SummaryCollector.ParseDuration(row?.Duration) is { } ended ? (int)ended.TotalSeconds : 0;

        var executionCost = ExecutionCost(input, usage, guidance);
        var note = NoteFor(status, error?.Message);

        return new RunReportExecution(
            id,
            n,
            start,
            suite,
            name,
            file,
            status,
            errorType,
            executionTokens,
            executionInputTokens,
            executionOutputTokens,
            executionCacheReadTokens,
            executionCacheWriteTokens,
            executionStepCount,
            durationSec,
            executionCost,
            note,
            blocks,
            guidance);
    }

    /// <summary>
    /// Status priority is the stats row's verdict, then the segment's phase-end status, then a
    /// default. Only a legacy single-segment trace defaults from the run's success flag; segmented
    /// runs with neither source are Broken.
    /// </summary>
    private static string ResolveStatus(RunTestRow row, TestExecutionSegment segment, bool legacy, bool? success)
    {
        // Only an explicit false counts as failed; a null success flag still falls back to passed.
        var fallback = success == false ? TestOutcome.Failed : TestOutcome.Passed;
        return StatusFromRow(row)
            ?? NormalizePhaseStatus(segment.Status)
            ?? TestOutcomes.ReportWire(legacy ? fallback : TestOutcome.Broken);
    }

    private static string ExecutionName(RunTestRow? row, TestExecutionSegment segment, int index) =>
        row?.Name is { Length: > 0 } name
            ? name
            : Prettify(Stem(segment.File)) ?? $"Execution {index + 1}";

    /// <summary>
    /// The cost is null whenever the run has no rate, even if guidance has its own cost. When
    /// guidance is priced, its cost is added on top of the agent turns' cost.
    /// </summary>
    private static decimal? ExecutionCost(RunReportInputs input, Usage usage, RunReportGuidance? guidance) =>
        input.Provenance?.Rate is not { } executionRate
            ? null
            : executionRate.Cost(usage.Input, usage.Output, usage.CacheWrite, usage.CacheRead)
              + (guidance?.Cost ?? 0m);

    // --------------------------------------------------------------- blocks: trace -> report vocabulary

    /// <summary>
    /// Walks an execution's rows into report blocks, pairing each agent tool call with the result the
    /// loop fed back afterwards. Rows that don't map onto the moodboard vocabulary are dropped — the
    /// hydrated trace carries rows for every phase, not just the execution.
    /// </summary>
    private static (List<ReportBlock> Blocks, Usage Usage, int Steps) ExtractBlocks(IReadOnlyList<ChatMessage> rows)
    {
        // Results are collected up front over the whole execution, because a tool_result row comes
        // after the tool_use it answers. A single forward pass would not have the result yet when
        // it reaches the call.
        var results = CollectToolResults(rows);
        var blocks = new List<ReportBlock>();
        var usage = new Usage();
        var steps = 0;

        foreach (var row in rows)
        {
            // Prose rows are matched first, so the role-based cases below are reached only when
            // NarrativeBlock returned null. Other roles are dropped silently.
            switch (NarrativeBlock(row))
            {
                case { } block:
                    blocks.Add(block);
                    break;

                // The SDK's end-of-turn compaction summary is a narrator turn wearing tool-result garb.
                case null when IsRole(row, "truncation"):
                    // Truncation usage is added to the execution's token total, in the same way as
                    // ordinary assistant turns.
                    usage = usage.Add(AppendTruncation(row, blocks));
                    break;

                case null when IsRole(row, "guidance"):
                    // Guidance usage is left out of this total on purpose. It is counted
                    // separately by BuildExecutionGuidance and priced through the guidance model.
                    AppendGuidance(row, blocks);
                    break;

                case null when IsRole(row, "AgentSpeaker"):
                    usage = usage.Add(AppendAssistantTurn(row, results, blocks, ref steps));
                    break;
            }
        }

        return (blocks, usage, steps);
    }

    private static bool IsRole(ChatMessage row, string role) => row.Role.Equals(role, StringComparison.OrdinalIgnoreCase);

    /// <summary>A block for a prose row, or null for a row the report does not show.</summary>
    private static ReportBlock? NarrativeBlock(ChatMessage row)
    {
        if (IsRole(row, "system_prompt"))
        {
            return ReportBlock.System(AsString(row.Content));
        }

        if (IsRole(row, "User"))
        {
            return ReportBlock.Narration("User", StripActPrefix(AsString(row.Content)), user: true);
        }

        if (IsRole(row, "error"))
        {
            return ReportBlock.Error("Error", AsString(row.Content));
        }

        return IsRole(row, "notice") ? ReportBlock.Notice(AsString(row.Content)) : null;
    }

    private static Usage AppendTruncation(ChatMessage row, List<ReportBlock> blocks)
    {
        if (row.Content.ValueKind != JsonValueKind.Object)
        {
            return default;
        }

        var turnUsage = ReadUsage(row.Content);
        blocks.Add(ReportBlock.Truncation(JoinText(row.Content), turnUsage.Total > 0 ? UsageLabel(turnUsage) : null));
        return turnUsage;
    }

    private static void AppendGuidance(ChatMessage row, List<ReportBlock> blocks)
    {
        if (row.Content.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // A missing or non-numeric step becomes 0, and GetInt32 throws if a numeric value falls
        // outside the int range.
        var step = row.Content.TryGetProperty("step", out var number) && number.ValueKind == JsonValueKind.Number
            ? number.GetInt32()
            : 0;
        // onTrack stays null unless the field is a real JSON boolean. That keeps "unknown"
        // distinct from false.
        bool? onTrack = row.Content.TryGetProperty("onTrack", out var flag)
                        && flag.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? flag.GetBoolean()
            : null;
        var usage = ReadUsage(row.Content);
        blocks.Add(ReportBlock.Guidance(
            step,
            onTrack,
            GuidanceString(row.Content, "message"),
            GuidanceString(row.Content, "rationale"),
            GuidanceString(row.Content, "error"),
            usage.Total > 0 ? UsageLabel(usage) : null));
    }

    /// <summary>Emits a turn's narration and tool calls in content order, tagging the first block with the turn's cost.</summary>
    private static Usage AppendAssistantTurn(
        ChatMessage row,
        Dictionary<string, ToolResultInfo> results,
        List<ReportBlock> blocks,
        ref int steps)
    {
        if (row.Content.ValueKind != JsonValueKind.Object)
        {
            return default;
        }

        // Usage is read before the role check, but it is only returned when the role is assistant.
        // An AgentSpeaker row carrying tool results returns default, so its tokens are not
        // counted.
        var turn = ReadUsage(row.Content);
        if (!row.Content.TryGetProperty("role", out var role) || role.GetString() != "assistant")
        {
            return default;
        }

        var turnTok = turn.Total > 0 ? UsageLabel(turn) : null;
        var firstOfTurn = true;
        // An assistant turn with no content array still contributes its usage; it just emits no
        // blocks.
        if (!row.Content.TryGetProperty(ContentProperty, out var content) || content.ValueKind != JsonValueKind.Array)
        {
            return turn;
        }

        foreach (var block in content.EnumerateArray())
        {
            // The callback hands out the turn's token label once, to the first block actually
            // emitted. Empty text blocks skip AppendNarration's tok() call, so they do not use up the
            // label.
            AppendContentBlock(block, results, blocks, ref steps, () =>
            {
                if (!firstOfTurn)
                {
                    return null;
                }

                firstOfTurn = false;
                return turnTok;
            });
        }

        return turn;
    }

    private static void AppendContentBlock(
        JsonElement block,
        Dictionary<string, ToolResultInfo> results,
        List<ReportBlock> blocks,
        ref int steps,
        Func<string?> tok)
    {
        switch (block.TryGetProperty("type", out var type) ? type.GetString() : null)
        {
            case "thinking":
                AppendNarration(blocks, StringProperty(block, "thinking"), think: true, tok);
                break;

            case "text":
                AppendNarration(blocks, StringProperty(block, "text"), think: false, tok);
                break;

            case "tool_use":
                // Only tool_use blocks count as steps. Thinking and text blocks do not.
                ++steps;
                blocks.Add(ToolBlock(block, results, tok()));
                break;
        }
    }

    private static void AppendNarration(List<ReportBlock> blocks, string text, bool think, Func<string?> tok)
    {
        if (text.Length != 0)
        {
            blocks.Add(ReportBlock.Narration("Agent", text, think: think, tok: tok()));
        }
    }

    private static string StringProperty(JsonElement block, string name) =>
        block.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";

    /// <summary>Indexes the tool results an execution carries, keyed by the tool_use they answer.</summary>
    private static Dictionary<string, ToolResultInfo> CollectToolResults(IReadOnlyList<ChatMessage> rows)
    {
        Dictionary<string, ToolResultInfo> index = new(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (!IsRole(row, "AgentSpeaker")
                || row.Content.ValueKind != JsonValueKind.Object
                || !row.Content.TryGetProperty(ContentProperty, out var content)
                || content.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var block in content.EnumerateArray())
            {
                if (ToolResultId(block) is { } id)
                {
                    // A repeated tool_use_id overwrites the earlier result, so the last one wins.
                    index[id] = ReadToolResult(block);
                }
            }
        }

        return index;
    }

    private static string? ToolResultId(JsonElement block)
    {
        if (BlockType(block) != "tool_result")
        {
            return null;
        }

        return block.TryGetProperty("tool_use_id", out var id) && id.GetString() is { Length: > 0 } idText
            ? idText
            : null;
    }

    private static ToolResultInfo ReadToolResult(JsonElement block)
    {
        // Only a literal true marks an error; a missing flag or any other value means success.
        var isError = block.TryGetProperty("is_error", out var flag) && flag.ValueKind == JsonValueKind.True;
        if (!block.TryGetProperty(ContentProperty, out var content) || content.ValueKind != JsonValueKind.Array)
        {
            return new ToolResultInfo(null, null, isError);
        }

        List<string> texts = [];
        string? image = null;
        foreach (var sub in content.EnumerateArray())
        {
            // SubText returns "" for a text block whose value is null, so it is still kept as an
            // empty line. Only sub-blocks that are not text are checked for an image.
            if (SubText(sub) is { } text)
            {
                texts.Add(text);
            }
            else
            {
                // Only the first image in a result is kept.
                image ??= SubImage(sub);
            }
        }

        return new ToolResultInfo(texts.Count > 0 ? string.Join("\n", texts) : null, image, isError);
    }

    private static string? BlockType(JsonElement block) =>
        block.TryGetProperty("type", out var type) ? type.GetString() : null;

    private static string? SubText(JsonElement sub) =>
        BlockType(sub) == "text" && sub.TryGetProperty("text", out var text) ? text.GetString() ?? "" : null;

    private static string? SubImage(JsonElement sub) => BlockType(sub) == "image" ? ImageDataUri(sub) : null;

    private static ReportBlock ToolBlock(
        JsonElement toolUse,
        Dictionary<string, ToolResultInfo> results,
        string? tok)
    {
        var name = toolUse.TryGetProperty("name", out var nameNode) ? nameNode.GetString() ?? "tool" : "tool";
        // The input is re-parsed into a JsonNode so the block owns a mutable copy that outlives
        // the source JsonDocument.
        var input = toolUse.TryGetProperty("input", out var inputNode) ? JsonNode.Parse(inputNode.GetRawText()) : null;
        var (verb, arg) = VerbAndArg(name, input as JsonObject);
        var result = ResultFor(toolUse, results);

        return new ReportBlock(
            Kind: "tool",
            Verb: verb,
            Arg: arg,
            Target: TargetOf(input as JsonObject),
            Tok: tok,
            Input: input,
            Result: result.Text,
            IsError: result.IsError ? true : null,
            Img: result.Image,
            ImgKind: result.Image is not null ? "screenshot" : null);
    }

    private static ToolResultInfo ResultFor(JsonElement toolUse, Dictionary<string, ToolResultInfo> results)
    {
        var id = toolUse.TryGetProperty("id", out var idNode) ? idNode.GetString() : null;
        return id is not null && results.TryGetValue(id, out var info) ? info : NoResult;
    }

    /// <summary>Splits a computer tool's action input into the report's VERB + ARG pair; other tools show their bare name.</summary>
    private static (string Verb, string? Arg) VerbAndArg(string name, JsonObject? input)
    {
        // GetValue<string> throws when "action" is present but is not a JSON string.
        if (input is not null && input.TryGetPropertyValue("action", out var action)
                              && action?.GetValue<string>() is { } verb)
        {
            // A computer-style tool shows its action as the verb and its own name as the argument.
            // For example, name "computer" with action "left_click" gives verb "Left click" and
            // arg "Computer".
            return (Prettify(verb)!, Prettify(name));
        }

        return (Prettify(name)!, null);
    }

    /// <summary>The element this action aimed at, when the input names one.</summary>
    private static string? TargetOf(JsonObject? input)
    {
        if (input is null)
        {
            return null;
        }

        // "locator" takes priority over "target", and only string values qualify.
        foreach (var key in new[] { "locator", "target" })
        {
            if (input.TryGetPropertyValue(key, out var node)
                && node is JsonValue value && value.TryGetValue<string>(out var text))
            {
                return text;
            }
        }

        return null;
    }

    private static Usage ReadUsage(JsonElement message)
    {
        if (!message.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
        {
            return default;
        }

        // Missing or non-numeric counters read as 0, so a partial usage object still sums
        // correctly.
        long Get(string key) => usage.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetInt64()
            : 0;

        return new Usage(Get("input_tokens"), Get("output_tokens"), Get("cache_creation_input_tokens"), Get("cache_read_input_tokens"));
    }

    // --------------------------------------------------------------- helpers

    /// <summary>
    /// Pairs an execution with its <c>## Results</c> row by test name, falling back to the file stem.
    /// The trace's source is the prompt, which is a suite markdown path rather than a plan, so the stats
    /// are the only place the NN-test names are written down.
    /// </summary>
    private static RunTestRow? MatchStatsRow(RunStats? stats, string file)
    {
        if (stats is null || string.IsNullOrEmpty(file))
        {
            return null;
        }

        var stem = Stem(file);
        // A row matches on any of three keys: the name's stem, a slug comparison that ignores
        // punctuation, or the row id. The first matching row wins.
        return stats.Rows.FirstOrDefault(x => string.Equals(Stem(x.Name), stem, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(Slug(x.Name), Slug(stem ?? ""), StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(x.Id, stem, StringComparison.OrdinalIgnoreCase));
    }

    private static string? NormalizePhaseStatus(string? status) =>
        TestOutcomes.FromPhaseEnd(status) is { } outcome ? TestOutcomes.ReportWire(outcome) : null;

    private static string? StatusFromRow(RunTestRow? row) =>
        row?.Status is null
            ? null
            : TestOutcomes.FromReportVerdict(row.Status) is { } outcome
                ? TestOutcomes.ReportWire(outcome)
                : TestOutcomes.ReportWire(TestOutcome.Broken);

    private static ErrorInfo? FirstError(IReadOnlyList<ReportBlock> blocks) =>
        blocks.FirstOrDefault(b => b.Kind == "error") is { } error
            ? new ErrorInfo(error.Type ?? "Error", error.Message)
            : null;

    private static string NoteFor(string status, string? errorMessage)
    {
        if (status == TestOutcomes.ReportWire(TestOutcome.Passed))
        {
            return "Agent completed the goal and verified the end state.";
        }

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            return FirstLine(errorMessage);
        }

        return status == TestOutcomes.ReportWire(TestOutcome.Broken)
            ? "Run aborted before a verdict — a tool failed to respond."
            : "The test failed.";
    }

    /// <summary>Total agent work as <c>12m 8s</c>, sliding to <c>1h 23m 47s</c> once a run gets long.</summary>
    private static string FormatAgentTime(long seconds)
    {
        var hours = seconds / 3600;
        var minutes = seconds % 3600 / 60;
        var secs = seconds % 60;

        // Once hours appear, minutes and seconds are zero-padded. For example, 5027 seconds gives
        // "1h 23m 47s", while 728 seconds gives "12m 8s" without padding.
        return hours > 0
            ? $"{hours}h {minutes:00}m {secs:00}s"
            : minutes > 0
                ? $"{minutes}m {secs}s"
                : $"{secs}s";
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

        // An all-zero usage reads "0 tok". The callers above show a label only when Total > 0, so
        // they never produce it.
        return parts.Count > 0 ? string.Join(" · ", parts) : "0 tok";
    }

    private static string AsString(JsonElement content) =>
        content.ValueKind == JsonValueKind.String ? content.GetString() ?? "" : content.GetRawText();

    private static RunReportGuidance? BuildExecutionGuidance(
        IReadOnlyList<ChatMessage> rows,
        RunGuidanceProvenance? provenance)
    {
        var usage = new Usage();
        var calls = 0;

        foreach (var row in rows)
        {
            // A guidance call counts toward calls even when it reports no usage.
            if (row.Role.Equals("guidance", StringComparison.OrdinalIgnoreCase)
                && row.Content.ValueKind == JsonValueKind.Object)
            {
                calls++;
                usage = usage.Add(ReadUsage(row.Content));
            }
        }

        if (calls == 0)
        {
            return null;
        }

        // The guidance cost is null without a guidance rate. ExecutionCost then adds 0 for it, so
        // the execution cost leaves that guidance out.
        decimal? cost = provenance?.Rate is { } rate
            ? rate.Cost(usage.Input, usage.Output, usage.CacheWrite, usage.CacheRead)
            : null;

        return new RunReportGuidance(provenance?.ModelId ?? "—", calls, usage.Total, cost);
    }

    private static string? GuidanceString(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// The text of a compaction-summary turn: the non-empty text blocks under <c>content</c>, one per line.
    /// </summary>
    private static string JoinText(JsonElement message)
    {
        if (!message.TryGetProperty(ContentProperty, out var content) || content.ValueKind != JsonValueKind.Array)
        {
            return "";
        }

        List<string> texts = [];
        foreach (var block in content.EnumerateArray())
        {
            if (block.TryGetProperty("type", out var type) && type.GetString() == "text"
                && block.TryGetProperty("text", out var text) && text.GetString() is { Length: > 0 } value)
            {
                texts.Add(value);
            }
        }

        return string.Join("\n", texts);
    }

    /// <summary>
    /// The user-side rows carry the action as <c>act: "…"</c>; strip that wrapper only on an exact match.
    /// </summary>
    private static string StripActPrefix(string s) =>
        s.StartsWith(ActPrefix, StringComparison.Ordinal) && s.EndsWith('"')
            ? s[ActPrefix.Length..^1]
            : s;

    /// <summary>
    /// The `data:` URI the report loads as an image. Legacy logs stored the bytes outside the trace
    /// (`[Base64 Data Saved]` on disk), so they have nothing to show and render no thumbnail.
    /// </summary>
    private static string? ImageDataUri(JsonElement imageBlock)
    {
        if (!imageBlock.TryGetProperty("source", out var source) || source.ValueKind != JsonValueKind.Object
            || !source.TryGetProperty("data", out var dataNode) || dataNode.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var data = dataNode.GetString();
        // A "[Base64" marker instead of real bytes means there is no image, so no thumbnail is
        // produced.
        if (string.IsNullOrEmpty(data) || data.StartsWith("[Base64", StringComparison.Ordinal))
        {
            return null;
        }

        // Bare base64 is assumed to be PNG, while an existing data: URI is passed through
        // unchanged.
        return data.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            ? data
            : "data:image/png;base64," + data;
    }

    /// <summary>The file's base name without its directory or extension: `tmp/report/NN-x.plan.yaml` -> `NN-x`.</summary>
    private static string? Stem(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Backslashes are normalised first so that Windows-style paths split correctly on any OS.
        var name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/'));
        // GetFileNameWithoutExtension removes only the last extension, so ".plan" is stripped
        // separately. For example, "NN-x.plan.yaml" gives "NN-x.plan" and then "NN-x".
        return name.EndsWith(PlanSuffix, StringComparison.OrdinalIgnoreCase)
            ? name[..^PlanSuffix.Length]
            : name;
    }

    /// <summary>The folder a test lives in, prettified — the report groups rows by suite under this label.</summary>
    private static string SuiteOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "Run";
        }

        var folder = Path.GetDirectoryName(path.Replace('\\', '/'));
        return Prettify(string.IsNullOrEmpty(folder) ? null : Path.GetFileName(folder)) ?? "Run";
    }

    /// <summary>`01-definition-of-done` -> `01 definition of done`; hyphens and underscores read as word breaks.</summary>
    private static string? Prettify(string? stem)
    {
        if (string.IsNullOrWhiteSpace(stem))
        {
            return null;
        }

        // Splitting with RemoveEmptyEntries collapses runs of separators. A stem made only of
        // hyphens or underscores yields no words and returns null.
        var words = stem.Replace('-', ' ').Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return null;
        }

        // Sentence case: only the first letter is raised.
        words[0] = char.ToUpperInvariant(words[0][0]) + words[0][1..];
        return string.Join(' ', words);
    }

    /// <summary>The text an execution id is built from — lower-cased, every other character turned into a hyphen.</summary>
    private static string Slug(string s) =>
        new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

    private static string FirstLine(string s)
    {
        var newline = s.IndexOf('\n');
        return newline < 0 ? s : s[..newline];
    }

    /// <summary>Token spend the rows record, summed per model turn.</summary>
    private readonly record struct Usage(long Input, long Output, long CacheWrite, long CacheRead)
    {
        /// <summary>
        /// Total counts all four token kinds, so cached tokens are included in the displayed
        /// totals.
        /// </summary>
        public long Total => Input + Output + CacheWrite + CacheRead;

        public Usage Add(Usage o) =>
            new(Input + o.Input, Output + o.Output, CacheWrite + o.CacheWrite, CacheRead + o.CacheRead);
    }

    /// <summary>The failure an execution ended on, taken from its error block.</summary>
    private sealed record ErrorInfo(string Type, string? Message);

    /// <summary>A tool result's flattened text, any inline image it carries, and whether it failed.</summary>
    private sealed record ToolResultInfo(string? Text, string? Image, bool IsError);
}
