namespace BridaVan.Operations.Run.Models;

/// <summary>The tools a target offered.</summary>
public sealed record ToolListItem(string? Target, IReadOnlyList<string> Tools) : IBlockItem;
