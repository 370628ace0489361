namespace BridaVan.Shared.Mcp;

/// <summary>
/// One way of pointing an MCP client at the bridavan server.
/// </summary>
public abstract class McpClient
{
    /// <summary>
    /// The stable key the consenting flag is stored under.
    /// </summary>
    public abstract string Id { get; }

    public abstract string Name { get; }

    /// <summary>
    /// The entry the client currently holds, or null when the bridavan server is not among its
    /// servers. Platform concrete because each client keeps it in its own shape.
    /// </summary>
    public abstract string? EntryCommand();

    /// <summary>
    /// Returns an McpActivation instead of throwing, so a button handler can always show the
    /// outcome.
    /// </summary>
    public abstract Task<McpActivation> ActivateAsync(McpEntry entry, CancellationToken cancellationToken = default);

    public abstract Task<McpActivation> DeactivateAsync(CancellationToken cancellationToken = default);

    public virtual bool IsAvailable => true;

    /// <summary>
    /// Whether <see cref="RepairAsync"/> leaves the user nothing to finish, so a repair pass may
    /// run it without asking.
    /// </summary>
    public virtual bool RepairsSilently => true;

    /// <summary>
    /// What state this client is in against the given entry, from what it holds now.
    /// </summary>
    public McpClientState StateFor(McpEntry entry)
    {
        // Checked first, so an unavailable client is never asked for its entry at all.
        if (!IsAvailable)
        {
            return McpClientState.Unavailable;
        }

        string? current;
        // Only InvalidDataException means a config the client cannot parse; any other exception
        // reaches the caller.
        try
        {
            current = EntryCommand();
        }
        catch (InvalidDataException)
        {
            return McpClientState.Unreadable;
        }

        // Paths on Windows ignore case, so a command differing only in case still counts as
        // activated there; elsewhere case must match exactly.
        return current switch
        {
            null => McpClientState.NotActivated,
            _ when string.Equals(current, entry.Command, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) => McpClientState.Activated,
            _ => McpClientState.Outdated,
        };
    }

    /// <summary>
    /// Brings an activated client's entry to the current command. Defaults to re-activating.
    /// </summary>
    public virtual Task<McpActivation> RepairAsync(McpEntry entry, CancellationToken cancellationToken = default) =>
        ActivateAsync(entry, cancellationToken);
}
