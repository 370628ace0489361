namespace BridaVan.Messages;

/// <summary>The result of a tool call, answering the <see cref="ToolUseBlock"/> with <see cref="ToolUseId"/>.</summary>
public sealed record ToolResultBlock : ContentBlock
{
    public required string ToolUseId { get; init; }

    public IReadOnlyList<ContentBlock> Content { get; init; } = [];

    public bool IsError { get; init; }
}
