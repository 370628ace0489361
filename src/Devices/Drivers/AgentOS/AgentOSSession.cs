namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// A handle to a session on the device, wrapping the <see cref="AgentOSClient"/>.
/// At most one execution is active on it at a time.
/// </summary>
public sealed class AgentOSSession : IAsyncDisposable
{
    private readonly AgentOSClient _client;
    private AgentOSExecution? _activeExecution;

    internal AgentOSSession(AgentOSClient client, string id, object sessionInfo)
    {
        _client = client;
        Id = id;
        SessionInfo = sessionInfo;
    }

    /// <summary>The identifier of this session.</summary>
    public string Id { get; }

    /// <summary>
    /// The device-returned session config. Internal to the driver.
    /// </summary>
    internal object SessionInfo { get; }

    // Ends the execution if still active (ownership ends with the session).
    public async ValueTask DisposeAsync()
    {
        // Only an active execution is stopped; an ended one left in the field is ignored.
        if (_activeExecution is { IsActive: true } execution)
        {
            await execution.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>The active execution window, or null.</summary>
    public AgentOSExecution? ActiveExecution => _activeExecution;

    /// <summary>
    /// Begins an execution (`StartExecution`) and returns its handle. One execution at a time.
    /// </summary>
    public async Task<AgentOSExecution> BeginExecutionAsync()
    {
        // An inactive execution still held in the field does not block a new start.
        if (_activeExecution is { IsActive: true })
        {
            throw new InvalidOperationException(
                "An execution is already active on this session. End it before beginning a new one.");
        }

        // The handle is created only after StartExecution succeeds, so a failed start leaves no
        // execution recorded.
        await _client.StartExecutionAsync(this).ConfigureAwait(false);
        // The session passes its own clearer, so stopping through either the handle or the session
        // releases the slot.
        _activeExecution = new AgentOSExecution(_client, this, ClearActiveExecution);
        return _activeExecution;
    }

    /// <summary>
    /// Ends the active execution (`StopExecution`).
    /// </summary>
    public async Task EndExecutionAsync()
    {
        if (_activeExecution is not { IsActive: true } execution)
        {
            throw new InvalidOperationException("No execution is active on this session.");
        }

        await execution.DisposeAsync().ConfigureAwait(false);
    }

    private void ClearActiveExecution(AgentOSExecution execution)
    {
        // Clears only when the stopped execution is still the current one, so a stale handle
        // cannot drop a newer execution.
        if (ReferenceEquals(_activeExecution, execution))
        {
            _activeExecution = null;
        }
    }
}
