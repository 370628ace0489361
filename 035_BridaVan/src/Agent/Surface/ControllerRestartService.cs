using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Services;

namespace BridaVan.Agent.Surface;

/// <summary>
/// Restarts the local device controller for a profile: releases its active session, stops the
/// controller processes and connects again, publishing the current phase while it runs.
/// </summary>
public sealed class ControllerRestartService
{
    private readonly SurfaceService _surface;
    private readonly IControllerProcesses _processes;
    private readonly TimeSpan _stopTimeout;
    /// <summary>
    /// Keyed by profile id; an entry exists only while a restart for that profile runs. Not
    /// synchronized, so overlapping calls from different threads can both pass the
    /// already-restarting check.
    /// </summary>
    private readonly Dictionary<string, ControllerRestartPhase> _phases = [];

    public ControllerRestartService(
        SurfaceService surface,
        IControllerProcesses processes,
        TimeSpan? stopTimeout = null)
    {
        _surface = surface;
        _processes = processes;
        _stopTimeout = stopTimeout ?? DefaultStopTimeout;
    }

    /// <summary>
    /// Raised after progress is published. May be raised on a background thread; the subscriber
    /// marshals to wherever its UI lives.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// The restart's current phase for the profile, or null when it is not restarting.
    /// </summary>
    public ControllerRestartPhase? PhaseFor(string profileId)
    {
        return _phases.TryGetValue(profileId, out var phase) ? phase : null;
    }

    /// <summary>
    /// True when the profile is an unprovisioned device profile whose client talks to the local
    /// controller on its default port.
    /// </summary>
    public static bool CanRestart(Profile? profile)
    {
        // Only unprovisioned device profiles qualify; an AgentOS client must also be loopback, and
        // both client kinds must use port 23000.
        return profile is DeviceProfile
        {
            Provision: null,
            Client: var client,
        } && client switch
        {
            AgentOSClientSpec agentOS => agentOS.IsLoopback
                && agentOS.Port == 23000,
            CompanionClientSpec companion => companion.ControllerPort
                == 23000,
            _ => false,
        };
    }

    /// <summary>
    /// True when a Connect failure for the profile should offer a controller restart.
    /// </summary>
    public static bool ShouldOffer(Profile? profile, bool connectFailed)
    {
        return connectFailed && CanRestart(profile);
    }

    /// <summary>
    /// The whole recovery: releases the session the active slot holds, stops the controller
    /// processes, then connects again. Returns the fresh session. Throws
    /// <see cref="ControllerRestartException"/> when a restart is already running or the
    /// controller could not be ended.
    /// </summary>
    public async Task<SurfaceSession> RestartAsync(
        Profile profile,
        CancellationToken cancellationToken = default)
    {
        if (!CanRestart(profile))
        {
            throw new ArgumentException(
                $"'{profile.Name}' is not the AgentOS controller BridaVan Desktop starts on this computer " +
                $"(localhost:{23000}) — only that one can be restarted from here.",
                nameof(profile));
        }

        // Rejects a second restart for the same profile before the try block, so its finally
        // cannot clear the phase of the restart already running.
        if (_phases.ContainsKey(profile.Id))
        {
            throw new ControllerRestartException($"'{profile.Name}' is already restarting its controller. Wait for it to finish.");
        }

        try
        {
            // Release the active session before the controller goes away.
            if (_surface.TryGetActiveSession(profile.Id) is not null)
            {
                Publish(profile.Id, ControllerRestartPhase.ReleasingSession);
                await ReleaseSessionAsync(profile.Id, cancellationToken);
            }

            Publish(profile.Id, ControllerRestartPhase.StoppingController);
            await StopControllerProcessesAsync(cancellationToken);

            Publish(profile.Id, ControllerRestartPhase.Reconnecting);
            // Runs only after every found controller process has exited; a survivor throws before
            // reaching here.
            return await _surface.ConnectAsync(profile, cancellationToken: cancellationToken);
        }
        finally
        {
            // Clears the phase on success, failure and cancellation alike, so PhaseFor returns
            // null and a later restart is allowed.
            Clear(profile.Id);
        }
    }

    /// <summary>
    /// Disconnects the profile's active session, ignoring failures the boundary tolerates.
    /// </summary>
    private async Task ReleaseSessionAsync(
        string profileId,
        CancellationToken cancellationToken)
    {
        try
        {
            await _surface.DisconnectAsync(profileId, cancellationToken);
        }
        catch (Exception failure) when (Boundary.Tolerates(failure))
        {
            // The stop below runs regardless.
        }
    }

    /// <summary>
    /// Stops every controller process and waits until the operating system reports it gone.
    /// </summary>
    private async Task StopControllerProcessesAsync(CancellationToken cancellationToken)
    {
        // Processes already exited when found are dropped, so the stop request and the kill only
        // go to live ones.
        var running = _processes.Find()
            .Where(process => !process.HasExited)
            .ToList();

        // Two rounds: one that asks, one that enforces. A process that exits on the first request
        // is never killed.
        foreach (var process in running)
        {
            // The result is ignored: a failed request only means the process stays in the wait
            // list and gets killed.
            process.TryRequestStop();
        }

        var stubborn = await WaitForExitAsync(running, cancellationToken);

        foreach (var process in stubborn)
        {
            process.Kill();
        }

        // The kill round gets a fresh stop timeout, so with the default 5 seconds a full stop can
        // take up to about 10 seconds.
        var survivors = await WaitForExitAsync(stubborn, cancellationToken);
        if (survivors.Count > 0)
        {
            var identifiers = string.Join(", ", survivors.Select(process => process.Id));
            throw new ControllerRestartException(
                $"BridavanRemoteDeviceController (PID {identifiers}) is still running after a stop " +
                "request and a kill. End it yourself — Activity Monitor on macOS, Task Manager on " +
                "Windows — then press Connect again.");
        }
    }

    /// <summary>
    /// Waits for every listed process to exit, up to the stop timeout. Returns the processes still
    /// running when the time runs out.
    /// </summary>
    private async Task<List<IControllerProcess>> WaitForExitAsync(
        IReadOnlyList<IControllerProcess> processes,
        CancellationToken cancellationToken)
    {
        if (processes.Count == 0)
        {
            return [];
        }

        // Linked to the caller's token so caller cancellation still propagates, while the timeout
        // alone only ends the wait.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(_stopTimeout);

        // One shared budget for the whole list: with a 5-second timeout and three processes, the
        // waits together last at most 5 seconds, not 15.
        foreach (var process in processes)
        {
            try
            {
                await process.WaitForExitAsync(budget.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The stop timeout ran out; the exit state is checked below.
            }
        }

        // Exit state is read again rather than inferred from the wait, so a process that exited
        // just as time ran out is not reported.
        return processes.Where(process => !process.HasExited).ToList();
    }

    private void Publish(string profileId, ControllerRestartPhase phase)
    {
        _phases[profileId] = phase;
        // Raised on whatever thread the restart is running on.
        Changed?.Invoke();
    }

    private void Clear(string profileId)
    {
        _phases.Remove(profileId);
        Changed?.Invoke();
    }

    private static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(5);
}
