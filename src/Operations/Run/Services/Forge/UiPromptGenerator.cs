using System.Linq;
using BridaVan.Messages;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Helps a tester author a project's UI Information prompt — a Markdown prompt that
/// describes the application's UI to the automation agent. It works in two passes:
/// first it <em>verifies</em> a bullet-point description, optionally backed by
/// screenshots, and either deems it <c>ready</c> or asks for the few things that are
/// <c>missing</c>; then it <em>generates</em> the section from the description, the
/// screenshots, and any answers the tester gave.
/// </summary>
/// <remarks>
/// The screenshots and any narrated recording are carried in the attachments of
/// <see cref="UiPromptRequest"/>; the model calls go through <see cref="ForgeExchange"/>.
/// </remarks>
public sealed class UiPromptGenerator : IUiPromptGenerator
{
    /// <summary>
    /// Agent tasks are never offered, as for tests: the section is written straight from the
    /// conversation.
    /// </summary>
    readonly ForgeExchange _exchange;

    // System prompt for the Verify step: read the bullets (and optional screenshots), decide
    // whether there is enough to write a useful section, and if not ask for exactly what's missing.
    const string VerifySystem = """
        You help a QA tester write a "UI Information" prompt: a Markdown description
        of an application's user interface that teaches an automation agent what the
        screens contain and how to operate them. You are given a bullet-point
        description and, usually, screenshots; the description may come alone. The tester may also give a narrated screen
        recording, as timestamped keyframes and a voiceover transcript: treat its
        keyframes as screenshots and the narration as part of the description.
        
        Default to "ready". The screenshots, when given, carry most of the
        information; without them, the description is the source — you only
        need enough to write a useful, mostly-accurate UI section, not an exhaustive
        one. Ask for more ONLY when there is a genuine, important gap that would make
        the section wrong or misleading (e.g. a core flow you cannot see at all, or
        an ambiguity you can't resolve from the images). Do NOT ask for
        nice-to-haves, polish, or detail you could reasonably infer from the
        screenshots. When unsure, choose "ready".
        
        This may be a continuing conversation: earlier turns are your own questions
        and the tester's answers. Fold every answer in and NEVER repeat a question
        that has already been answered.

        The section you write next must be FULLY FINISHED — you may not leave any
        placeholder (no "FILL IN", no "TODO", no bracketed blanks). So if an
        essential detail is genuinely missing and cannot be seen in the screenshots
        (for example the application's name, or the purpose of a core screen), ask
        for it now via needs_more_info — that is the only place to secure it.

        Reply with ONLY a JSON object, no prose, no code fence:
        {
          "status": "ready" | "needs_more_info",
          "understanding": "<your current understanding of the UI, in prose>",
          "missing": "<if needs_more_info: a bullet list, ONE item per line each starting with '- ', of the few things the tester must add; else empty>"
        }
        """;

    // System prompt for the Generate step: write the UI Information section.
    const string GenerateSystem = """
        You write a "UI Information" section in Markdown for a QA automation agent.
        Describe the screens, key elements, states, and how to navigate — concise,
        factual, grounded in the screenshots, keyframes and voiceover when given, and the description. Output ONLY the
        Markdown for this one section (start with a "## <Screen/area name>"
        heading). No code fences, no commentary.

        Earlier turns are the conversation in which the section was specified: honour
        every answer the tester gave.

        The section MUST be fully finished and self-contained. NEVER emit
        placeholders of any kind — no "FILL IN", no "TODO", no "e.g. …" stand-ins,
        no bracketed blanks like [name], no "<describe …>". Write concrete content
        grounded in the screenshots and description. If some detail is genuinely
        unknown, simply omit it — do not leave a placeholder for it. (The Verify
        step already secured every essential detail, so nothing essential should be
        missing here.)
        """;

    /// <summary>
    /// Same exchange setup as the test generator; only the prompts and the conversation shape
    /// differ.
    /// </summary>
    public UiPromptGenerator(IForgeModelClient client, ModelPricingResolver pricing)
    {
        _exchange = new ForgeExchange(client, pricing, ForgeExchange.AgentTasks.NotOffered);
    }

    /// <inheritdoc />
    public Task<ForgeVerdict> VerifyAsync(UiPromptRequest request, CancellationToken cancellationToken = default) =>
        _exchange.VerifyAsync(
            Conversation(request, "Assess whether the screenshots (if any) + description suffice to write the UI section."),
            VerifySystem,
            cancellationToken);

    /// <inheritdoc />
    public async Task<GeneratedUiSection> GenerateSectionAsync(
        UiPromptRequest request, CancellationToken cancellationToken = default)
    {
        // No output budget is requested here.
        var (reply, cost) = await _exchange.CompleteAsync(
            Conversation(request, "Now write the UI Information section."), GenerateSystem, maxTokens: null, cancellationToken: cancellationToken);

        // The reply is not checked for truncation here, unlike a generated test, so whatever text
        // came back is stripped of a fence and returned.
        return new GeneratedUiSection(ForgeParsing.StripCodeFence(reply.Text).Trim(), cost);
    }

    /// <summary>
    /// The conversation for one call: the description and the tester's screenshots — a
    /// narrated recording's keyframes and voiceover, when given — once as the opening
    /// message, then the conversation so far, then <paramref name="closing"/>.
    /// </summary>
    static List<Message> Conversation(UiPromptRequest request, string closing)
    {
        // The recording's keyframes become blocks and its transcript becomes text; plain image
        // attachments are handled separately below.
        var (meetingBlocks, meetingText) = ForgeVideoPrompt.Of(request.Attachments);
        var blocks = new List<ContentBlock>();
        // Screenshots go before the recording's keyframes, so still images come first in the
        // opening message whatever order they were attached in.
        blocks.AddRange(request.Attachments.OfType<ImageAttachment>().Select(a => ForgeParsing.ImageBlockOf(a.Image)));
        blocks.AddRange(meetingBlocks);
        // The transcript is appended after the bullet description, so the tester's own words lead
        // the opening text.
        return ForgeExchange.Conversation(
            blocks, ForgeVideoPrompt.Append(OpeningInstruction(request.Description), meetingText), request.Rounds, closing);
    }

    /// <summary>
    /// The heading names bullet points even if the description is prose or empty; the model is
    /// still told what the text is meant to be.
    /// </summary>
    static string OpeningInstruction(string description) =>
        $"Description of the UI (bullet points):\n{description}";
}
