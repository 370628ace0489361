namespace BridaVan.Operations.Run.Models;

/// <summary>A notice of the run.</summary>
public sealed record SystemNoticeItem(string Text, SystemNoticeKind Kind) : IBlockItem;
