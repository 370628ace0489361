using System.IO;
using System.Text;
using System.Text.Json;
using BridaVan.Messages;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Turning a model's answer into a verdict, pricing a call, building user turns and sanitizing
/// generated tool file names. The verdict is one JSON object, fenced or not.
/// </summary>
internal static class ForgeParsing {
    /// <summary>
    /// The words the system prompt names as the verdict's <c>status</c>. An unknown word is not an
    /// error: it reads as <see cref="VerdictStatus.NeedsMoreInfo"/>, and only a verdict with no
    /// status at all falls back to the legacy <c>sufficient</c> flag.
    /// </summary>
    private const string StatusReady = "ready";
    /// <summary>
    /// These strings are both matched when the reply is read and written when a verdict is sent
    /// back, so renaming one changes both directions at once.
    /// </summary>
    private const string StatusRejected = "rejected";
    private const string StatusAgentTask = "agent_task";
    private const string StatusNeedsMoreInfo = "needs_more_info";

    /// <summary>
    /// The model's verdict: a JSON object with the keys
    /// <c>status</c>/<c>understanding</c>/<c>missing</c>/<c>rejection_reason</c>/<c>agent_steps</c>.
    /// Throws when the answer contains no such object at all.
    /// </summary>
    public static (VerdictStatus status, string understanding, string missing,
        string rejectionReason, string agentSteps) ParseVerdict(string modelText)
    {
        // Any text surrounding the object, such as prose or a fence, is ignored; only a reply with
        // no braces at all is rejected here.
        var json = ExtractJsonObject(modelText)
            ?? throw new InvalidOperationException("The model did not return a recognizable verdict.");

        // Text that spans braces but is not valid JSON makes JsonDocument.Parse throw
        // JsonException, which is not caught here.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        return (
            ParseStatus(root),
            GetString(root, "understanding"),
            GetString(root, "missing"),
            GetString(root, "rejection_reason"),
            GetString(root, "agent_steps"));
    }

    /// <summary>
    /// <c>status</c>, or — for a verdict with no status at all — the legacy <c>sufficient</c>
    /// flag. A present but unknown status never falls back.
    /// </summary>
    private static VerdictStatus ParseStatus(JsonElement root) =>
        root.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String
            ? StatusWord(status.GetString())
            : LegacySufficient(root) ? VerdictStatus.Ready : VerdictStatus.NeedsMoreInfo;

    /// <summary>
    /// Exactly the words the system prompt names — case and padding forgiven, nothing else.
    /// Anything unrecognised reads as <see cref="VerdictStatus.NeedsMoreInfo"/>.
    /// </summary>
    private static VerdictStatus StatusWord(string? word) => word?.Trim().ToLowerInvariant() switch {
        StatusReady => VerdictStatus.Ready,
        StatusRejected => VerdictStatus.Rejected,
        StatusAgentTask => VerdictStatus.AgentTask,
        _ => VerdictStatus.NeedsMoreInfo
    };

    /// <summary>
    /// The spelling the wire carries for each step, so the form sent and the form read can never
    /// say different things.
    /// </summary>
    internal static string StatusWord(VerdictStatus status) => status switch {
        VerdictStatus.Ready => StatusReady,
        VerdictStatus.Rejected => StatusRejected,
        VerdictStatus.AgentTask => StatusAgentTask,
        _ => StatusNeedsMoreInfo
    };

    /// <summary>
    /// The retired <c>sufficient</c> flag, read only where no <c>status</c> arrived: a boolean, or
    /// the string <c>"true"</c>/<c>"false"</c>.
    /// </summary>
    private static bool LegacySufficient(JsonElement root) {
        // An absent flag reads as not sufficient, so an object with neither status nor sufficient
        // asks for more information.
        if (!root.TryGetProperty("sufficient", out var sufficient)) return false;
        return sufficient.ValueKind == JsonValueKind.True
            || (sufficient.ValueKind == JsonValueKind.String
                && bool.TryParse(sufficient.GetString(), out var parsed) && parsed);
    }

    /// <summary>
    /// The recorded cost of a call: the reply's own token counts priced at <paramref name="rate"/>,
    /// or no amount when there is no rate.
    /// </summary>
    public static ForgeCost ToCost(ForgeReply reply, ModelRate? rate) =>
        new(reply.InputTokens, reply.OutputTokens,
            rate?.Cost(reply.InputTokens, reply.OutputTokens, reply.CacheWriteTokens, reply.CacheReadTokens),
            reply.ModelLabel);

    /// <summary>Builds the user content of one turn: screenshots then instruction.</summary>
    public static Message UserMessage(IReadOnlyList<UiScreenshot> screenshots, string text) {
        // Sized for every screenshot plus the one instruction block.
        var content = new List<ContentBlock>(screenshots.Count + 1);
        foreach (var shot in screenshots) content.Add(ImageBlockOf(shot));
        content.Add(new TextBlock { Text = text });
        return Message.User([.. content]);
    }

    /// <summary>Builds a text-only user turn.</summary>
    public static Message UserMessage(string text) => Message.User(text);

    /// <summary>Builds the image block for one screenshot, mapping its media type.</summary>
    public static ImageBlock ImageBlockOf(UiScreenshot shot) => new() {
        Source = new Base64ImageSource {
            Data = shot.Base64Data,
            MediaType = MediaTypeOf(shot.MediaType)
        }
    };

    /// <summary>
    /// Sanitizes the model-<i>suggested</i> tool file name into a safe <c>snake_case.cs</c> name:
    /// path part and extension stripped, <c>ColorPicker</c> style names converted to
    /// <c>color_picker.cs</c>, and anything non-alphanumeric replaced with <c>_</c> so the name can
    /// never escape its folder.
    /// </summary>
    public static string SanitizeToolFileName(string suggested) {
        // Stripping the path keeps only the last segment, so "../x/Foo.cs" reduces to "Foo" before
        // the characters are mapped.
        var baseName = Path.GetFileNameWithoutExtension((suggested ?? "").Trim());
        var sb = new StringBuilder(baseName.Length);
        var prevLowerOrDigit = false;
        foreach (var ch in baseName) AppendSanitized(sb, ch, ref prevLowerOrDigit);
        // Trimming removes the one trailing underscore a separator can leave at the end, as in
        // "foo-" becoming "foo".
        var name = sb.ToString().Trim('_');
        if (name.Length == 0) name = "generated_tool";
        // Example: "3d view" becomes "3d_view" and then "tool_3d_view.cs".
        if (char.IsDigit(name[0])) name = "tool_" + name; // C# identifier can't start with a digit
        return name + ".cs";
    }

    /// <summary>
    /// One sanitizer rule: separators end a word (runs collapse to one <c>_</c>, leading ones are
    /// dropped), and a lower/digit→UPPER boundary starts a new word (<c>ColorTool</c> → <c>color_tool</c>).
    /// </summary>
    private static void AppendSanitized(StringBuilder sb, char ch, ref bool prevLowerOrDigit) {
        if (!char.IsLetterOrDigit(ch)) {
            // The sb.Length check drops leading separators; the last-character check collapses a
            // run of separators into one underscore.
            if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
            prevLowerOrDigit = false;
            return;
        }
        // An uppercase letter after another uppercase letter adds no break, so "HTTPServer"
        // becomes "httpserver", while "Color2Picker" becomes "color2_picker".
        if (char.IsUpper(ch) && prevLowerOrDigit && sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        sb.Append(char.ToLowerInvariant(ch));
        // Letters with no case count as neither, so the letter that follows them never starts a
        // new word.
        prevLowerOrDigit = char.IsLower(ch) || char.IsDigit(ch);
    }

    /// <summary>The media type of a tester-uploaded screenshot; PNG when unknown.</summary>
    private static ImageMediaType MediaTypeOf(string? mediaType) => mediaType?.ToLowerInvariant() switch {
        "image/jpeg" or "image/jpg" => ImageMediaType.Jpeg,
        "image/gif" => ImageMediaType.Gif,
        "image/webp" => ImageMediaType.Webp,
        _ => ImageMediaType.Png
    };

    /// <summary>The string value of <paramref name="name"/> on <paramref name="root"/>, or <c>""</c> when absent.</summary>
    private static string GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() ?? ""
            : "";

    /// <summary>
    /// The raw JSON object the model wrote — between the <i>first</i> <c>{</c> and the last
    /// <c>}</c> of <paramref name="text"/>, so a Markdown fence around it never leaks through.
    /// <c>null</c> when there is no object at all.
    /// </summary>
    private static string? ExtractJsonObject(string text) {
        // A null text also returns null here rather than throwing.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // Between the first "{" and the last "}", two separate objects come out as one span that
        // fails to parse as JSON.
        return start < 0 || end <= start ? null : text[start..(end + 1)];
    }

    /// <summary>
    /// A Markdown fence (```<c>lang</c> … <c>```</c>) around the whole text dropped: the text after
    /// the first line and before the last fence is kept, trimmed.
    /// </summary>
    internal static string StripCodeFence(string text) {
        if (!text.StartsWith("```", StringComparison.Ordinal)) return text; // not fenced — verbatim
        var open = text.IndexOf('\n');
        var close = text.LastIndexOf("```", StringComparison.Ordinal);
        // Example: "```cs\ncode\n```" yields "code"; an unterminated "```cs\ncode" is returned as
        // it came because its only fence opens the text.
        if (open < 0 || close <= open) return text; // a one-line fence — nothing to drop
        return text[(open + 1)..close].Trim();
    }
}
