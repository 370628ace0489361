namespace BridaVan.Messages;

/// <summary>A document (a PDF), with an optional title.</summary>
public sealed record DocumentBlock : ContentBlock
{
    public required DocumentSource Source { get; init; }

    public string? Title { get; init; }
}
