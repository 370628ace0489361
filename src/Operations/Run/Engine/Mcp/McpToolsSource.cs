using BridaVan.Extending;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Mcp;

/// <summary>
/// Connects the project's enabled MCP servers (<see cref="McpToolConnector.ConnectAsync"/>) and hands their tools to the
/// run. <i>Owned</i>: the connections go with the returned tools and are disposed with them.
/// </summary>
public sealed class McpToolsSource : IToolSource {
    /// <summary>
    /// No single stage for the whole source; ConnectAsync reports a stage per server instead.
    /// </summary>
    public string? StageName(ExtendingContext project) => null;

    public async Task<LoadedTools> LoadAsync(ToolSourceRequest request, CancellationToken cancellationToken = default) {
        // The secrets go to each server's environment resolution, and each server's stage is
        // reported to request.Stages.
        var connections = await McpToolConnector.ConnectAsync(request.Project.ProjectRoot, request.Notices, cancellationToken, request.Capabilities.Secrets, request.Stages).ConfigureAwait(false);
        // The connections go with the tools as Owned, and are disposed with them, so the clients
        // stay open while the tools are in use.
        return new(Array.Empty<IReadOnlyList<Tool>>(), connections.Tools) {
            Owned = connections,
        };
    }
}
