using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Models;
using System.Text.RegularExpressions;

namespace BridaVan.Operations.Run.Services;

/// <summary>
/// Generic conversation → acts projection. The speaker of each model turn follows from the
/// turn's <see cref="Role"/>:
///
/// <list type="bullet">
///   <item><see cref="Role.AgentSpeaker"/> → the current act's Executor block, or a Recovery block when
///   a retry just followed a failed tool call (UI heuristic only);</item>
///   <item><see cref="Role.User"/> → a new act (the opening instruction).</item>
/// </list>
/// </summary>
public static class ConversationGrouping
{
    /// <summary>Minimum chips a flow group needs to collapse (below this, chips stay flat).</summary>
    private const int FlowMinSteps = 3;

    /// <summary>
    /// Matches as a plain substring anywhere in the text, so "filtering" or "retrying" also count.
    /// The two-second timeout makes IsMatch throw a RegexMatchTimeoutException rather than hang on
    /// very long narration.
    /// </summary>
    private static readonly Regex RecoveryHint = new(
        "wrong|retry|recover|filter|trying",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromSeconds(2));

    /// <summary>Build acts from a conversation.</summary>
    public static List<GroupedAct> Group(IReadOnlyList<ConversationMessage> messages)
    {
        var acts = new List<MutableAct>();
        MutableAct? current = null;
        SpeakerTurn? currentBlock = null;
        var ctx = new GroupingContext();

        // Pair each tool-use with its result (by correlation id, falling back to nearby name) so
        // a chip's result and error detail can come from the result turn. Keyed by the
        // tool-use's own list index.
        var resultByUseIndex = PairToolResults(messages);

        // The index i is passed through to AppendItem because pairings are keyed by each
        // tool-use's position in the full list, including hidden test-framework turns.
        for (var i = 0; i < messages.Count; i++)
        {
            var m = messages[i];

            // Test-framework turns are not shown.
            if (m.Role == Role.TestFramework)
            {
                continue;
            }

            // The fallback id counts every act already added, including the -1 and 0 acts. For
            // example, with two acts already in the list, an instruction without an ActId becomes
            // act 3.
            if (m.Role == Role.User && m.Content is ActContent a)
            {
                // A new instruction opens the next act…
                current = new MutableAct(
                    m.ActId ?? acts.Count + 1,
                    a.Description,
                    a.Source,
                    a.Expected,
                    a.SystemPrompt,
                    m.Predicted);
                // Without this reset, the new act's first agent turn could be appended to a block
                // belonging to the previous act.
                currentBlock = null; // …and its first agent turn opens a new block.
                acts.Add(current);
                continue;
            }

            // Runs before the null-act check and before tool results are skipped, so the marker
            // itself lands in the new act. The new act has id -1, which fails the "Id > 0" test,
            // so later stage markers do not split it again until a new user instruction arrives.
            if (EndsTheTests(current, m))
            {
                // A stage marker ends a running test: whatever follows it goes into a
                // separate act with fresh blocks.
                current = new MutableAct(-1, "", null, null, null, false);
                currentBlock = null; // re-pick the block for the next turn.
                acts.Add(current);
            }

            // Id 0 is not "> 0", so stage markers never split this leading act.
            if (current == null)
            {
                // Tolerate a transcript that doesn't open with a user prompt.
                current = new MutableAct(0, "", null, null, null, false);
                acts.Add(current);
            }

            // Skipped only after an act is guaranteed to exist, so a result never opens a block of
            // its own. Its content reaches the UI only through the chip that PairToolResults
            // matched it to.
            if (m.Role == Role.AgentOS && m.Content is ToolResultContent)
            {
                continue; // folded into the chip from its tool-use
            }

            currentBlock = BlockFor(current, currentBlock, m, ctx);
            // Cleared after every shown turn, so only the turn directly after a failed chip can
            // become Recovery. A later chip sets it again through Chip.
            ctx.JustRecoveredFrom = false;
            AppendItem(m, i, current, currentBlock, ctx, resultByUseIndex);
        }

        return acts.Select(a => a.ToFinal()).ToList();
    }

    /// <summary>A stage notice inside a numbered act ends the tests; what follows it is
    /// grouped separately.</summary>
    private static bool EndsTheTests(MutableAct? current, ConversationMessage m)
        => current is { Id: > 0 } && m.Content is NoticeContent(_, true);

    private static SpeakerTurn BlockFor(
        MutableAct current,
        SpeakerTurn? currentBlock,
        ConversationMessage m,
        GroupingContext ctx)
    {
        // Has to be computed before JustRecoveredFrom is cleared in Group, or a Recovery block
        // could never be chosen.
        var speaker = SpeakerFor(m, ctx);
        if (currentBlock?.Speaker == speaker)
        {
            return currentBlock;
        }
        // The flag is false when a new act's first block has the same speaker as the last block of
        // the previous act. This is because currentBlock was reset to null, but LastSpeaker
        // carries across acts.
        var block = new SpeakerTurn(speaker, speaker != ctx.LastSpeaker, new List<IBlockItem>());
        current.Blocks.Add(block);
        ctx.LastSpeaker = speaker;
        return block;
    }

    private static void AppendItem(
        ConversationMessage m,
        int index,
        MutableAct current,
        SpeakerTurn block,
        GroupingContext ctx,
        IReadOnlyDictionary<int, ConversationMessage> resultByUseIndex)
    {
        switch (m.Content)
        {
            case NoticeContent n:
                block.Items.Add(new SystemNoticeItem(n.Text, n.Stage ? SystemNoticeKind.Stage : SystemNoticeKind.Info));
                break;
            case ToolListContent t:
                block.Items.Add(new ToolListItem(t.Target, t.Tools));
                break;
            case GuidanceContent d:
                block.Items.Add(new GuidanceNoticeItem(d.Step, d.OnTrack, d.Message, d.Rationale, d.Error));
                break;
            case TextContent t when m.Role == Role.System:
                block.Items.Add(new SystemNoticeItem(t.Text, SystemNoticeKind.Error));
                // System text counts as an error, and ToFinal feeds that count into the act's
                // failed flag.
                current.Stats = current.Stats with { Errors = current.Stats.Errors + 1 };
                break;
            case TextContent t:
                block.Items.Add(new NarrationItem(t.Text, m.Predicted));
                break;
            case ToolUseContent tu:
                resultByUseIndex.TryGetValue(index, out var resultMsg);
                block.Items.Add(Chip(m, tu, resultMsg, current, ctx));
                break;
        }
    }

    /// <summary>
    /// A tool call, decorated with display metadata and how it resolved.
    /// <see cref="ChipItem.Ok"/> stays three-valued: <c>null</c> pending, <c>true</c> known-good,
    /// <c>false</c> known-bad; only the last renders red. A failed call keeps its message in
    /// <c>Error</c>.
    /// </summary>
    private static ChipItem Chip(ConversationMessage m, ToolUseContent tu, ConversationMessage? resultMsg, MutableAct current, GroupingContext ctx)
    {
        var output = (resultMsg?.Content as ToolResultContent)?.Output;
        var failed = output?.Ok == false;

        var metadata = ToolMetadata.Resolve(tu.Name, tu.Input);
        var result = ChipResult(tu.Name, output);
        var outputText = ChipOutputText(tu.Name, output, failed);

        // Every chip counts as a call, ok or not.
        current.Stats = current.Stats with { Calls = current.Stats.Calls + 1 };
        // Only the most recent chip decides this. A success after a failure clears the flag again.
        ctx.JustRecoveredFrom = failed;
        return new(
            ChipOk(failed, resultMsg),
            metadata.Icon,
            metadata.Target,
            metadata.Verb,
            ToolMetadata.Target(tu.Name, tu.Input), // the model's target phrase, verbatim
            result,
            outputText,
            tu.Name,  // raw tool name, for the expanded header's ChipIcon fallback
            "mac-runner-01",
            failed ? output?.Error : null,
            m.Predicted,
            output?.Images,
            ToolMetadata.Args(tu.Name, tu.Input));
    }

    /// <summary>
    /// <c>null</c> = pending (result not yet in the transcript), <c>true</c> = known good,
    /// <c>false</c> = known bad.
    /// </summary>
    private static bool? ChipOk(bool failed, ConversationMessage? resultMsg)
    {
        // For example, a result with Ok false gives false, a result with Ok true or no Output
        // gives true, and no result turn gives null.
        return failed ? false : resultMsg is not null ? true : null;
    }

    private static string ChipResult(string toolName, ToolOutput? output)
    {
        return output is null ? "" : ToolMetadata.ResultSummary(toolName, output);
    }

    private static string ChipOutputText(string toolName, ToolOutput? output, bool failed)
    {
        return output is null || failed ? "" : ToolMetadata.OutputBody(toolName, output);
    }

    /// <summary>
    /// Coalesce contiguous runs of chips whose <see cref="ChipItem.Ok"/> is not <c>false</c>
    /// into a single <see cref="FlowItem"/> chain, but only when the run has at least three
    /// chips — below that, the chips stay flat. Failed (<see cref="ChipItem.Ok"/> <c>false</c>)
    /// chips never group.
    /// </summary>
    public static List<GroupedAct> CoalesceFlows(List<GroupedAct> acts)
    {
        foreach (var block in acts.SelectMany(a => a.Blocks))
        {
            var items = block.Items;
            // The result is fully built before Clear, which is needed because it is read from the
            // same list that is about to be emptied.
            var coalesced = CoalesceBlock(items);
            items.Clear();
            items.AddRange(coalesced);
        }

        return acts;
    }

    /// Walk a block's items, folding consecutive non-failed chips into a flow group.
    private static List<IBlockItem> CoalesceBlock(IReadOnlyList<IBlockItem> items)
    {
        var output = new List<IBlockItem>();
        var buffer = new List<ChipItem>();

        void Flush()
        {
            if (buffer.Count == 0)
            {
                return;
            }

            // For example, a run of two chips stays as two flat items, while a run of three
            // becomes one FlowItem.
            if (buffer.Count >= FlowMinSteps)
            {
                // Copies the buffer because it is cleared and reused for the next run.
                output.Add(new FlowItem(buffer.ToList()));
            }
            else
            {
                output.AddRange(buffer);
            }

            buffer.Clear();
        }

        foreach (var item in items)
        {
            // Pending chips (Ok null) group alongside successful ones. Only an explicit false
            // breaks the run.
            if (item is ChipItem chip && chip.Ok != false)
            {
                buffer.Add(chip);
            }
            else
            {
                Flush();
                output.Add(item);
            }
        }

        // Flushes a run that reaches the end of the block.
        Flush();
        return output;
    }

    /// <summary>
    /// Map each tool-use (keyed by its index in <paramref name="messages"/>) to its
    /// tool-result turn. Pairs by correlation id when both sides carry one; a result
    /// without a matching id falls back to the nearest preceding un-paired use of the same tool name.
    /// </summary>
    private static Dictionary<int, ConversationMessage> PairToolResults(IReadOnlyList<ConversationMessage> messages)
    {
        // Correlation id → the tool-use's list index (only tool-use turns carry one).
        var indexById = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < messages.Count; i++)
        {
            // If two uses share a correlation id, the later index overwrites the earlier one, and
            // only the later use can be paired by id.
            if (messages[i] is { Role: Role.AgentSpeaker, Content: ToolUseContent { ToolUseId: { } id } })
            {
                indexById[id] = i;
            }
        }

        var pairings = new Dictionary<int, ConversationMessage>();
        var paired = new HashSet<int>();
        for (var i = 0; i < messages.Count; i++)
        {
            if (messages[i] is not { Role: Role.AgentOS, Content: ToolResultContent result })
            {
                continue;
            }

            // An id match does not check "paired", so a second result with the same id replaces
            // the first one's pairing.
            if (result.ToolUseId is { } id && indexById.TryGetValue(id, out var useIndex))
            {
                pairings[useIndex] = messages[i];
                paired.Add(useIndex);
                continue;
            }

            // No usable id on the result — fall back to the nearest preceding un-paired use of
            // the same tool (first match wins).
            PairByName(messages, i, result, pairings, paired);
        }

        return pairings;
    }

    private static void PairByName(
        IReadOnlyList<ConversationMessage> messages,
        int resultIndex,
        ToolResultContent result,
        Dictionary<int, ConversationMessage> pairings,
        HashSet<int> paired)
    {
        // Walks backwards, so the nearest earlier use wins. Uses already paired by id or by name
        // are skipped, so each use takes at most one name-matched result.
        for (var j = resultIndex - 1; j >= 0; j--)
        {
            if (paired.Contains(j))
            {
                continue;
            }

            if (messages[j] is { Role: Role.AgentSpeaker, Content: ToolUseContent use } && use.Name == result.Name)
            {
                pairings[j] = messages[resultIndex];
                paired.Add(j);
                return;
            }
        }
    }

    /// <summary>The speaker a turn belongs to.</summary>
    private static Speaker SpeakerFor(ConversationMessage m, GroupingContext ctx)
        => m.Content is GuidanceContent
               ? Speaker.Guide
               : m.Role == Role.AgentOS
                   ? ctx.LastSpeaker // tool results stay with the block that issued them
                   : m.Role == Role.AgentSpeaker
                       ? ctx.JustRecoveredFrom && m.Content is TextContent t && RecoveryHint.IsMatch(t.Text)
                           ? Speaker.Recovery
                           : Speaker.Executor
                       : m.Role == Role.User
                           ? Speaker.Operator // the opening instruction
                           : m.Role == Role.System
                               ? Speaker.System
                               : Speaker.Executor; // unknown roles — keep them with the agent

    /// <summary>Carrier while grouping: act scalars are fixed at construction, but
    /// <see cref="Stats"/> and <see cref="Blocks"/> are filled during the walk.
    /// <see cref="ToFinal"/> settles the derived failed flag.</summary>
    private sealed record MutableAct(int Id, string Intent, ActSource? Source, string? Expected, string? SystemPrompt, bool Predicted)
    {
        public ActStats Stats { get; set; } = new();

        public List<SpeakerTurn> Blocks { get; } = [];

        /// <summary>
        /// Stats and Blocks are handed over as they are, and only the failed flag is derived here.
        /// </summary>
        public GroupedAct ToFinal()
            => new(
                Id,
                Intent,
                Source,
                Expected,
                SystemPrompt,
                Predicted,
                TestOutcomes.IsFailedAct(TestOutcomeDisplay.FromConvoWire(Source?.Status), Stats.Errors),
                Stats,
                Blocks);
    }

    /// <summary>
    /// Mutable state threaded through the grouping walk.
    /// </summary>
    private sealed class GroupingContext
    {
        /// <summary>
        /// Starts at the enum's default value, so the very first block's flag depends on how it
        /// compares with that default.
        /// </summary>
        public Speaker LastSpeaker { get; set; }

        /// <summary>
        /// Set when the last tool call failed; the next agent narration may then open a
        /// Recovery block.
        /// </summary>
        public bool JustRecoveredFrom { get; set; }
    }
}
