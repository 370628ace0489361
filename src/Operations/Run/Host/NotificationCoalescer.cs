namespace BridaVan.Operations.Run.Host;

using BridaVan.Shared;

/// <summary><para>Runs one async action at a time, and never drops a request that arrives while that action is running: such a
/// request makes the action run once more after the current one ends.</para>
/// <para>Several requests that arrive while the action runs are answered by a single further call.</para></summary>
public sealed class NotificationCoalescer
{
    readonly Func<Task> action;
    readonly Lock _gate = new();
    /// <summary>
    /// Set by every Request; cleared only when a pass takes it, so a request during a run is kept
    /// for one more pass.
    /// </summary>
    bool _requested;
    bool _running;

    public NotificationCoalescer(Func<Task> action) => this.action = action;

    public void Request()
    {
        lock (_gate)
        {
            _requested = true;
            // A loop is already running and will see the flag, so starting another would run the
            // action concurrently.
            if (_running) return;
            _running = true;
        }

        // Fire and forget: RunAsync catches tolerated faults itself and clears _running when no
        // request is left.
        _ = RunAsync();
    }

    bool TryTakeRequest()
    {
        lock (_gate)
        {
            if (!_requested)
            {
                // Cleared under the same lock that checks the flag, so a Request arriving now
                // either is taken or starts a new loop, never lost.
                _running = false;
                return false;
            }

            _requested = false;
            return true;
        }
    }

    async Task RunAsync()
    {
        while (TryTakeRequest())
        {
            try { await action().ConfigureAwait(false); }
            catch (Exception ex) when (Boundary.Tolerates(ex)) { }
        }
    }
}
