using BridaVan.Shared.Mcp;

namespace BridaVan.Desktop.Core.Mcp.Clients;

/// <summary>The arguments a client's tool takes to add BridaVan's server (for an entry) and to remove it.</summary>
public sealed class ClientCommands(Func<McpEntry, IReadOnlyList<string>> add, IReadOnlyList<string> remove)
{
    public IReadOnlyList<string> Add(McpEntry entry) => add(entry);

    public IReadOnlyList<string> Remove => remove;
}
