namespace BridaVan.Operations.Run.Models;

/// <summary>A tool's answer to a call, by the call's id when it has one.</summary>
public sealed record ToolResultContent(string Name, ToolOutput? Output, string? ToolUseId);
