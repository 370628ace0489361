using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Messages;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Services.Forge;
using MessageRole = BridaVan.TestCenter.Services.Forge.MessageRole;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// A turn's result.
/// </summary>
/// <param name="Text">The model's text.</param>
/// <param name="InputTokens">Uncached input tokens billed.</param>
/// <param name="OutputTokens">Output tokens billed.</param>
/// <param name="CacheWriteTokens">Tokens this request wrote to a prompt cache.</param>
/// <param name="CacheReadTokens">Tokens this request read from a prompt cache.</param>
/// <param name="ModelId">The model that completed the turn.</param>
/// <param name="ModelLabel">The model's human-readable label.</param>
/// <param name="StopReason">Why this turn stopped ("max_tokens" means the output was cut off), or null when unknown.</param>
public sealed record ForgeReply(
    string Text,
    long InputTokens,
    long OutputTokens,
    long CacheWriteTokens,
    long CacheReadTokens,
    string ModelId,
    string ModelLabel,
    StopReason? StopReason = null)
{
    /// <summary>Whether the output hit its token limit mid-generation.</summary>
    public bool Truncated => StopReason == BridaVan.Messages.StopReason.MaxTokens;
}

/// <summary>
/// Forge's test authoring — turns one source (a screencast, a PDF, a CSV or a
/// written description) into an BridaVan test, grounded in the project's
/// procedures and tools.
/// </summary>
public sealed class TestForgeGenerator : ITestForgeGenerator
{
    private const string TruncatedTestMessage =
        "The generated test reached the model's output limit and was cut off, so nothing was written. "
        + "Split the source into shorter recordings, or choose a Forge Model with a larger output limit.";

    private const string VerifySystem = """
You help a QA tester turn ONE source — a screencast, a PDF specification, a
CSV of test cases, or only a written description — into ONE BridaVan test. You
are given the source (screencast keyframes + voiceover transcript, or a PDF
document, or CSV text, or the tester's description alone), a tester
description, and the project's available procedures and tools.

Default to "ready". A screencast, a spec PDF, or a CSV of test steps almost
always carries enough to write a single concrete test. A description alone
is enough when it names the flow and what must be true at the end; the
project's UI information fills in the screens and labels — you only need enough
for ONE finished test, not exhaustive coverage of every edge case the source
might imply. Ask for more (needs_more_info) ONLY when there is a genuine,
blocking gap: the source doesn't show what the actual expected outcome is, a
critical step is missing entirely, or the source is ambiguous about which
single flow to turn into a test. Do NOT ask for nice-to-haves, alternate
flows, or detail you could reasonably infer.

Reuse an existing procedure when it fits the flow rather than re-deriving its
steps.

A screencast's keyframes and transcript lines carry [mm:ss] timestamps: read
each narrated step together with the keyframe shown at that time. Judge the
WHOLE recording, start to end — for a long screencast, never stop at the first
part.

REJECT (status "rejected") ONLY when writing this test would require a TOOL or
capability the run agent does not have — something not covered by the listed
available tools and not basic device control (clicking, typing, reading the
screen, screenshots). Name the missing capability in rejection_reason. Ordinary
UI automation is always possible, so never reject for that.

This may be a continuing conversation: earlier turns are your own questions
and the tester's answers. Fold every answer in and NEVER repeat a question
that has already been answered.

The test you write next must be FULLY FINISHED — you may not leave any
placeholder (no "FILL IN", no "TODO", no bracketed blanks). So if an
essential detail is genuinely missing and cannot be inferred from the
source (for example, what the test should assert as its pass condition),
ask for it now via needs_more_info — that is the only place to secure it.

Reply with ONLY a JSON object, no prose, no code fence:
{
  "status": "ready" | "needs_more_info" | "rejected",
  "understanding": "<your current understanding of the test to write, in prose>",
  "missing": "<if needs_more_info: a bullet list, ONE item per line each starting with '- ', of the few things the tester must add; else empty>",
  "rejection_reason": "<if rejected: the tool/capability the test would need that the project doesn't have; else empty>"
}
""";

    private const string GenerateSystem = """
You write ONE complete BridaVan test in this project's Markdown format, from
the source you were given (screencast keyframes + voiceover transcript, or
a PDF document, or CSV text, or only the tester's description) plus the
tester's description and any answers given in this conversation.

Reuse the project's available procedures where a step matches one — call it by
name with its arguments (e.g. `login_to_ui[username, password]`) rather than
re-writing its steps. Only rely on the listed available tools and basic device
control (clicking, typing, reading the screen); never invent a tool.

For a screencast, the keyframes and transcript lines carry [mm:ss] timestamps:
take each step's exact UI labels from the keyframe shown when the narrator
describes it. Cover the WHOLE recording from start to end — for a long
screencast, do not stop after the first part. A sequence the narrator repeats
for several items (e.g. the same steps for each record) becomes one loop step
that says what repeats and for which items, not one copy per item.

Output ONLY the test's Markdown — no code fence, no commentary — using
exactly this structure:

# <Test title>

## Preconditions
- <bullet list of what must be true before the test starts>

## Steps
1. <numbered, concrete, executable steps — one action or check per step>

## Postconditions
- <bullet list of what must be true for the test to pass>

If (and only if) the source clearly shows the test exercising more than one
platform (e.g. a desktop flow that hands off to a mobile app), add a
`platforms: <comma-separated list>` line as the very first line, before the
title (e.g. `platforms: desktop, android`) — omit it entirely for a
single-platform test.

The test MUST be fully finished and self-contained. NEVER emit placeholders
of any kind — no "FILL IN", no "TODO", no "e.g. …" stand-ins, no bracketed
blanks like [value], no "<describe …>". Write concrete steps grounded in the
source. One source becomes exactly one test — do not write more than one
title or split the source into several tests.
""";

    private readonly ForgeExchange _exchange;

    public TestForgeGenerator(
        IForgeModelClient client,
        ModelPricingResolver pricing)
    {
        // Built with agent tasks not offered; both verify and generate go through this one
        // exchange.
        _exchange = new ForgeExchange(client, pricing, ForgeExchange.AgentTasks.NotOffered);
    }

    public async Task<ForgeVerdict> VerifyAsync(
        TestForgeRequest request,
        CancellationToken cancellationToken = default)
    {
        // Verify and generate build the same conversation and differ only in the closing
        // instruction, so the model judges exactly what it will later write from.
        var messages = await ConversationAsync(
            request, "Assess whether this suffices to write the test.", cancellationToken);
        return await _exchange.VerifyAsync(messages, VerifySystem, cancellationToken);
    }

    public async Task<GeneratedTest> GenerateAsync(
        TestForgeRequest request,
        CancellationToken cancellationToken = default)
    {
        var messages = await ConversationAsync(
            request, "Now write the test.", cancellationToken);

        // Generation writes the whole test body, so it gets more output room
        // than a chat or verify turn.
        var (reply, cost) = await _exchange.CompleteAsync(
            messages, GenerateSystem, maxOutputTokens: 16_384, cancellationToken);
        // A reply cut off at the output limit would be an incomplete test, so it is rejected with
        // an error rather than returned or stored.
        if (reply.Truncated)
        {
            throw new InvalidOperationException(TruncatedTestMessage);
        }

        // The code fence is stripped even though the prompt forbids one, so a fenced reply still
        // yields plain Markdown.
        var testText = LlmTestCaseConverter.StripCodeFence(reply.Text).Trim();
        return new GeneratedTest(testText, cost);
    }

    private static async Task<List<Message>> ConversationAsync(
        TestForgeRequest request,
        string closing,
        CancellationToken cancellationToken)
    {
        var opening = await OpeningPremiseAsync(request, cancellationToken);
        // The project context goes after the source premise; it is always non-empty, since it
        // always lists procedures and tools.
        var context = ProjectContextBlock(request.Context);
        if (context.Length > 0)
        {
            opening = $"{opening}\n\n{context}";
        }

        // The media blocks are placed ahead of the opening text, and the earlier
        // question-and-answer rounds come before the closing instruction.
        return ForgeExchange.Conversation(
            await OpeningBlocksAsync(request, cancellationToken),
            opening,
            request.Rounds,
            closing);
    }

    /// <summary>
    /// The opening turn's uploaded media blocks: timestamped keyframes for a
    /// video, the raw document for a PDF, and none for a CSV or a plain
    /// description (whose text is already in the opening premise).
    /// </summary>
    private static async Task<IReadOnlyList<ContentBlock>> OpeningBlocksAsync(
        TestForgeRequest request,
        CancellationToken cancellationToken)
    {
        // Only videos and PDFs send media blocks; CSV and description sources travel entirely as
        // premise text, so they yield an empty list.
        var blocks = request.Item.Kind switch
        {
            TestForgeInputKind.Video => (IReadOnlyList<ContentBlock>)ForgeVideoPrompt.Blocks(request.Preparation),
            TestForgeInputKind.Document => [await PdfBlockAsync(request.Item, cancellationToken)],
            TestForgeInputKind.Csv or TestForgeInputKind.Description => [],
            _ => throw new InvalidOperationException($"Unknown TestForge item kind '{request.Item.Kind}'."),
        };
        return blocks;
    }

    /// <summary>
    /// The PDF document as a content block, titled with its file name.
    /// </summary>
    private static async Task<ContentBlock> PdfBlockAsync(
        TestForgeItem item,
        CancellationToken cancellationToken)
    {
        var bytes = await File.ReadAllBytesAsync(item.SourcePath, cancellationToken);
        return new DocumentBlock
        {
            Source = new Base64PdfSource
            {
                Data = Convert.ToBase64String(bytes),
            },
            Title = Path.GetFileName(item.SourcePath),
        };
    }

    // Forge's opening turn carries a premise naming what the source contains.
    private static async Task<string> OpeningPremiseAsync(
        TestForgeRequest request,
        CancellationToken cancellationToken)
    {
        // Each input kind needs both a premise here and blocks in OpeningBlocksAsync; the two
        // switches must stay in step.
        return request.Item.Kind switch
        {
            TestForgeInputKind.Video => VideoOpeningPremise(request),
            TestForgeInputKind.Document => PdfOpeningPremise(request),
            TestForgeInputKind.Csv => await CsvOpeningPremiseAsync(request, cancellationToken),
            TestForgeInputKind.Description => DescriptionOpeningPremise(request),
            _ => throw new InvalidOperationException(
                $"Unknown TestForge item kind '{request.Item.Kind}'."),
        };
    }

    private static string VideoOpeningPremise(TestForgeRequest request)
    {
        // The tester's description follows the video premise with no heading, and is appended even
        // when empty.
        return ForgeVideoPrompt.Premise(request.Preparation) + "\n\n" + request.Description;
    }

    /// <summary>
    /// The tester's note accompanying a PDF, or an instruction to ground the
    /// test in the document when the tester supplied none.
    /// </summary>
    private static string PdfOpeningPremise(TestForgeRequest request)
    {
        // A blank note is replaced with a default instruction, so a PDF sent without notes still
        // carries a request for one test.
        return !string.IsNullOrWhiteSpace(request.Description)
            ? $"Tester notes:\n{request.Description}"
            : "Write one BridaVan test grounded in this document.";
    }

    private static string DescriptionOpeningPremise(TestForgeRequest request)
    {
        return "There is no file: write one BridaVan test from the tester's "
               + $"description.\n\nTester description:\n{request.Description}";
    }

    /// <summary>
    /// The CSV file's raw text framed for the model, followed by the tester's
    /// description.
    /// </summary>
    private static async Task<string> CsvOpeningPremiseAsync(
        TestForgeRequest request,
        CancellationToken cancellationToken)
    {
        var csv = await File.ReadAllTextAsync(request.Item.SourcePath, cancellationToken);
        // The CSV text is trimmed and fenced as csv so the model sees where the data ends and the
        // tester's description begins.
        return $"CSV test data:\n```csv\n{csv.Trim()}\n```\n\n{request.Description}";
    }

    private static string ProjectContextBlock(TestForgeContext context)
    {
        var builder = new StringBuilder();
        // The leading separator sets the project context apart from the source premise above it.
        builder.Append("---\n\n");
        // The UI information and setup sections are omitted entirely when empty, rather than
        // showing empty headings.
        if (context.UiInformation.Length > 0)
        {
            builder.Append(
                "Application under test — this project's UI information (navigation, terminology, state indicators, quirks). Use its wording and navigation when writing steps, "
                + "so the test matches what the run agent is told:\n");
            builder.Append(context.UiInformation);
            builder.Append("\n\n");
        }

        if (context.SetupSteps.Length > 0)
        {
            // Setup steps run before the test, so the model is told not to repeat sign-in or
            // navigation that the setup already covers.
            builder.Append(
                "Setup already performed before this test runs — these steps run automatically ahead of the "
                + "test, so ASSUME this state as the starting point and do NOT repeat them (don't open the "
                + "app, sign in, or navigate to the starting screen if the setup already did):\n");
            builder.Append(context.SetupSteps);
            builder.Append("\n\n");
        }

        builder.Append("Available procedures");
        if (context.Procedures.Count == 0)
        {
            // An empty procedure list is stated outright so the model does not invent procedure
            // names.
            builder.Append(": none — write the test's steps directly.\n");
        }
        else
        {
            builder.Append(" — reuse one by name where it fits (e.g. `login_to_ui[username, password]`) rather than re-writing its steps:\n");
            foreach (var procedure in context.Procedures)
            {
                builder.Append($"\n### {procedure.Name}\n{procedure.Content}\n");
            }
        }

        builder.Append(
            "\nAvailable tools the run agent can use, besides basic device control (clicking, typing, reading the screen, screenshots) which is always available:\n");
        if (context.Tools.Count == 0)
        {
            // With no tools listed, the model is told explicitly that only basic device control
            // exists, which matches the rejection rule in the verify prompt.
            builder.Append("- (only basic device control)\n");
        }
        else
        {
            foreach (var tool in context.Tools)
            {
                // Tools that are not built in are marked custom; for example, a tool "x" that is
                // not built in renders as "- x (custom) — blurb".
                builder.Append($"- {tool.Name}{(tool.BuiltIn ? "" : " (custom)")} — {tool.Blurb}\n");
            }
        }

        // This repeats the verify prompt's rejection rule next to the concrete tool list it refers
        // to.
        builder.Append("\nIf the test would need a capability none of these tools nor basic device control provides, reject the request and name the missing tool.\n");
        return builder.ToString();
    }
}
