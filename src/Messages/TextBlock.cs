namespace BridaVan.Messages;

/// <summary>Plain text.</summary>
public sealed record TextBlock : ContentBlock
{
    public required string Text { get; init; }
}
