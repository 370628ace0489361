using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Messages;

namespace BridaVan.Conversations;

/// <summary>
/// Recognition of a speaker switch among a model turn's tool calls, shared by
/// the agent's speaker driver and the handlers that request switches: a tool
/// call whose name begins with
/// <see cref="VlmStepHandler.SwitchHandlerToolPrefix"/> stands for a handoff
/// to <c>speaker_name</c>, with <c>speaker_context</c> passed to the new
/// speaker.
/// </summary>
internal static class SpeakerSwitch
{
    public const string NameKey = "speaker_name";
    public const string ContextKey = "speaker_context";

    /// <summary>
    /// The switch a tool call's input requests, or <c>null</c> when it names
    /// no speaker or carries a <c>speaker_context</c> that is not a JSON
    /// object.
    /// </summary>
    public static Call? Read(JsonObject input)
    {
        var name = Name(input);
        // An empty string is treated as no name at all.
        if (name == null || name.Length == 0)
        {
            return null;
        }

        // A missing key and an explicit JSON null both read as no context; any other non-object
        // value rejects the whole switch instead of dropping the context.
        return input[ContextKey] is null
            ? new Call(name, null)
            : input[ContextKey] is JsonObject context
                ? new Call(name, context)
                : null;
    }

    /// <summary>
    /// Why the requested <c>speaker_name</c> cannot be honored among
    /// <paramref name="speakers"/>, or <c>null</c> when it can. Speaker names
    /// are matched verbatim.
    /// </summary>
    public static string? Problem(JsonObject input, IReadOnlyCollection<string> speakers)
    {
        // Quoted and in the collection's order, for both messages; with no speakers the list is
        // empty.
        var names = string.Join(", ", speakers.Select(speaker => "'" + speaker + "'"));
        var name = Name(input);
        if (name == null || name.Length == 0)
        {
            return $"speaker_name must be the name of a speaker, as a string. The speakers are: {names}.";
        }

        // Ordinal, so names that differ only in case do not match.
        if (!speakers.Contains(name, StringComparer.Ordinal))
        {
            return $"No speaker is named '{name}'. The speakers are: {names}.";
        }

        // A present but non-object context is the same input Read rejects.
        return input[ContextKey] is null or JsonObject
            ? null
            : "speaker_context must be a JSON object, such as {\"trajectory_file\": \"<path>\"}.";
    }

    /// <summary>
    /// The <c>speaker_name</c> argument, or <c>null</c> when there is none (or
    /// it isn't a string).
    /// </summary>
    public static string? Name(JsonObject input) =>
        input[NameKey] is JsonValue value
        && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : null;

    /// <summary>
    /// Only the first switch-tool call in the turn counts; any name that merely starts with the
    /// prefix qualifies.
    /// </summary>
    public static ToolUseBlock? FirstIn(Message message) =>
        message.Content.OfType<ToolUseBlock>()
            .FirstOrDefault(block => block.Name.StartsWith(VlmStepHandler.SwitchHandlerToolPrefix, StringComparison.Ordinal));

    public sealed record Call(string Speaker, JsonObject? Context);
}
