namespace BridaVan.Operations.Run.Models;

/// <summary>Tool calls in a row that went well, shown as one chain.</summary>
public sealed record FlowItem(IReadOnlyList<ChipItem> Steps) : IBlockItem;
