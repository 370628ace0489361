using BridaVan.Tools;

namespace BridaVan.Models;

/// <summary>
/// A change to the tool catalog: tool names removed and tool definitions added.
/// </summary>
public sealed record ToolChange(
    int Before,
    IReadOnlyList<string> Removed,
    IReadOnlyList<ToolDefinition> Added);
