using BridaVan.Messages;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Turns one source — a screencast, a specification PDF, a CSV of test steps, or only a
/// written description — into one BridaVan test: a Markdown file with Preconditions, Steps, and Postconditions.
/// </summary>
/// <remarks>
/// Each pass is one model call with its own system prompt: the Verify pass deems the source
/// ready, asks for what it needs, or rejects it; the Generate pass writes the test from that
/// same conversation plus whatever the tester adds after a <c>NeedsMoreInfo</c>.
///
/// A video is opened with <see cref="ForgeVideoPrompt"/>'s blocks and premise, built from the
/// request's preparation — its keyframes and voiceover transcript.
///
/// A PDF is attached as a document block. A CSV and a written
/// description are not attachments — a CSV is carried inline as text, and either is the whole
/// description the model is given.
///
/// The opening message carries the premise and everything that stays the same across the
/// conversation, ending in the project's available procedures and tools. Every model call is
/// the same conversation plus a short closing instruction.
/// </remarks>
public sealed class TestForgeGenerator : ITestForgeGenerator
{
    /// <summary>
    /// Shown instead of a partial test: a truncated reply is never returned, so the tester only
    /// sees this when the output budget ran out.
    /// </summary>
    const string TruncatedTestMessage =
        "The generated test reached the model's output limit and was cut off, "
        + "so nothing was written. Split the source into shorter recordings, or choose a Forge "
        + "Model with a larger output limit.";

    /// <summary>
    /// Built once in the constructor with agent tasks never offered; every Verify and Generate call
    /// of this instance goes through it.
    /// </summary>
    readonly ForgeExchange _exchange;

    /// <summary>
    /// The Verify step's system prompt: decide whether the source suffices for one finished
    /// test, ask for what is missing, or reject a test that needs a tool the run agent lacks.
    /// </summary>
    const string VerifySystem = """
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

    /// <summary>
    /// The Generate step's system prompt: one finished test, no placeholders, one self-contained fence.
    /// </summary>
    const string GenerateSystem = """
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

        The test MUST be fully finished and self-contained. NEVER emit placeholders
        of any kind — no "FILL IN", no "TODO", no "e.g. …" stand-ins, no bracketed
        blanks like [value], no "<describe …>". Write concrete steps grounded in the
        source. One source becomes exactly one test — do not write more than one
        title or split the source into several tests.
        """;

    /// <summary>
    /// Both dependencies pass straight into the exchange, which uses the pricing resolver to turn
    /// each reply's token counts into a cost.
    /// </summary>
    public TestForgeGenerator(IForgeModelClient client, ModelPricingResolver pricing)
    {
        // A test is a single output shape, so the model writes it straight away — it is never
        // offered an agent task to run against the project under test.
        _exchange = new ForgeExchange(client, pricing, ForgeExchange.AgentTasks.NotOffered);
    }

    /// <inheritdoc />
    public async Task<ForgeVerdict> VerifyAsync(
        TestForgeRequest request,
        CancellationToken cancellationToken = default)
    {
        // Verify and Generate build the identical conversation and differ only in the closing line
        // and system prompt, so the model sees the same opening on every call.
        var messages = await ConversationAsync(
            request, "Assess whether this suffices to write the test.", cancellationToken);
        // The verdict's status is one of ready, needs_more_info or rejected, as the Verify prompt
        // demands of the JSON reply.
        return await _exchange.VerifyAsync(messages, VerifySystem, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<GeneratedTest> GenerateAsync(
        TestForgeRequest request,
        CancellationToken cancellationToken = default)
    {
        // The same rounds as Verify saw, so answers given after a NeedsMoreInfo reach the writing
        // pass unchanged.
        var messages = await ConversationAsync(
            request, "Now write the test.", cancellationToken);

        // A budget of this size is what one complete test needs.
        var (reply, cost) = await _exchange.CompleteAsync(
            messages, GenerateSystem, maxTokens: 16384, cancellationToken);

        // Check for truncation before the reply is stripped: the point is to notice
        // the model was cut off, not to present its partial output as a result.
        if (reply.Truncated)
        {
            // Thrown rather than returned: a cut-off reply usually lacks its Postconditions, and
            // stripping it would make a partial test look whole.
            throw new System.InvalidOperationException(TruncatedTestMessage);
        }

        // The prompt forbids a code fence, but the model may still wrap its Markdown in one, so
        // the fence is stripped before trimming.
        return new GeneratedTest(ForgeParsing.StripCodeFence(reply.Text).Trim(), cost);
    }

    /// <summary>
    /// The conversation for one call: the source once as the opening message, then the
    /// opening message's premise together with the project's available procedures and
    /// tools, then the conversation so far, then <paramref name="closing"/>.
    /// </summary>
    static async Task<List<Message>> ConversationAsync(
        TestForgeRequest request, string closing, CancellationToken cancellationToken)
    {
        // Built first because the project context is appended to it; the source blocks are fetched
        // separately and go ahead of this text.
        var opening = await OpeningPremiseAsync(request, cancellationToken);
        // The context is part of the opening premise, not a message of its own.
        var context = ProjectContextBlock(request.Context);
        // ProjectContextBlock always starts with a separator and the tools list, so this test
        // holds whenever it returns.
        if (context.Length > 0)
        {
            // The blank line keeps the context's leading separator from running into the last line
            // of the premise or description.
            opening = $"{opening}\n\n{context}";
        }
        // The opening blocks are awaited here, after the premise: for a PDF this is the second
        // read of the request on this call, the first having built the premise.
        return ForgeExchange.Conversation(
            await OpeningBlocksAsync(request, cancellationToken),
            opening,
            request.Rounds,
            closing);
    }

    /// <summary>
    /// The source the opening message carries: a screencast's keyframes and transcript, or a
    /// specification document attached as a content block. Empty for a CSV or a written description —
    /// those carry no source image, and their whole content is the text that follows it.
    /// </summary>
    static async Task<IReadOnlyList<ContentBlock>> OpeningBlocksAsync(
        TestForgeRequest request, CancellationToken cancellationToken) => request.Item.Kind switch
        {
            TestForgeInputKind.Video => ForgeVideoPrompt.Blocks(request.Preparation),
            TestForgeInputKind.Pdf => [await PdfBlockAsync(request.Item, cancellationToken)],
            TestForgeInputKind.Csv or TestForgeInputKind.Description => [],
            _ => throw new InvalidOperationException($"Unknown TestForge item kind '{request.Item.Kind}'.")
        };

    /// <summary>The source document as a PDF content block, titled by its file name.</summary>
    static async Task<ContentBlock> PdfBlockAsync(
        TestForgeItem item, CancellationToken cancellationToken) => new DocumentBlock
        {
            Source = new Base64PdfSource
            {
                Data = Convert.ToBase64String(
                    await File.ReadAllBytesAsync(item.SourcePath, cancellationToken))
            },
            Title = Path.GetFileName(item.SourcePath)
        };

    /// <summary>
    /// The opening message's premise: the source's own instructions — for a screencast
    /// the <see cref="ForgeVideoPrompt"/> premise of the recording — then the
    /// tester's own description of the test.
    /// </summary>
    static async Task<string> OpeningPremiseAsync(
        TestForgeRequest request, CancellationToken cancellationToken) => request.Item.Kind switch
        {
            TestForgeInputKind.Video => VideoOpeningPremise(request),
            TestForgeInputKind.Pdf => PdfOpeningPremise(request),
            TestForgeInputKind.Csv => await CsvOpeningPremiseAsync(request, cancellationToken),
            TestForgeInputKind.Description => DescriptionOpeningPremise(request),
            _ => throw new InvalidOperationException($"Unknown TestForge item kind '{request.Item.Kind}'.")
        };

    /// <summary>
    /// The opening premise for a screencast: the <see cref="ForgeVideoPrompt"/> premise for
    /// the recording's preparation, then the tester's description.
    /// </summary>
    static string VideoOpeningPremise(TestForgeRequest request) =>
        $"{ForgeVideoPrompt.Premise(request.Preparation)}\n\n{request.Description}";

    /// <summary>
    /// With no notes the premise still tells the model what to do with the document, so the opening
    /// text is never just the context.
    /// </summary>
    static string PdfOpeningPremise(TestForgeRequest request) =>
        string.IsNullOrWhiteSpace(request.Description)
            ? "Write one BridaVan test grounded in this document."
            : $"Tester notes:\n{request.Description}";

    /// <summary>
    /// Spelled out because OpeningBlocksAsync gives no blocks here: without this line the model
    /// would look for a source that was never attached.
    /// </summary>
    static string DescriptionOpeningPremise(TestForgeRequest request) =>
        "There is no file: write one BridaVan test from the tester's description.\n\n"
        + $"Tester description:\n{request.Description}";

    /// <summary>
    /// The CSV is read on every call, so edits to the file between Verify and Generate reach the
    /// model; an unreadable path fails the call.
    /// </summary>
    static async Task<string> CsvOpeningPremiseAsync(
        TestForgeRequest request, CancellationToken cancellationToken)
    {
        // ReadAllTextAsync detects a byte order mark, so a CSV saved with one does not carry it
        // into the prompt.
        var csv = await File.ReadAllTextAsync(request.Item.SourcePath, cancellationToken);
        // Fenced as csv so the rows read as data rather than instructions; an empty description
        // leaves the block followed by a blank tail.
        return $"CSV test data:\n```csv\n{csv.Trim()}\n```\n\n{request.Description}";
    }

    /// <summary>
    /// The project's procedures and tools, as the opening message's tail: identical
    /// on every call of the conversation. Besides the listed tools, plain device control
    /// is always named as available.
    /// </summary>
    static string ProjectContextBlock(TestForgeContext context)
    {
        // Built fresh per call from the same context, so every message of one conversation carries
        // the same text, as the summary requires.
        var sb = new System.Text.StringBuilder();
        // The separator sets the project context apart from the tester's description above it.
        sb.Append("---\n\n");
        // Described in its own words before the tools and procedures, which are all about
        // operating it: a model writing a test has to know what kind of application this is.
        if (context.UiInformation.Length > 0)
        {
            // Headed so the model takes its wording from this text, keeping test steps in the
            // vocabulary the run agent will be given.
            sb.Append(
                "Application under test — this project's UI information (navigation, "
                + "terminology, state indicators, quirks). Use its wording and navigation "
                + "when writing steps, so the test matches what the run agent is told:\n");
            sb.Append(context.UiInformation);
            sb.Append("\n\n");
        }
        // Without this block the model would open every test by launching the app and signing in,
        // duplicating what setup already did.
        if (context.SetupSteps.Length > 0)
        {
            sb.Append(
                "Setup already performed before this test runs — these steps run "
                + "automatically ahead of the test, so ASSUME this state as the starting "
                + "point and do NOT repeat them (don't open the app, sign in, or navigate "
                + "to the starting screen if the setup already did):\n");
            sb.Append(context.SetupSteps);
            sb.Append("\n\n");
        }
        // Always written, even with no procedures, so the model is told plainly there is nothing
        // to reuse rather than left to guess.
        sb.Append("Available procedures");
        if (context.Procedures.Count == 0)
        {
            sb.Append(": none — write the test's steps directly.\n");
        }
        else
        {
            sb.Append(
                " — reuse one by name where it fits (e.g. `login_to_ui[username, password]`) "
                + "rather than re-writing its steps:\n");
            foreach (var procedure in context.Procedures)
            {
                // Each procedure gets its own heading so its name is the handle the model calls it
                // by, as in the bracketed example above.
                sb.Append($"\n### {procedure.Name}\n{procedure.Content}\n");
            }
        }
        sb.Append(
            "\nAvailable tools the run agent can use, besides basic device control "
            + "(clicking, typing, reading the screen, screenshots) which is always available:\n");
        // An empty tools list still prints a line, keeping the rejection rule below meaningful:
        // only basic device control counts.
        if (context.Tools.Count == 0)
        {
            sb.Append("- (only basic device control)\n");
        }
        else
        {
            foreach (var tool in context.Tools)
            {
                // Built-in tools carry no marker; custom ones are tagged so the model can tell
                // project-specific tools apart.
                sb.Append($"- {tool.Name}{(tool.BuiltIn ? "" : " (custom)")} — {tool.Blurb}\n");
            }
        }
        // Repeats the Verify prompt's rejection rule next to the actual list, so the model checks
        // needs against these names.
        sb.Append(
            "\nIf the test would need a capability none of these tools nor basic device "
            + "control provides, reject the request and name the missing tool.\n");
        return sb.ToString();
    }
}
