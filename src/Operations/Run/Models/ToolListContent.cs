namespace BridaVan.Operations.Run.Models;

/// <summary>The tools a target offered the agent.</summary>
public sealed record ToolListContent(string? Target, IReadOnlyList<string> Tools);
