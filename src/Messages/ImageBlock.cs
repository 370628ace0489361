namespace BridaVan.Messages;

/// <summary>An image, inline (base64) or by URL.</summary>
public sealed record ImageBlock : ContentBlock
{
    public required ImageSource Source { get; init; }
}
