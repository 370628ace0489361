using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
///     Runs the trigger pollers for the current project on a 30-second tick while this
///     process holds the trigger lease.
/// </summary>
public sealed class TriggerRuntime : IDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);

    private readonly IProjectScope _projects;
    private readonly IReadOnlyList<ITriggerPoller> _pollers;
    private readonly TriggerLease _lease;
    private readonly ProjectTriggers? _triggers;
    private readonly Timer _timer;
    private bool _ticking;
    private volatile bool _disposed;

    public TriggerRuntime(IProjectScope projects, IEnumerable<ITriggerPoller> pollers, TriggerLease lease,
        ProjectTriggers? triggers = null)
        : this(projects, pollers, lease, TickInterval)
    {
        _triggers = triggers;
    }

    internal TriggerRuntime(IProjectScope projects, IEnumerable<ITriggerPoller> pollers, TriggerLease lease,
        TimeSpan interval)
    {
        _projects = projects;
        _pollers = [.. pollers];
        _lease = lease;
        // The first tick comes after one interval, not at construction.
        _timer = new Timer(_ => OnTick(), null, interval, interval);
    }

    /// <summary>
    ///     Stops the polling tick.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _timer.Dispose();
    }

    private void OnTick()
    {
        // A tick still running makes the next one a no-op, so ticks never overlap; the flag clears
        // whether the tick succeeds or faults.
        if (_ticking)
        {
            return;
        }

        _ticking = true;
        TickAsync().ContinueWith(_ => _ticking = false);
    }

    private async Task TickAsync()
    {
        var projectRoot = _projects.CurrentProjectPath;
        if (projectRoot is null)
        {
            return;
        }

        // Only the lease holder adopts the configuration the editor saved.
        if (_lease.HeldHere && (_triggers?.ConfigurationChanged() ?? false))
        {
            _triggers.ReloadConfiguration();
        }

        foreach (var poller in _pollers)
        {
            // Checked before each poller, so disposal or losing the lease stops the tick between
            // pollers.
            if (_disposed || !_lease.HeldHere)
            {
                return;
            }

            try
            {
                // One poller's tolerated failure is logged and doesn't keep the others from
                // polling.
                await poller.PollAsync(projectRoot);
            }
            catch (Exception exception) when (Boundary.Tolerates(exception))
            {
                Console.WriteLine($"[Triggers] {poller.GetType().Name} failed: {exception.Message}");
            }
        }
    }
}
