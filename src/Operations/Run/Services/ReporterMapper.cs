using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Models;

namespace BridaVan.Operations.Run.Services;

/// <summary>
/// Reads a run's conversation rows (as <see cref="RunLogBuffer"/> writes them, live or saved in
/// conversation.json) into the rows the conversation log groups and shows.
/// </summary>
public static class ReporterMapper
{
    /// <param name="messages">The run's rows, oldest first.</param>
    /// <param name="verdictOf">The wire status recorded for a test file, or null when none is known.</param>
    public static IReadOnlyList<ConversationMessage> ToConvoLog(IReadOnlyList<ChatMessage> messages, Func<string, string?> verdictOf)
    {
        var rows = new List<ConversationMessage>();
        // Maps tool-use ids to tool names as uses are read, so a later result row can name its
        // tool.
        var toolNames = new Dictionary<string, string>(StringComparer.Ordinal);
        // The act opened last: its system prompt and the test it belongs to arrive after it.
        int? openAct = null;
        foreach (var m in messages)
        {
            switch (m.Role)
            {
                case "User":
                    // Each user row opens a new act; the system prompt and phase end that follow
                    // attach to it.
                    openAct = rows.Count;
                    rows.Add(new ConversationMessage(Role.User, new ActContent(Goal(m), null, null, null)));
                    break;
                // Case order matters: a system prompt with no open act falls through to the later
                // "system_prompt" case and is dropped.
                case "system_prompt" when openAct is { } i && rows[i].Content is ActContent act:
                    rows[i] = rows[i] with { Content = act with { SystemPrompt = Text(m.Content) } };
                    break;
                case "phase":
                    rows.Add(new ConversationMessage(Role.TestFramework, new TextContent(m.AsText())));
                    break;
                case "phase_end":
                    // Only the first phase end carrying a file sets the act's source, and later
                    // ones leave it. A null verdict still counts as set.
                    if (openAct is { } a && rows[a].Content is ActContent opened && opened.Source is null
                        && Field(m.Content, "file") is { Length: > 0 } file)
                    {
                        rows[a] = rows[a] with { Content = opened with { Source = new ActSource(verdictOf(file)) } };
                    }

                    // The phase end is shown as its own row whether or not it set the source.
                    rows.Add(new ConversationMessage(Role.TestFramework, new TextContent(m.AsText())));
                    break;
                case "AgentSpeaker":
                    AddAgentMessage(rows, m, toolNames);
                    break;
                case "error":
                    rows.Add(new ConversationMessage(Role.System, new TextContent(Text(m.Content))));
                    break;
                case "stage" or "stage_end":
                    rows.Add(new ConversationMessage(Role.System, new NoticeContent(Text(m.Content), true)));
                    break;
                case "surface_tools":
                    // Content that is not an array gives an empty tool list, and null entries
                    // become empty names.
                    rows.Add(new ConversationMessage(Role.System, new ToolListContent(m.Target,
                        m.Content.ValueKind == JsonValueKind.Array ? [.. m.Content.EnumerateArray().Select(t => t.GetString() ?? "")] : [])));
                    break;
                case "guidance":
                    // A missing step reads 0, onTrack stays null unless it is a boolean, and a
                    // missing rationale reads as empty.
                    rows.Add(new ConversationMessage(Role.System, new GuidanceContent(
                        m.Content.TryGetProperty("step", out var step) && step.ValueKind == JsonValueKind.Number ? step.GetInt32() : 0,
                        m.Content.TryGetProperty("onTrack", out var on) && on.ValueKind is JsonValueKind.True or JsonValueKind.False ? on.GetBoolean() : null,
                        Field(m.Content, "message"),
                        Field(m.Content, "rationale") ?? "",
                        Field(m.Content, "error"))));
                    break;
                case "system_prompt":
                // Surface screenshots get no row. Other screenshots fall to the default notice.
                case "screenshot" when SurfaceRows.IsSurface(m):
                    break;
                default:
                    // Notices, truncation summaries and the surface's own rows (as their finding, where one is stated).
                    rows.Add(new ConversationMessage(Role.System, new NoticeContent(SurfaceRows.Finding(m) ?? m.AsText(), false)));
                    break;
            }
        }

        return rows;
    }

    /// <summary>The agent's turn: its narration and tool calls, or (a user turn) the tools' results.</summary>
    private static void AddAgentMessage(List<ConversationMessage> rows, ChatMessage m, Dictionary<string, string> toolNames)
    {
        Message? message;
        try
        {
            message = m.Content.Deserialize(BridaVanJsonContext.Default.Message);
        }
        catch (JsonException)
        {
            // Content that isn't a valid message is shown as plain agent text below.
            message = null;
        }

        if (message is null)
        {
            rows.Add(new ConversationMessage(Role.AgentSpeaker, new TextContent(m.AsText())));
            return;
        }

        foreach (var block in message.Content)
        {
            switch (block)
            {
                // Empty text blocks add no row.
                case TextBlock { Text.Length: > 0 } text:
                    rows.Add(new ConversationMessage(Role.AgentSpeaker, new TextContent(text.Text)));
                    break;
                case ToolUseBlock use:
                    // A repeated id takes the newest name.
                    toolNames[use.Id] = use.Name;
                    rows.Add(new ConversationMessage(Role.AgentSpeaker,
                        new Models.ToolUseContent(use.Name, Input(use.Input), use.Id.Length > 0 ? use.Id : null)));
                    break;
                case ToolResultBlock result:
                    rows.Add(new ConversationMessage(Role.AgentOS, new Models.ToolResultContent(
                        toolNames.GetValueOrDefault(result.ToolUseId, ""), Output(result), result.ToolUseId)));
                    break;
            }
        }
    }

    private static ToolOutput Output(ToolResultBlock result)
    {
        // Text blocks are joined by newlines. The same text is the error message when the result
        // is an error.
        var text = string.Join("\n", result.Content.OfType<TextBlock>().Select(t => t.Text));
        // Only base64 images are kept; images from other sources are dropped.
        var images = result.Content.OfType<ImageBlock>().Select(i => i.Source).OfType<Base64ImageSource>().Select(s => s.Data).ToList();
        return new ToolOutput
        {
            Ok = !result.IsError,
            Error = result.IsError ? new ToolError("error", text) : null,
            Text = text.Length > 0 ? text : null,
            Images = images.Count > 0 ? images : null,
        };
    }

    /// <summary>
    /// Types are tried in order: string, bool, long, double. So 3 stays a long, 2.5 becomes a
    /// double, and arrays or objects become JSON text.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Input(JsonObject input) =>
        input.ToDictionary(p => p.Key, p => p.Value switch
        {
            null => null,
            JsonValue v when v.TryGetValue<string>(out var s) => s,
            JsonValue v when v.TryGetValue<bool>(out var b) => b,
            JsonValue v when v.TryGetValue<long>(out var l) => l,
            JsonValue v when v.TryGetValue<double>(out var d) => d,
            var node => (object?)node.ToJsonString(),
        });

    /// <summary>The act row reads <c>act: "goal"</c>; the goal is what is between the quotes.</summary>
    private static string Goal(ChatMessage m)
    {
        var text = Text(m.Content);
        const string prefix = "act: ";
        if (text.StartsWith(prefix, StringComparison.Ordinal)) text = text[prefix.Length..];
        // "act: \"Log in\"" gives Log in. The quotes go with or without the prefix, and a lone
        // quote is kept.
        return text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;
    }

    /// <summary>
    /// A string gives its value, null or missing gives empty, and anything else gives its raw JSON.
    /// </summary>
    private static string Text(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => content.GetString() ?? "",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => content.GetRawText(),
    };

    /// <summary>
    /// Null unless the content is an object holding that property as a string.
    /// </summary>
    private static string? Field(JsonElement content, string name) =>
        content.ValueKind == JsonValueKind.Object && content.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
