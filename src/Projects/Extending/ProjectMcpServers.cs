using BridaVan.Operations.Run.Engine.Mcp;
using BridaVan.Persistence;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Projects.Extending;

/// <summary>The MCP servers of the project.</summary>
/// <remarks>
/// A header value that reads the mask is written back with the value the edited server already stored for that header.
/// </remarks>
public static class ProjectMcpServers
{
    /// <summary>The transports a server can be given.</summary>
    public static IReadOnlyList<string> Transports { get; } = ["sse", "http"];

    /// <summary>The project's <c>mcp.json</c>.</summary>
    public static McpConfig Read(ProjectRoot root) =>
        McpConfig.Load(root.Path);

    /// <summary>Every server of the project in <c>mcp.json</c>'s order.</summary>
    public static IReadOnlyList<McpServerEntry> List(ProjectRoot root)
    {
        var servers = new List<McpServerEntry>();
        servers.AddRange(Read(root).Servers.Select(McpServerEntry.From));
        return servers;
    }

    /// <summary>Saves the server <paramref name="draft"/> describes, to a new one or over the one it says to change.</summary>
    public static async Task<McpServerConfig> SaveAsync(ProjectRoot root, McpServerDraft draft, CancellationToken cancellationToken = default)
    {
        var mcp = Read(root);
        // Only a draft naming the server it came from edits one; without an original name the save
        // adds a new server.
        var editing = draft.OriginalName is { } original ? Find(mcp, original) : null;
        var read = McpServerForm.Read(draft.Name, draft.Url, draft.Headers, mcp.Servers, editing, draft.IgnoreFailure);
        var server = read.Server ?? throw new ArgumentException(read.Error ?? "The server could not be read.");
        // A transport given in the draft must be one of Transports and is stored lowercased; a
        // missing one or a missing Enabled keeps what the form read.
        server = server with { Transport = draft.Transport is { } transport ? TransportOf(transport) : server.Transport,
            Enabled = draft.Enabled ?? server.Enabled, Headers = Unmasked(server.Headers, editing) };
        // A new server goes last, so the list keeps mcp.json's order and an edited one keeps its
        // place.
        var servers
            = editing is null ? [.. mcp.Servers, server] : McpServerForm.Replace(mcp.Servers, editing, server);
        await WriteAsync(root, servers, cancellationToken).ConfigureAwait(false);
        return server;
    }

    /// <summary>Turns the named server on or off; it keeps its place in the project's order.</summary>
    public static async Task<McpServerConfig> SetEnabledAsync(ProjectRoot root,
        string name, bool enabled, CancellationToken cancellationToken = default)
    {
        var mcp = Read(root);
        var server = Find(mcp, name) with { Enabled = enabled };
        // The server is passed as both old and new, which works because Find returned an entry of
        // this same list and only Enabled changed.
        await WriteAsync(root, McpServerForm.Replace(mcp.Servers, server, server), cancellationToken).ConfigureAwait(false);
        return server;
    }

    /// <summary>Removes the named server once <paramref name="confirm"/> has returned.</summary>
    public static async Task RemoveAsync(ProjectRoot root, string name,
        Func<string, CancellationToken, Task> confirm, CancellationToken cancellationToken = default)
    {
        var server = Find(Read(root), name);
        // If confirm throws or is cancelled, nothing is removed; a returned task counts as
        // consent.
        await confirm($"Remove the MCP server {server.Name} from the project {root.Path}?", cancellationToken).ConfigureAwait(false);
        // The stored name is passed rather than the caller's, so trimming or case in the argument
        // cannot miss the server.
        await RemoveAsync(root, server.Name, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Removes the named server, without asking.</summary>
    public static Task RemoveAsync(ProjectRoot root, string name, CancellationToken cancellationToken = default)
    {
        var mcp = Read(root);
        var server = Find(mcp, name);
        return WriteAsync(root, mcp.Servers.Where(s => !SameName(s, server.Name)).ToList(), cancellationToken);
    }

    /// <summary>Writes the project's <c>mcp.json</c>.</summary>
    private static Task WriteAsync(ProjectRoot root,
        IReadOnlyList<McpServerConfig> servers, CancellationToken cancellationToken) =>
        Task.Run(() => new McpConfig { Servers = servers }.Save(root.Path), cancellationToken);

    /// <summary>
    /// The name is trimmed and compared ignoring case, so " Foo" finds "foo"; the refusal lists
    /// every server to help the caller retry.
    /// </summary>
    private static McpServerConfig Find(McpConfig config, string name) =>
        config.Servers.FirstOrDefault(s => SameName(s, name.Trim()))
        ?? throw ProjectOperationException.Refused(ProjectRefusal.OutsideProject,
            config.Servers.Count is 0 ? $"The project has no MCP server '{name}'; it has none."
                : $"The project has no MCP server '{name}'. It has {string.Join(", ", config.Servers.Select(s => s.Name))}.");

    private static bool SameName(McpServerConfig server, string name) =>
        string.Equals(server.Name, name, StringComparison.OrdinalIgnoreCase);

    private static string TransportOf(string transport)
    {
        var lowered = transport.Trim().ToLowerInvariant();
        if (!Transports.Contains(lowered))
            throw new ArgumentException($"Transport must be {string.Join(" or ", Transports)}, not '{transport}'.");
        return lowered;
    }

    /// <summary>The header values a save puts back into <c>mcp.json</c>; a masked one takes the value <paramref name="editing"/> stored for that header.</summary>
    private static Dictionary<string, string> Unmasked(IReadOnlyDictionary<string, string> headers, McpServerConfig? editing)
    {
        var unmasked = new Dictionary<string, string>();
        foreach (var (name, value) in headers)
        {
            // The mask must match exactly; on a new server there is no stored value, so a masked
            // header is refused and the caller must pass the value or ${NAME}.
            if (value is not "********") unmasked[name] = value;
            else unmasked[name] = editing?.Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value
                ?? throw new ArgumentException($"Header {name} reads ********, but the server has no value for it. Pass the value, or ${{NAME}} for a secret of the project.");
        }
        return unmasked;
    }
}
