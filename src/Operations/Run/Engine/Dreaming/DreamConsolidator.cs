using System.Text;
using System.Text.Json;
using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// The Consolidate stage: one text-only model call over everything the per-test
/// passes produced.
/// </summary>
/// <remarks>
/// <para>
/// The reply goes through <see cref="DreamAnalyzer.ExtractJson"/>, so a reply full
/// of tool-call markup, a truncated tail, or single quotes still yields an object.
/// Only when no object can be recovered does the consolidator keep the per-test
/// findings unchanged rather than dropping them.
/// </para>
/// <para>Nothing is persisted and nothing is applied.</para>
/// </remarks>
public sealed class DreamConsolidator
{
    /// <summary>
    /// Upper bound on the reply length; a reply cut off here still goes through ExtractJson's
    /// truncated-tail recovery.
    /// </summary>
    private const int MaxOutputTokens = 8192;

    /// <summary>The system prompt of the consolidate call.</summary>
    public const string SystemPrompt =
        """
        You are the Consolidate stage of a Dreaming pipeline for an agentic UI-testing tool. Earlier stages analysed each test separately and produced edit proposals and advisories. Several tests share the same files, so the list you get contains overlaps. Turn it into the final list a human will review.
        Rules for proposals:
        - NEVER make the same recommendation twice. Merge proposals that say the same thing, even in different words, into one.
        - At most ONE proposal per file. Merge every proposal for a file into a single edit, with each recommendation stated once.
        - NEVER recommend things that contradict each other, and never contradict what the CURRENT file content already says. When two proposals conflict, keep the one backed by more runs and drop the other. When a proposal conflicts with an existing line in the file, either drop the proposal or make it a refine that replaces exactly that line ("before" is the existing line, copied verbatim).
        - Drop a recommendation the current file already covers.
        - Only merge and drop. Never add a recommendation none of the inputs made.
        - Keep the wording short and concrete, as the inputs are.
        Rules for advisories: each distinct problem appears ONCE. Merge advisories that describe the same problem, even when they came from different tests.
        Respond with ONLY a JSON object: {"proposals":[...],"advisories":[...]}.
        Each proposal: {"from":[int],"editKind":"append"|"refine","before":string|null,"after":string,"rationale":string}. "from" lists the input proposal numbers merged into it; they must all edit the same file. An input proposal that appears in no "from" is dropped.
        Each advisory: {"from":[int],"category":"tool"|"sdk"|"infrastructure"|"other","summary":string,"detail":string}. "from" lists the input advisory numbers merged into it.
        """;

    /// <summary>Whether there is anything to merge at all.</summary>
    public static bool IsNeeded(
        IReadOnlyList<DreamProposal> proposals,
        IReadOnlyList<DreamAdvisory> advisories
    ) => proposals.Count(p => !p.IsRevert) + advisories.Count > 1;

    /// <summary>Merges the findings, falling back to them unchanged when the reply holds no JSON object.</summary>
    public async Task<DreamAnalysisResult> ConsolidateAsync(
        DreamConsolidationInput input,
        IVlmProvider provider,
        CancellationToken cancellationToken = default
    )
    {
        // Reverts pass through untouched and are not shown to the model.
        var candidates = input.Proposals.Where(p => !p.IsRevert).ToList();
        // Reverts are kept aside so that indices 1..n in the prompt refer only to candidates,
        // which is what "from" numbers are resolved against.
        var reverts = input.Proposals.Where(p => p.IsRevert).ToList();
        var request = new CreateMessageRequest
        {
            Messages = [Message.User(BuildPrompt(candidates, input))],
            System = new SystemPrompt { Prompt = SystemPrompt },
            MaxTokens = MaxOutputTokens,
        };
        var response = await provider.CreateMessageAsync(request, cancellationToken).ConfigureAwait(false);
        // Only text blocks count; any other content in the reply is ignored before JSON
        // extraction.
        var text = string.Concat(response.Content.OfType<TextBlock>().Select(b => b.Text));
        var json = DreamAnalyzer.ExtractJson(text);
        // With no object recovered, the input comes back as is, reverts included in their original
        // positions.
        if (json is not { ValueKind: JsonValueKind.Object } root)
        {
            // Advisories are returned unmerged too, so a failed reply never loses findings.
            return new DreamAnalysisResult(input.Proposals, input.Advisories);
        }

        var proposals = ReadProposals(root, candidates, input);
        // Reverts go after the merged proposals, so their relative order to candidates is not
        // preserved.
        proposals.AddRange(reverts);
        return new DreamAnalysisResult(proposals, ReadAdvisories(root, input.Advisories));
    }

    internal static string BuildPrompt(IReadOnlyList<DreamProposal> candidates, DreamConsolidationInput input)
    {
        var sb = new StringBuilder();
        AppendProposals(sb, candidates);
        AppendAdvisories(sb, input.Advisories);
        AppendFiles(sb, candidates, input);
        return sb.ToString();
    }

    private static void AppendProposals(StringBuilder sb, IReadOnlyList<DreamProposal> candidates)
    {
        sb.AppendLine("## Proposals");
        if (candidates.Count == 0)
        {
            sb.AppendLine("(none)");
        }

        for (var i = 0; i < candidates.Count; i++)
        {
            var proposal = candidates[i];
            // A proposal that already carries a confidence shows it as "2 of 3 runs"; otherwise
            // only its own run count, e.g. "3 runs".
            var support = proposal.Confidence?.ToString() ?? $"{proposal.SourceRuns.Count} runs";
            sb.Append('[').Append(i + 1).Append("] file=").Append(proposal.TargetFile)
                .Append(" test=").Append(proposal.SourceTest)
                .Append(" support=").Append(support)
                .Append(" edit=").AppendLine(proposal.Kind == EditKind.Refine ? "refine" : "append");
            // "before" is shown only for refines; an append's Before is never sent.
            if (proposal.Kind == EditKind.Refine)
            {
                var before = proposal.Before;
                if (before is { Length: > 0 })
                {
                    sb.Append("before: ").AppendLine(before);
                }
            }

            sb.Append("after: ").AppendLine(proposal.After);
            sb.Append("rationale: ").AppendLine(proposal.Rationale);
            sb.AppendLine();
        }
    }

    private static void AppendAdvisories(StringBuilder sb, IReadOnlyList<DreamAdvisory> advisories)
    {
        sb.AppendLine("## Advisories");
        if (advisories.Count == 0)
        {
            sb.AppendLine("(none)");
        }

        for (var i = 0; i < advisories.Count; i++)
        {
            var advisory = advisories[i];
            sb.Append('[').Append(i + 1).Append("] test=").Append(advisory.SourceTest)
                .Append(" category=").AppendLine(advisory.Category.ToString().ToLowerInvariant());
            sb.Append("summary: ").AppendLine(advisory.Summary);
            var detail = advisory.Detail;
            if (detail is { Length: > 0 })
            {
                sb.Append("detail: ").AppendLine(detail);
            }

            sb.AppendLine();
        }
    }

    private static void AppendFiles(
        StringBuilder sb,
        IReadOnlyList<DreamProposal> candidates,
        DreamConsolidationInput input
    )
    {
        sb.AppendLine("## Current content of the files the proposals edit");
        // Each file is listed once, in order of first appearance. Only files edited by non-revert
        // proposals are shown.
        foreach (var file in candidates.Select(p => p.TargetFile).Distinct(StringComparer.Ordinal))
        {
            sb.Append("### ").AppendLine(file);
            var content = CurrentText(input, file);
            // A missing file and a whitespace-only file both read as "(empty / does not exist
            // yet)".
            sb.AppendLine(string.IsNullOrWhiteSpace(content) ? "(empty / does not exist yet)" : content.Trim());
            sb.AppendLine();
        }
    }

    private static List<DreamProposal> ReadProposals(
        JsonElement root,
        IReadOnlyList<DreamProposal> candidates,
        DreamConsolidationInput input
    )
    {
        var result = new List<DreamProposal>();
        if (!root.TryGetProperty("proposals", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        // Every input proposal is consumed at most once: a source the model not
        // only merged but repeated in a second `from` would otherwise come out twice.
        var used = new HashSet<int>();
        foreach (var element in items.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Numbers are marked used before the same-file check, so sources of an entry rejected
            // below are consumed and cannot be claimed by a later entry. Those inputs are dropped.
            var sources = TakeSources(element, candidates.Count, used)
                .Select(i => candidates[i - 1])
                .ToList();
            // An entry mixing files is skipped entirely rather than split, keeping at most one
            // target file per merged proposal.
            if (sources.Count == 0 || sources.Any(s => s.TargetFile != sources[0].TargetFile))
            {
                continue;
            }

            var proposal = Merge(element, sources, input);
            if (proposal is not null)
            {
                result.Add(proposal);
            }
        }

        return result;
    }

    /// <remarks>
    /// All sources target the same file. The confidence is computed from them,
    /// never taken from what the model wrote.
    /// </remarks>
    private static DreamProposal? Merge(
        JsonElement element,
        List<DreamProposal> sources,
        DreamConsolidationInput input
    )
    {
        var after = DreamAnalyzer.GetString(element, "after");
        if (string.IsNullOrWhiteSpace(after))
        {
            return null;
        }

        var first = sources[0];
        var current = CurrentText(input, first.TargetFile);
        var before = DreamAnalyzer.GetString(element, "before");
        // A refine is kept only when "before" occurs verbatim (ordinal) in the current file.
        // Otherwise it becomes an append, so a missing or empty file always yields an append.
        var kind = DreamAnalyzer.GetString(element, "editKind") == "refine"
            && before is { Length: > 0 } target
            && current.Contains(target, StringComparison.Ordinal)
                ? EditKind.Refine
                : EditKind.Append;
        // An append whose text the file already holds is dropped, even if the model kept it.
        if (kind == EditKind.Append && DreamAnalyzer.IsAlreadyPresent(after, current))
        {
            return null;
        }

        // Tests keep first-source order; the first becomes SourceTest, the rest AlsoFromTests.
        var tests = sources.Select(s => s.SourceTest).Distinct(StringComparer.Ordinal).ToList();
        var runs = sources.SelectMany(s => s.SourceRuns).Distinct(StringComparer.Ordinal).ToList();
        // Example: sources with runs {r1,r2} and {r2} give 2 supporting runs; if their tests have
        // 3 distinct runs in total, the result reads "2 of 3 runs".
        var confidence = new DreamConfidence(runs.Count, TotalRuns(tests, sources, input));

        return new DreamProposal(
            first.Target,
            first.TargetFile,
            kind,
            kind == EditKind.Refine ? before : null,
            after.Trim(),
            DreamAnalyzer.GetString(element, "rationale") ?? first.Rationale,
            first.SourceTest,
            runs)
        {
            Confidence = confidence,
            Receipts = sources.SelectMany(s => s.Receipts).Distinct(StringComparer.Ordinal).ToList(),
            AlsoFromTests = tests.Skip(1).ToList(),
        };
    }

    /// <summary>All runs of the tests behind the merged proposal, counted once per run.</summary>
    /// <remarks>
    /// From the underlying tests' own run lists, so a run shared by two tests is not
    /// counted twice. Falls back to the largest single-source count when the run
    /// lists were not provided.
    /// </remarks>
    private static int TotalRuns(
        List<string> tests,
        List<DreamProposal> sources,
        DreamConsolidationInput input
    )
    {
        var fromRuns = tests
            .SelectMany(t => input.RunsByTest.TryGetValue(t, out var runs) ? runs : Array.Empty<string>())
            .Distinct(StringComparer.Ordinal)
            .Count();
        // Used only when none of the tests has entries in RunsByTest. It takes the largest
        // per-source total, not a sum, so shared runs are not double counted.
        return fromRuns > 0 ? fromRuns : sources.Max(s => s.Confidence?.TotalRuns ?? s.SourceRuns.Count);
    }

    private static List<DreamAdvisory> ReadAdvisories(
        JsonElement root,
        IReadOnlyList<DreamAdvisory> inputs
    )
    {
        var result = new List<DreamAdvisory>();
        if (!root.TryGetProperty("advisories", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        var used = new HashSet<int>();
        foreach (var element in items.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Advisories share the same consume-once rule as proposals, with their own used set.
            var sources = TakeSources(element, inputs.Count, used).Select(i => inputs[i - 1]).ToList();
            if (sources.Count == 0)
            {
                continue;
            }

            var summary = DreamAnalyzer.GetString(element, "summary");
            if (string.IsNullOrWhiteSpace(summary))
            {
                // An advisory without a summary is dropped, and its sources stay consumed.
                continue;
            }

            var tests = sources.Select(s => s.SourceTest).Distinct(StringComparer.Ordinal).ToList();
            result.Add(new DreamAdvisory(
                DreamAnalyzer.ParseCategory(DreamAnalyzer.GetString(element, "category")),
                summary.Trim(),
                DreamAnalyzer.GetString(element, "detail")?.Trim(),
                tests[0],
                sources.SelectMany(s => s.SourceRuns).Distinct(StringComparer.Ordinal).ToList())
            {
                Receipts = sources.SelectMany(s => s.Receipts).Distinct(StringComparer.Ordinal).ToList(),
                AlsoFromTests = tests.Skip(1).ToList(),
            });
        }

        return result;
    }

    /// <summary>Valid, previously unused 1-based references.</summary>
    private static List<int> TakeSources(JsonElement element, int count, HashSet<int> used)
    {
        var result = new List<int>();
        if (!element.TryGetProperty("from", out var from) || from.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var item in from.EnumerateArray())
        {
            // Non-integers such as 2.5, out-of-range numbers and repeats are ignored. used.Add
            // comes last so only accepted numbers are marked.
            if (item.ValueKind == JsonValueKind.Number
                && item.TryGetInt32(out var number)
                && number >= 1
                && number <= count
                && used.Add(number))
            {
                result.Add(number);
            }
        }

        return result;
    }

    /// <summary>
    /// A file absent from CurrentFiles reads as empty, which makes every refine against it an
    /// append.
    /// </summary>
    private static string CurrentText(DreamConsolidationInput input, string file) =>
        input.CurrentFiles.TryGetValue(file, out var text) ? text : "";
}
