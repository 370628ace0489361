namespace BridaVan.Messages;

/// <summary>An audio clip.</summary>
public sealed record AudioBlock : ContentBlock
{
    public required AudioSource Source { get; init; }
}
