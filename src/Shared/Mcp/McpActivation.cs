namespace BridaVan.Shared.Mcp;

/// <summary>
/// One step of client activation, ready to show. Not an exception: an exception reaching a
/// button handler fails silently.
/// </summary>
public sealed record McpActivation(bool Done, string Message, string? Link = null);
