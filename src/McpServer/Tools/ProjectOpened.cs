namespace BridaVan.McpServer.Tools;

/// <summary>
/// A project create_project or open_project opened: its folder, and whether BridaVan wrote its project files.
/// </summary>
public sealed record ProjectOpened(
    string Path,
    bool SetUp);
