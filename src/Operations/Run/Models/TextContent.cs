namespace BridaVan.Operations.Run.Models;

/// <summary>Plain text: the agent's narration, or a system message.</summary>
public sealed record TextContent(string Text);
