using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine.InFlightGuidance;

/// <summary>
/// The engine's stuck-detector: hands the run's recorded trace to the vlm judge and reports whether the
/// run is still on track. Substantiates the last unimplemented mid-operation hook
/// (<em>Chapter 07 · Autonomous Execution — Interaction Orchestration</em>) as a small verdict call —
/// the engine sits above the orchestration tier and makes its own vlm call, exactly as the offing
/// detector does, rather than reaching into
/// <see cref="OrchestratedComputerTool"/>'s private chaining loop. The conversation itself runs on
/// langbind's shared serialized executor the same way; this type only decides <em>whether</em> and
/// <em>what</em> to contribute, never how the conversation turns.
/// </summary>
/// <remarks>
/// <para>
/// The judge call is a single request/response through the client's configured vlm provider — the same
/// provider and credentials the agent itself consults (<c>GET /providers</c>), a deliberately small
/// single-purpose call at call time, exactly as
/// <see cref="FlakeAssessment.OffingOutFlakeDetector.AssessAsync"/> consults it from the engine's
/// layer. No second provider configures, rotates or gets billed; the judge's job is to compare the
/// test objective against what the trace and its most recent screenshots show happening.
/// </para>
/// <para>
/// Fail-safe throughout: any failure — the call throws, the provider times out, the verdict cannot be
/// parsed — means "no mid-run message this time", recorded and journaled, never fatal; the run is never
/// aborted or altered by a failed judge (<see cref="Record.Operation.InFlightGuidance"/> owns that
/// log-and-continue discipline).
/// </para>
/// </remarks>
public sealed class InFlightGuide
{
    /// <summary>
    /// The judge's system prompt — its contract. Server-owned, visibility-exception clean: it reaches
    /// no client; nothing about its content is recorded beyond the batch's feature flag.
    /// </summary>
    public const string SystemPromptText =
        """
        You are an independent reviewer watching an AI agent execute a UI-automation test. You are given the test the agent is conducting and a truncated trace of its recent steps. Judge ONE thing: is the run still on track toward completing the test's objective, or has it drifted off-task, started looping, or gotten stuck?
        You do not control the agent's tools. Your only lever is an optional short message delivered to the agent as if from the operator. Send a message ONLY when the run is off track — to refocus it on the objective or break it out of a loop. When the run looks healthy, send nothing.
        You have no bias toward intervening: a run progressing normally needs no message.
        You are also given the most recent screenshots from the run, attached as images (oldest to newest). Use them to catch what the text cannot show: if the screen does not change across steps — or a value keeps oscillating around the target — while the agent keeps acting, the run is stuck in a loop. NEVER tell the agent to retry the same action or 'try again' — that is what keeps it looping; either point it at a clearly different approach, or, if none is left, treat the run as unable to succeed.
        There is a separate, decisive signal: "cannotSucceed". Set it to true when the run can no longer reach its objective — it is stuck in a loop with no remaining approach, the same screen keeps recurring, or the objective is plainly impossible on this screen. When you set it, you do NOT need to phrase what to do — the system will tell the agent to stop and record the test. Just give a one-sentence rationale naming the concrete reason (e.g. 'the value is stuck at 64 across the last five screenshots'). Set cannotSucceed to false while the run still has a real path forward.
        Respond with ONLY a JSON object: {"onTrack":bool,"cannotSucceed":bool,"message":string|null,"rationale":string}. Set "message" to null when onTrack is true or when cannotSucceed is true (the system supplies the stop directive in that case). Keep "message" short and directive, and "rationale" to one sentence.
        """;

    /// <summary>Token budget for the judge's reply — a small JSON object, likely smaller than the system critique.</summary>
    const int MaxOutputTokens = 2048;

    /// <summary>
    /// How many of the most recent trace screenshots ride along with the judge — the "staring at the
    /// screen" half of the live UI trace. The judgment is relative
    /// (is this still changing?), so the tail suffices and vlm cost stays bounded: the final screen
    /// plus a few before it.
    /// </summary>
    const int MaxRecentScreenshots = 5;

    /// <summary>
    /// Assesses the recorded trace against the test the agent is conducting and returns the verdict
    /// (plus the call's usage, for the phase's summary), along with the judge's raw reply — the
    /// directive and its rationale as this guide's verdict rendered them, for the phase's
    /// <c>result.json</c> and, when a contribution fires mid-turn, for persisting the reply that
    /// drove it. Assessment only — whether (and how) the returned verdict feeds back into the current turn
    /// is the caller's decision
    /// (<c>GuidedOrchestratedComputerAgent</c> decides: <c>onTrack</c> ⇒ continue, otherwise stop and
    /// return the message as a guidance-request turn). Throws when the provider call fails
    /// (cancellation, transport); a reply that cannot be parsed yields a <c>null</c> verdict.
    /// </summary>
    public async Task<InFlightGuidanceResult> GuideAsync(
        string testDefinition,
        IReadOnlyList<Message> trace,
        IVlmProvider provider,
        CancellationToken cancellationToken = default)
    {
        // Images are gathered before the prompt is built so that the prompt can state how many
        // screenshots follow. Without that count, the prompt's screenshot section would be left
        // out.
        var screenshots = CollectRecentImages(trace, MaxRecentScreenshots);
        List<ContentBlock> content =
        [
            new TextBlock
            {
                // The text block comes first and the images are appended after it. This matches
                // the prompt's wording, "attached below as images, oldest → newest".
                Text = BuildPrompt(testDefinition, trace, screenshots.Count)
            }
        ];
        // The screenshots keep trace order, oldest first, as CollectRecentImages returns them.
        content.AddRange(screenshots);

        // Provider failures such as cancellation or transport errors propagate from here uncaught.
        // Only an unparsable reply is turned into a null verdict, inside Parse.
        var reply = await provider.CreateMessageAsync(
            new CreateMessageRequest
            {
                Messages =
                [
                    new Message
                    {
                        Role = MessageRole.User,
                        Content = content
                    }
                ],
                System = new SystemPrompt
                {
                    Prompt = SystemPromptText
                },
                MaxTokens = MaxOutputTokens
            },
            cancellationToken).ConfigureAwait(false);
        // Only text blocks form the reply body. Any other block kind the provider returns is
        // dropped, and several text blocks are joined with no separator.
        var body = string.Concat(reply.Content.OfType<TextBlock>().Select(b => b.Text));
        // The raw body is kept alongside the parsed verdict, so the exact reply can be persisted
        // even when Parse finds nothing usable.
        return new InFlightGuidanceResult(Parse(body), body, reply.Usage);
    }

    /// <summary>
    /// Renders the trace into a readable, truncated transcript for the judge. Exposed as <c>internal</c> for unit tests.
    /// </summary>
    internal static string BuildPrompt(string testDefinition, IReadOnlyList<Message> trace, int recentScreenshotCount = 0)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("## Test the agent is conducting");
        // A blank or whitespace-only definition is replaced with an explicit placeholder. This
        // keeps the section heading from standing above an empty line.
        sb.AppendLine(string.IsNullOrWhiteSpace(testDefinition) ? "(not provided)" : testDefinition.Trim());
        sb.AppendLine();
        sb.AppendLine("## Recent trace (truncated, oldest first)");
        // An empty trace still gets a line under its heading. The foreach below then adds nothing.
        if (trace.Count == 0)
        {
            sb.AppendLine("(no steps yet)");
        }
        foreach (var message in trace)
        {
            sb.AppendLine(RenderMessage(message));
        }
        // The default of 0 leaves the screenshot section out entirely. The unit tests can
        // therefore build a prompt with no images attached.
        if (recentScreenshotCount > 0)
        {
            sb.AppendLine();
            sb.Append(
                    "## Most recent screenshots (" + recentScreenshotCount +
                    " attached below as images, oldest → newest)")
                .AppendLine();
            sb.AppendLine(
                "These are the actual screens the agent most recently saw. Compare them across steps: a "
                + "screen that isn't changing (or a value oscillating around the target) while the agent "
                + "keeps acting means it's stuck in a loop.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The most recent up to <paramref name="max"/> images in the trace (tool results' images included),
    /// in trace order, oldest first.
    /// </summary>
    static List<ImageBlock> CollectRecentImages(IReadOnlyList<Message> trace, int max)
    {
        // Top-level images and images nested inside tool results are collected into one list in
        // encounter order. This is why a screenshot returned by a tool counts as recent.
        var all = new List<ImageBlock>();
        foreach (var message in trace)
        {
            foreach (var block in message.Content)
            {
                switch (block)
                {
                    case ImageBlock image:
                        all.Add(image);
                        break;
                    // Only images directly inside a tool result are taken. Its text content is
                    // rendered by RenderMessage instead.
                    case ToolResultBlock toolResult:
                        all.AddRange(toolResult.Content.OfType<ImageBlock>());
                        break;
                }
            }
        }

        // Only the tail is kept. For example, with 8 images and max 5, GetRange(3, 5) keeps
        // indices 3 through 7, the newest five, still oldest first.
        return all.Count <= max ? all : all.GetRange(all.Count - max, max);
    }

    static string RenderMessage(Message message)
    {
        // Images and thinking become short placeholders, so the transcript stays text-only. The
        // actual pixels reach the judge only through the attached tail. Unknown block kinds fall
        // back to their type name.
        var parts = message.Content.Select(block => block switch
        {
            TextBlock text => text.Text,
            ToolUseBlock use => $"[tool_use] {use.Name}({use.Input.ToJsonString()})",
            ToolResultBlock result => $"[tool_result{(result.IsError ? " error" : "")}] " +
                                      string.Concat(result.Content.OfType<TextBlock>().Select(b => b.Text)),
            ImageBlock => "[screenshot]",
            ThinkingBlock => "[thinking]",
            _ => "[" + block.GetType().Name + "]"
        });

        // The blocks of one message are joined by newlines and prefixed with the role. Each
        // message therefore reads as one labelled entry in the transcript.
        return $"{message.Role}: {string.Join("\n", parts)}";
    }

    /// <summary>
    /// Extracts the first JSON object from the judge's reply and reads the <c>onTrack</c> and
    /// <c>cannotSucceed</c> flags, the optional <c>message</c> and the <c>rationale</c> out of it.
    /// Anything else — no JSON, malformed JSON, not an object, neither flag readable — is null, which
    /// the caller treats as fail-safe "keep going".
    /// </summary>
    static GuidanceVerdict? Parse(string text)
    {
        // No JSON object → null (fail-safe "keep going", which the caller must not confuse with
        // "the run is on track" – a deliberate explicit verdict).
        if (ExtractJsonObject(text) is not { } root)
        {
            return null;
        }

        // A run that cannot succeed supersedes whatever else the reply says — any "message" alongside
        // it is suppressed (the canonical stop directive is the contribution).
        var (onTrack, cannotSucceed) = ReadFlags(root);
        // A reply whose only readable flag is cannotSucceed: true is still a verdict. Null is
        // returned only when onTrack is missing or unreadable and cannotSucceed is false.
        if (!onTrack.HasValue && !cannotSucceed)
        {
            return null;
        }

        // A missing, non-string or blank rationale becomes an empty string, because
        // GuidanceVerdict requires a non-null Rationale.
        var rationale = Trimmed(GetString(root, "rationale")) ?? "";
        // This is checked before onTrack, so a reply carrying
        // {"onTrack":true,"cannotSucceed":true} yields OnTrack false. Any message in that reply is
        // discarded.
        if (cannotSucceed)
        {
            return new GuidanceVerdict(OnTrack: false, null, rationale, CannotSucceed: true);
        }
        // This is reached only when cannotSucceed is false. The guard above then guarantees
        // onTrack has a value, so the null-forgiving operator cannot throw.
        if (onTrack!.Value)
        {
            // An on-track verdict never carries a message, even if the judge supplied one.
            return new GuidanceVerdict(OnTrack: true, null, rationale);
        }
        // An off-track verdict may still have a null message when the judge sent none or sent only
        // whitespace.
        var message = Trimmed(GetString(root, "message"));
        return new GuidanceVerdict(OnTrack: false, message, rationale);
    }

    /// <summary>
    /// The readable words accepted for the judge's flags when they arrive as strings. Keys are the
    /// words' lowercase forms (the word is trimmed and lowercased before lookup).
    /// </summary>
    static readonly Dictionary<string, bool> BoolWords = new(StringComparer.Ordinal)
    {
        ["true"] = true,
        ["yes"] = true,
        ["on track"] = true,
        ["on_track"] = true,
        ["ontrack"] = true,
        ["false"] = false,
        ["no"] = false,
        ["off track"] = false,
        ["off_track"] = false,
        ["offtrack"] = false
    };

    /// <summary>
    /// Reads the verdict's two flags off the same reply: <c>onTrack</c> (<c>null</c> when absent or
    /// unreadable) and <c>cannotSucceed</c> (false when absent or unreadable). Accepts both the
    /// camelCase field names the prompt asks for and their snake_case form, each as a JSON boolean
    /// or as a readable word from <see cref="BoolWords"/>.
    /// </summary>
    static (bool? OnTrack, bool CannotSucceed) ReadFlags(System.Text.Json.JsonElement root)
    {
        // The camelCase name takes precedence. snake_case is consulted only when the camelCase
        // field is absent or unreadable, for example a number or an unknown word.
        var onTrack = ReadBool(root, "onTrack") ?? ReadBool(root, "on_track");
        // An absent or unreadable cannotSucceed defaults to false, so a stop is only ever
        // triggered by an explicit true.
        var cannotSucceed = ReadBool(root, "cannotSucceed") ?? ReadBool(root, "cannot_succeed") ?? false;
        return (onTrack, cannotSucceed);
    }

    static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Reads a named JSON flag (a JSON boolean, or a readable word via <see cref="BoolWords"/>), if present and readable.</summary>
    static bool? ReadBool(System.Text.Json.JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var prop))
        {
            return null;
        }

        // A JSON number, null, object or array gives no flag value. Only true/false literals and
        // the words in BoolWords are accepted.
        return prop.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.String => ParseBoolWord(prop.GetString()),
            _ => null
        };
    }

    /// <summary>
    /// The readable boolean words the reply uses for the judge's flags ("true"/"yes"/"on track" and
    /// the false counterparts, case-insensitive); <c>null</c> when the text names neither.
    /// </summary>
    static bool? ParseBoolWord(string? word) =>
        word is not null && BoolWords.TryGetValue(word.Trim().ToLowerInvariant(), out var value) ? value : null;

    static string? GetString(System.Text.Json.JsonElement element, string name) =>
        element.TryGetProperty(name, out var prop) && prop.ValueKind == System.Text.Json.JsonValueKind.String
            ? prop.GetString()
            : null;

    /// <summary>
    /// Extracts the first JSON object from raw text by scanning for balanced braces (tracking string
    /// literals and escapes) — enough to cut a reply out of surrounding chatter without a full parser
    /// mode — and parses just that span. Returns the object, or null when there is none / it doesn't parse.
    /// </summary>
    static System.Text.Json.JsonElement? ExtractJsonObject(string text)
    {
        // The scan starts at the first '{'. Any chatter before it, such as "Here is my verdict:",
        // is skipped.
        var start = text.IndexOf('{');
        if (start < 0)
        {
            return null;
        }

        // depth counts open braces outside strings, and the object ends when depth returns to 0.
        // For example, in {"a":{"b":1}} the final '}' takes depth from 1 to 0.
        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            // Braces inside string values, such as a rationale containing "{", are not counted.
            // String handling is delegated to StepInString.
            if (inString)
            {
                StepInString(c, ref inString, ref escaped);
                continue;
            }
            if (c == '"')
            {
                inString = true;
            }
            else if (c == '{')
            {
                depth++;
            }
            else if (c == '}' && --depth == 0)
            {
                // Only the first balanced object is parsed. Anything after it, including a second
                // JSON object, is ignored.
                return TryParseObject(text[start..(i + 1)]);
            }
        }

        // The text ran out before the braces balanced, as in a truncated reply, so there is no
        // object.
        return null;
    }

    static void StepInString(char c, ref bool inString, ref bool escaped)
    {
        // The character after a backslash is consumed without effect. This way \" does not close
        // the string and \\ does not escape the following quote.
        if (escaped)
        {
            escaped = false;
        }
        else if (c == '\\')
        {
            escaped = true;
        }
        else if (c == '"')
        {
            inString = false;
        }
    }

    /// <summary>Parses a balanced-brace span and returns it as a cloned root object, or null if it isn't valid JSON (or isn't an object).</summary>
    static System.Text.Json.JsonElement? TryParseObject(string json)
    {
        try
        {
            // The document is disposed at the end of this scope, so the returned element must be a
            // clone to remain usable afterward.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A span that parses but is not an object yields null, the same as malformed JSON.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JsonException is caught. Malformed JSON never escapes Parse, and it becomes the
            // fail-safe null verdict.
            return null;
        }
    }
}
