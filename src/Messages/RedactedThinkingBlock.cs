namespace BridaVan.Messages;

/// <summary>Reasoning the provider hands back encrypted.</summary>
public sealed record RedactedThinkingBlock : ContentBlock
{
    public string Data { get; init; } = "";
}
