using BridaVan.Shared.Mcp;

namespace BridaVan.Desktop.Core.Mcp.Files;

/// <summary>
/// Contract for one configuration file that holds tool-server entries; each implementation is bound
/// to a single file path.
/// </summary>
public interface IMcpFile {
    string Path { get; }
    string Command();
    void Write(McpEntry entry);
    void Remove();
}
