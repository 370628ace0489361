namespace BridaVan.Operations.Run.Models;

/// <summary>What the agent said.</summary>
public sealed record NarrationItem(string Text, bool Predicted) : IBlockItem;
