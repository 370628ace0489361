namespace BridaVan.McpServer.Tools;

#region GetDocumentResults

/// <summary>
/// Revision is nullable; HasUnsavedChanges flags text that may differ from storage.
/// </summary>
public sealed record DocumentRead(
    string Path,
    string Text,
    string? Revision,
    bool HasUnsavedChanges);

#endregion
