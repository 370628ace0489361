namespace BridaVan.Shared.Mcp;

/// <summary>
/// Live view of the editors BridaVan is hooked into, and repairing any that have been
/// silently un-hooked.
/// </summary>
public interface IBridaVanMcpClients
{
    /// <summary>The shape of connection every editor shares.</summary>
    McpEntry Entry { get; }

    /// <summary>
    /// Whether this build is left open from wherever it was downloaded to rather than
    /// installed, so hooking the editors up is the only route to it — and whether an
    /// update's restart would be an install instead of a relaunch.
    /// </summary>
    bool FromTemporaryLocation { get; }

    /// <summary>
    /// Every editor that looks like it's in use here, with the state of BridaVan's entry
    /// in its list as last probed — an add or an update having verified it once is no
    /// guarantee it stayed so.
    /// </summary>
    IReadOnlyList<McpClient> Clients { get; }

    /// <summary>
    /// Re-hook every editor that's been left needing it, once asked to — an update
    /// having rewritten its own behind their backs would otherwise go unnoticed until
    /// a test plan came to rely on one that now launches some other build. Clients in
    /// any other state are left as they are.
    /// </summary>
    Task<IReadOnlyList<McpClient>> RepairAsync(CancellationToken cancellationToken = default);
}

/// <summary>What state an editor's entry in BridaVan's list is left in.</summary>
public enum McpClientState
{
    /// <summary>Couldn't be read at all.</summary>
    Unavailable,

    /// <summary>Never been hooked up to start with.</summary>
    NotActivated,

    /// <summary>Hooked up, and verified to launch this install.</summary>
    Activated,

    /// <summary>Hooked up, but unreadable as of the last alteration.</summary>
    Unreadable,

    /// <summary>
    /// Reads as launching some other install — hand-edited, never added, or rewritten
    /// by an update's own attempt to hook itself back up.
    /// </summary>
    Outdated,
}
