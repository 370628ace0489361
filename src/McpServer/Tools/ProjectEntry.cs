namespace BridaVan.McpServer.Tools;

/// <summary>
/// A file entry pairing its Path with the Source it came from.
/// </summary>
public sealed record ProjectEntry(
    string Path,
    string Source);
