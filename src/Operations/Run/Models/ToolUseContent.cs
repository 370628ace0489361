namespace BridaVan.Operations.Run.Models;

/// <summary>A tool call of the agent, with its input and the id its result answers to.</summary>
public sealed record ToolUseContent(string Name, IReadOnlyDictionary<string, object?> Input, string? ToolUseId);
