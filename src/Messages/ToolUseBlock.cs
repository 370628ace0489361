using System.Text.Json.Nodes;

namespace BridaVan.Messages;

/// <summary>A tool call the model asks for.</summary>
public sealed record ToolUseBlock : ContentBlock
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public JsonObject Input { get; set; } = new();

    /// <summary>Provider data that must be echoed back with the call (Gemini thought signatures).</summary>
    public JsonObject? ExtraContent { get; set; }

    /// <summary>A readable form of the step, kept in cached trajectories.</summary>
    public string? VisualRepresentation { get; set; }
}
