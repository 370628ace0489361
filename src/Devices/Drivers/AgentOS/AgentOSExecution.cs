namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// One execution window, born of <see cref="AgentOSSession.BeginExecutionAsync"/> and ended by
/// <see cref="DisposeAsync"/> (→ <c>StopExecution</c>). It owns the execution's lifetime, so the
/// stop is structurally tied to it, not left to a separate pairing convention.
/// </summary>
public sealed class AgentOSExecution : IAsyncDisposable
{
    private readonly AgentOSClient _client;
    private readonly Action<AgentOSExecution> _onStopped;
    private bool _stopped;

    internal AgentOSExecution(AgentOSClient client, AgentOSSession session, Action<AgentOSExecution>? onStopped = null)
    {
        _client = client;
        // A no-op default lets DisposeAsync call the callback without a null check.
        _onStopped = onStopped ?? (_ => { });
        Session = session;
    }

    /// <summary>The user session this execution belongs to.</summary>
    public AgentOSSession Session { get; }

    /// <summary>True while the execution has not been ended.</summary>
    public bool IsActive => !_stopped;

    /// <summary>Ends the execution (`StopExecution`). Idempotent.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_stopped)
        {
            return;
        }

        // Set before the await, so a second or overlapping dispose returns early and StopExecution
        // is sent at most once, even if it throws.
        _stopped = true;
        await _client.StopExecutionAsync(Session).ConfigureAwait(false);
        // Skipped if StopExecutionAsync throws, so the session still holds this execution, now
        // inactive, and a new one may begin.
        _onStopped(this);
    }
}
