using BridaVan.Projects.Extending;

namespace BridaVan.McpServer.Tools;

/// <summary>A project's settings: the settings file and the connections in it.</summary>
public sealed record ProjectSettingsRead(
    IReadOnlyList<ProjectSetting> Settings,
    IReadOnlyList<McpServerEntry> McpServers,
    IReadOnlyList<StoreToolEntry> StoreTools);
