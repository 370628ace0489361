namespace BridaVan.McpServer.Tools;

/// <summary>
/// A document write_document wrote: its path, and the Revision a later write of it passes back.
/// </summary>
public sealed record DocumentWritten(
    string Path,
    string Revision);
