namespace BridaVan.Messages;

/// <summary>The model's visible reasoning, with the signature that must be sent back unchanged.</summary>
public sealed record ThinkingBlock : ContentBlock
{
    public string Thinking { get; init; } = "";

    public string? Signature { get; init; }
}
