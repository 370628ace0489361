namespace BridaVan.Operations.Run.Models;

/// <summary>What a tool answered, in the fields the log shows: success, error, text, images and what the computer tools
/// report (windows, displays, processes, ids, the mouse button and position).</summary>
public sealed record ToolOutput
{
    public bool? Ok { get; init; }
    public ToolError? Error { get; init; }
    public string? Text { get; init; }
    public IReadOnlyList<string>? Images { get; init; }
    public IReadOnlyList<WindowInfo>? Windows { get; init; }
    public IReadOnlyList<DisplayInfo>? Displays { get; init; }
    public IReadOnlyList<ProcessInfo>? Processes { get; init; }
    public string? DisplayId { get; init; }
    public string? WindowId { get; init; }
    public string? ProcessId { get; init; }
    public string? Button { get; init; }
    public int? X { get; init; }
    public int? Y { get; init; }
}

/// <summary>The error a tool raised.</summary>
public sealed record ToolError(string Type, string Message, string? Stack = null);
