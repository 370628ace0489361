using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// Turns a <see cref="DreamAnalysisInput"/> (the prepared, pattern-detected evidence) into candidate
/// <see cref="DreamProposal"/>s. This is the LLM half of the hybrid Dream stage — it decides what,
/// if anything, is worth editing. Side-effect free: it only proposes,
/// never writes. "Do nothing" is a valid — and common — result.
/// </summary>
public sealed class DreamAnalyzer
{
    /// <summary>
    /// System prompt for Dream analysis.
    /// </summary>
    public const string SystemPrompt =
        "You are the Dream stage of a Dreaming pipeline for an agentic UI-testing tool. You are given a test's observations gathered across several runs, the files you may edit, and any changes already applied. Decide whether a small, incremental edit is warranted.\n" +
        "Doing nothing is a valid and common outcome — if the observations don't clearly call for a change (e.g. runs are passing), return an empty list. You have no quota and no bias toward change.\n" +
        "Only propose a change the observations support, and CITE the supporting observation numbers so its confidence can be measured. If observations disagree, do not force an edit — preserve the disagreement. Never repeat, undo, or oscillate a previously applied change; if a prior change's outcome is 'hurt', leave reverting it to the tool.\n" +
        "Prefer appending a concise new line or refining one existing line. Never rewrite a whole file. Each proposal edits exactly one target file, and propose AT MOST ONE edit per target file: when several improvements apply to the same file, combine them into that one edit (e.g. several new rules become a single appended block) rather than emitting multiple proposals for the same file.\n" +
        "The file contents shown are the CURRENT contents and are the source of truth. They may already differ from when these runs happened — the user may have edited them in the meantime. Treat every file as possibly already changed: only propose an edit that improves the CURRENT content, and if an observation already looks handled by what the file now says, do nothing. A file marked \"[changed since these runs]\" was edited after the runs, so weigh its observations especially carefully — the problem they describe may already be fixed.\n" +
        "NEVER put specific pixel coordinates, pixel offsets, or screen resolutions in an edit (e.g. \"click at x=812, y=1540\" or \"on a 3840x1600 screen\"). They are brittle and break on other screens, resolutions, and window sizes. Describe targets by their role, label, text, or relative position (e.g. \"the primary button\", \"the dock at the bottom of the screen\") instead.\n" +
        "Some problems are NOT fixable by editing testware — they point to a fault in the tooling, not the test: a built-in or operator custom tool erroring or misbehaving, the BridaVan SDK / agent runtime failing, or an environment/infrastructure problem (a device offline, a network or timeout error, provisioning). When the observations point to something like that, do NOT invent a testware edit for it. Instead raise an ADVISORY that describes the problem in plain, non-technical language, so the user can get help from BridaVan. Only raise an advisory when the evidence genuinely points to a fault outside the test's own steps.\n" +
        "Respond with ONLY a JSON object: {\"proposals\":[...],\"advisories\":[...]}. Either list may be empty; return empty lists when there is nothing.\n" +
        "Each proposal: {\"target\":\"rules\"|\"ui\"|\"setup\"|\"teardown\"|\"procedure\"|\"testDefinition\",\"name\":string|null,\"editKind\":\"append\"|\"refine\",\"before\":string|null,\"after\":string,\"rationale\":string,\"supports\":[int]}. \"supports\" lists the observation numbers that justify the edit.\n" +
        "Each advisory: {\"category\":\"tool\"|\"sdk\"|\"infrastructure\"|\"other\",\"summary\":string,\"detail\":string,\"supports\":[int]}. \"summary\" is a short problem title; \"detail\" explains what looked wrong, in plain words.";

    /// <summary>Generous so a thorough batch of proposals isn't truncated mid-JSON and dropped whole.</summary>
    private const int MaxOutputTokens = 4096;
    /// <summary>Cap each prior-change line so the prompt stays small; the gist survives.</summary>
    private const int MaxLineLength = 120;
    /// <summary>
    /// The ellipsis length is subtracted inside Truncate, so capped lines never grow past
    /// MaxLineLength.
    /// </summary>
    private const string Ellipsis = "...";

    /// <summary>
    /// Sends the prepared evidence to the model and returns the candidate proposals it considers
    /// worth applying. May legitimately return none.
    /// </summary>
    public async Task<DreamAnalysisResult> AnalyzeAsync(
        DreamAnalysisInput input,
        IVlmProvider provider,
        CancellationToken cancellationToken = default)
    {
        var request = new CreateMessageRequest
        {
            Messages = [Message.User(BuildPrompt(input))],
            System = new SystemPrompt { Prompt = SystemPrompt },
            MaxTokens = MaxOutputTokens,
        };
        var response = await provider.CreateMessageAsync(request, cancellationToken).ConfigureAwait(false);
        // Only text blocks are joined. Any other content the provider returns is ignored.
        var (proposals, advisories) = Parse(
            string.Concat(response.Content.OfType<TextBlock>().Select(b => b.Text)),
            input);
        return new DreamAnalysisResult(proposals, advisories);
    }

    internal static string BuildPrompt(DreamAnalysisInput input)
    {
        var sb = new StringBuilder();
        sb.Append("# Test: ").AppendLine(input.TestName);
        sb.Append("Observations gathered across ").Append(input.TotalRuns).AppendLine(" run(s).");
        sb.AppendLine();

        // Observations are numbered so the model can cite them ("supports"), making confidence
        // a measurement of evidence rather than a feeling.
        sb.AppendLine("## Observations (reason over these; cite their numbers in \"supports\")");
        // The section header is still written when there are no observations, so the prompt layout
        // stays the same.
        if (input.Observations.Count == 0)
        {
            sb.AppendLine("(none — nothing notable was observed)");
        }
        for (var i = 0; i < input.Observations.Count; i++)
        {
            var o = input.Observations[i];
            // Numbers start at 1 to match the citations that ReadSupports accepts.
            sb.Append('[').Append(i + 1).Append("] ")
              .Append(o.Kind.ToString().ToLowerInvariant())
              .Append(" (run ").Append(o.SourceRun).Append("): ")
              .AppendLine(o.Text);
        }
        sb.AppendLine();

        // Current contents are the source of truth — a proposal's anchor is matched against exactly this.
        sb.AppendLine("## Files you may edit (with current content)");
        foreach (var target in input.Targets)
        {
            // These wire names must stay identical to the strings ParseKind accepts, or the
            // model's replies can no longer be matched back to targets.
            sb.Append("### target=").Append(WireName(target.Kind));
            if (target.Kind == ProposalTarget.Procedure)
            {
                // This is written for procedures only, because ToProposal matches procedures by
                // name. A null Name leaves "name=" blank.
                sb.Append(" name=").Append(target.Name);
            }
            if (target.ChangedSinceRun)
            {
                sb.Append(" [changed since these runs]");
            }
            sb.AppendLine();
            // Whitespace-only content is shown as empty, so the model treats that file as having
            // no lines to refine.
            sb.AppendLine(string.IsNullOrWhiteSpace(target.CurrentText) ? "(empty / does not exist yet)" : target.CurrentText.Trim());
            sb.AppendLine();
        }

        // So the model doesn't repeat a change already made, or oscillate by undoing one that helped.
        if (input.PriorEdits.Count > 0)
        {
            sb.AppendLine("## Previously applied changes (don't repeat, undo, or oscillate)");
            foreach (var prior in input.PriorEdits)
            {
                // Refines show both sides so the model can recognise an undo. Appends only have
                // the added text.
                var what = prior.Kind == EditKind.Refine
                    ? $"refined \"{Truncate(prior.Before)}\" → \"{Truncate(prior.After)}\""
                    : $"appended \"{Truncate(prior.After)}\"";
                // The outcome is included because the system prompt asks the model to leave the
                // reverting of changes marked 'hurt' to the tool.
                sb.Append("- ").Append(WireName(prior.Target)).Append(": ").Append(what)
                  .Append(" — outcome: ").AppendLine(prior.Outcome.ToString().ToLowerInvariant());
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>Pulls proposals and advisories out of the model's reply. Robust to fenced/surrounded text.</summary>
    private static (List<DreamProposal> Proposals, List<DreamAdvisory> Advisories) Parse(string text, DreamAnalysisInput input)
    {
        var proposals = new List<DreamProposal>();
        var advisories = new List<DreamAdvisory>();
        var element = ExtractJson(text);
        if (element is not { } root)
        {
            // When nothing parses, the result is two empty lists, the same as a deliberate "do
            // nothing" reply.
            return (proposals, advisories);
        }

        // Tolerate a bare array of proposals as well as the {"proposals":[...],"advisories":[...]} object.
        if (root.ValueKind == JsonValueKind.Array)
        {
            // A bare array can only carry proposals, so this shape never yields advisories.
            AddProposals(root, input, proposals);
            return (proposals, advisories);
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            if (root.TryGetProperty("proposals", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                AddProposals(list, input, proposals);
            }
            // Proposals and advisories are read independently, so either list being absent or
            // malformed doesn't drop the other.
            if (root.TryGetProperty("advisories", out var fixList) && fixList.ValueKind == JsonValueKind.Array)
            {
                AddAdvisories(fixList, input, advisories);
            }
        }
        return (proposals, advisories);
    }

    private static void AddAdvisories(JsonElement array, DreamAnalysisInput input, List<DreamAdvisory> into)
    {
        foreach (var element in array.EnumerateArray())
        {
            // Entries that aren't objects are skipped one by one instead of failing the whole
            // list.
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var advisory = ToAdvisory(element, input);
            if (advisory is not null)
            {
                into.Add(advisory);
            }
        }
    }

    private static void AddProposals(JsonElement array, DreamAnalysisInput input, List<DreamProposal> into)
    {
        foreach (var element in array.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var proposal = ToProposal(element, input);
            if (proposal is not null)
            {
                into.Add(proposal);
            }
        }
    }

    /// <summary>An advisory without a summary is dropped.</summary>
    private static DreamAdvisory? ToAdvisory(JsonElement element, DreamAnalysisInput input)
    {
        var summary = GetString(element, "summary");
        // A missing or blank summary drops the advisory, but a missing detail does not.
        if (string.IsNullOrWhiteSpace(summary))
        {
            return null;
        }
        // The index shift cannot go out of range because ReadSupports keeps only numbers from 1 to
        // the observation count.
        var supported = ReadSupports(element, input.Observations.Count).Select(i => input.Observations[i - 1]).ToList();
        var sources = supported.Select(o => o.SourceRun).Distinct(StringComparer.Ordinal).ToList();
        return new DreamAdvisory(
            ParseCategory(GetString(element, "category")),
            summary.Trim(),
            GetString(element, "detail")?.Trim(),
            input.TestName,
            sources)
        {
            Receipts = supported.Select(o => o.Receipt).ToList(),
        };
    }

    /// <summary>
    /// Any unrecognised or missing category falls back to Other, so the advisory is kept rather
    /// than dropped.
    /// </summary>
    internal static DreamAdvisoryCategory ParseCategory(string? wire) => wire switch
    {
        "tool" => DreamAdvisoryCategory.Tool,
        "sdk" => DreamAdvisoryCategory.Sdk,
        "infrastructure" => DreamAdvisoryCategory.Infrastructure,
        _ => DreamAdvisoryCategory.Other,
    };

    /// <summary>
    /// A proposal the model meant as a refinement but didn't put the line to replace in <c>before</c>
    /// is downgraded to an append — the safest edit we can still make, since there's nothing to
    /// anchor a refinement on.
    /// </summary>
    private static EditKind ResolveEditKind(JsonElement element, string? before)
    {
        // Any editKind other than the exact string "refine", including a missing one, is read as
        // an append.
        var kind = GetString(element, "editKind") == "refine" ? EditKind.Refine : EditKind.Append;
        // An empty before counts as no anchor, but whitespace-only text is kept as a refine
        // anchor.
        return kind == EditKind.Refine && string.IsNullOrEmpty(before) ? EditKind.Append : kind;
    }

    private static DreamProposal? ToProposal(JsonElement element, DreamAnalysisInput input)
    {
        // An unknown or missing target string drops the whole proposal.
        if (ParseKind(GetString(element, "target")) is not { } kind)
        {
            return null;
        }

        var after = GetString(element, "after");
        // An empty after drops the proposal, because both an append and a refine need replacement
        // text.
        if (string.IsNullOrWhiteSpace(after))
        {
            return null;
        }

        // For procedures, also match the name so it edits that exact procedure.
        var name = GetString(element, "name");
        // The procedure name is compared ordinally and case-sensitively, so a null name only
        // matches a procedure target whose Name is null. Other kinds take the first target of that
        // kind.
        var target = kind == ProposalTarget.Procedure
            ? input.Targets.FirstOrDefault(t => t.Kind == kind && string.Equals(t.Name, name, StringComparison.Ordinal))
            : input.Targets.FirstOrDefault(t => t.Kind == kind);
        if (target is null)
        {
            return null;
        }

        // A before value sent with an append is still passed through unchanged.
        var before = GetString(element, "before");
        // A missing rationale becomes an empty string, so the proposal survives without one.
        var rationale = GetString(element, "rationale") ?? "";
        var editKind = ResolveEditKind(element, before);

        // An append whose line is already present in the current content is dropped.
        if (editKind == EditKind.Append && IsAlreadyPresent(after, target.CurrentText))
        {
            return null;
        }

        // The observation numbers it cites, resolved back to the runs the change would be scored against.
        var supported = ReadSupports(element, input.Observations.Count)
            .Select(i => input.Observations[i - 1])
            .ToList();
        // Confidence counts distinct runs, not citations. For example, three cited observations
        // from runs A, A and B give 2 out of TotalRuns.
        var sources = supported.Select(o => o.SourceRun).Distinct(StringComparer.Ordinal).ToList();

        return new DreamProposal(kind, target.Path, editKind, before, after.Trim(), rationale, input.TestName, sources)
        {
            Confidence = new DreamConfidence(sources.Count, input.TotalRuns),
            // The literal failures behind the lesson — the change inherits them, so the proposal card
            // can show the same concrete evidence the observation carried.
            Receipts = supported.Select(o => o.Receipt).ToList(),
        };
    }

    /// <summary>
    /// The observation numbers a proposal cites, kept only when they point at a real observation.
    /// Anything out of range or non-numeric is dropped — a citation we can't resolve is no citation.
    /// </summary>
    private static List<int> ReadSupports(JsonElement element, int observationCount)
    {
        var supports = new List<int>();
        if (!element.TryGetProperty("supports", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return supports;
        }
        foreach (var item in array.EnumerateArray())
        {
            // TryGetInt32 rejects values such as 2.5 or numbers too large for an int. Repeats are
            // skipped so that citing the same observation twice doesn't inflate the evidence.
            if (item.ValueKind == JsonValueKind.Number
                && item.TryGetInt32(out var n)
                && n >= 1 && n <= observationCount
                && !supports.Contains(n))
            {
                supports.Add(n);
            }
        }
        return supports;
    }

    private static ProposalTarget? ParseKind(string? wire) => wire switch
    {
        "rules" => ProposalTarget.Rules,
        "ui" => ProposalTarget.Ui,
        "setup" => ProposalTarget.Setup,
        "teardown" => ProposalTarget.Teardown,
        "procedure" => ProposalTarget.Procedure,
        "testDefinition" => ProposalTarget.TestDefinition,
        _ => null,
    };

    internal static string WireName(ProposalTarget kind) => kind switch
    {
        ProposalTarget.Rules => "rules",
        ProposalTarget.Ui => "ui",
        ProposalTarget.Setup => "setup",
        ProposalTarget.Teardown => "teardown",
        ProposalTarget.Procedure => "procedure",
        ProposalTarget.TestDefinition => "testDefinition",
        _ => "rules",
    };

    /// <summary>Collapses a line to a single readable string for the prompt, capped so the budget holds.</summary>
    private static string Truncate(string? value)
    {
        var line = (value ?? "").Replace('\n', ' ').Trim();
        // The ellipsis counts toward the cap, so a long line becomes 117 characters plus "..." and
        // is exactly 120 long.
        return line.Length <= MaxLineLength ? line : line[..(MaxLineLength - Ellipsis.Length)] + Ellipsis;
    }

    internal static string? GetString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Returns the first JSON value in <paramref name="text"/>, or null if there are none or it won't parse.</summary>
    internal static JsonElement? ExtractJson(string text)
    {
        var obj = text.IndexOf('{');
        var arr = text.IndexOf('[');
        if (obj < 0 && arr < 0)
        {
            return null;
        }
        // Each slice runs from the first opening bracket to the last closing one, so the earlier
        // opener is tried first and the other kind is the fallback. For example, "[note]
        // {\"proposals\":[]}" slices to "[note] {\"proposals\":[]" first, which fails to parse,
        // and then the object slice succeeds.
        var preferObject = obj >= 0 && (arr < 0 || obj < arr);
        return preferObject
            ? TryParse(Slice(text, '{', '}')) ?? TryParse(Slice(text, '[', ']'))
            : TryParse(Slice(text, '[', ']')) ?? TryParse(Slice(text, '{', '}'));
    }

    private static string? Slice(string text, char open, char close)
    {
        var start = text.IndexOf(open);
        var end = text.LastIndexOf(close);
        // A missing closer, or a closer that only appears before the opener, gives no slice rather
        // than a reversed range.
        return start < 0 || end <= start ? null : text[start..(end + 1)];
    }

    private static JsonElement? TryParse(string? json)
    {
        if (json is null)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            // The JsonDocument is disposed when this method returns, and its RootElement is
            // unusable after that, so Clone copies the element into storage that outlives the
            // document.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static bool IsAlreadyPresent(string after, string currentText)
    {
        // Empty or whitespace-only content never holds the line, so an append to a missing file
        // always proceeds.
        if (string.IsNullOrWhiteSpace(currentText))
        {
            return false;
        }
        // This is a case-insensitive substring test, so an append that is only part of an existing
        // line also counts as already present.
        return Normalize(currentText).Contains(Normalize(after), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splitting on a null separator array splits on any whitespace, so "a  b\n c" becomes "a b c".
    /// Line breaks and spacing therefore never hide a duplicate.
    /// </summary>
    private static string Normalize(string value) => string.Join(' ', value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}
