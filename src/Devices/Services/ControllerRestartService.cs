using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Services;

/// <summary>
/// Could not get the AgentOS controller to restart. The message is shown to the customer as it
/// stands — a sentence telling them what to do beats an exception type they cannot act on.
/// </summary>
public sealed class ControllerRestartException : Exception
{
    /// <param name="message">a sentence shown to the customer as it stands.</param>
    public ControllerRestartException(string message) : base(message)
    {
    }
}

/// <summary>
/// Decides whether a profile is the one BridaVan Desktop starts on this computer, and restarts
/// that controller when it does not respond. The decision is pure; the act goes through the
/// driver service, which owns sessions.
/// </summary>
public sealed class ControllerRestartService
{
    /// <summary>How long the controller gets to exit — on the request, then on the kill.</summary>
    private static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(5);

    private readonly DriverService _surface;
    private readonly IControllerProcesses _processes;
    private readonly TimeSpan _stopTimeout;
    private readonly Dictionary<string, ControllerRestartPhase> _phases = [];

    /// <param name="surface">the driver service restarts go through.</param>
    /// <param name="processes">the process table the controller is read out of.</param>
    /// <param name="stopTimeout">
    /// How long the controller gets to exit, started when the request goes out — not per wait —
    /// so a controller that shrugs off a close request costs the second, not the second and a
    /// stubborn kill together.
    /// </param>
    public ControllerRestartService(DriverService surface, IControllerProcesses processes, TimeSpan? stopTimeout = null)
    {
        _surface = surface;
        _processes = processes;
        _stopTimeout = stopTimeout ?? DefaultStopTimeout;
    }

    /// <summary>
    /// Raised after any restart phase changes, on whichever thread changed it —
    /// subscribers marshal to the UI thread themselves.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Where the profile's restart has got to, or <c>null</c> when nothing is in flight for it.
    /// </summary>
    public ControllerRestartPhase? PhaseFor(string profileId) =>
        _phases.TryGetValue(profileId, out ControllerRestartPhase phase) ? phase : null;

    /// <summary>
    /// Only an AgentOS profile on the controller BridaVan Desktop starts qualifies: native, not
    /// provisioned, on the standard controller port.
    /// </summary>
    /// <param name="profile">the profile to test.</param>
    public static bool CanRestart(Profile profile) =>
        profile is DeviceProfile
        {
            // Provisioned devices are ruled out. Both client kinds must use port 23000, and the
            // AgentOS one must also be loopback.
            Provision: null,
            Client:
                AgentOSClientSpec { IsLoopback: true, Port: AgentOSClientSpec.DefaultControllerPort }
                or CompanionClientSpec { ControllerPort: AgentOSClientSpec.DefaultControllerPort },
        };

    /// <summary>
    /// Whether a failed connect should offer the restart at all — a failure, on a profile
    /// we could restart.
    /// </summary>
    /// <param name="profile">the profile the connect failed for.</param>
    /// <param name="connectFailed">whether the connect failed.</param>
    public static bool ShouldOffer(Profile profile, bool connectFailed) =>
        connectFailed && CanRestart(profile);

    /// <summary>
    /// Closes the session, stops whatever is holding the AgentOS port, and connects again.
    /// </summary>
    /// <param name="profile">the profile whose controller to restart — see <see cref="CanRestart"/>.</param>
    /// <param name="cancellationToken">cancels the wait for the controller to exit.</param>
    /// <exception cref="ArgumentException"><paramref name="profile"/> is not one of those ours may restart.</exception>
    /// <exception cref="ControllerRestartException">the controller did not exit in time; nothing more can be done here.</exception>
    public async Task<DeviceConnection> RestartAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        if (!CanRestart(profile))
        {
            throw new ArgumentException(
                $"'{profile.Name}' is not the AgentOS controller BridaVan Desktop starts on this computer " +
                $"(localhost:{AgentOSClientSpec.DefaultControllerPort}) — only that one can be restarted from here.",
                nameof(profile));
        }

        // This check sits before the try so that refusing a second restart does not run the
        // finally and clear the phase of the restart already in flight.
        if (_phases.ContainsKey(profile.Id))
        {
            throw new ControllerRestartException(
                $"'{profile.Name}' is already restarting its controller. Wait for it to finish.");
        }

        try
        {
            // Only a live connection is torn down. With none, Disconnecting is never published and
            // the phases start at Stopping.
            if (_surface.TryGetConnection(profile.Id) is not null)
            {
                Publish(profile.Id, ControllerRestartPhase.Disconnecting);
                await ReleaseSessionAsync(profile.Id, cancellationToken);
            }

            Publish(profile.Id, ControllerRestartPhase.Stopping);
            await StopControllerProcessesAsync(cancellationToken);

            Publish(profile.Id, ControllerRestartPhase.Starting);
            return await _surface.ConnectAsync(profile, null, null, cancellationToken);
        }
        finally
        {
            // Runs on success, on a throw and on cancellation alike, so PhaseFor goes back to null
            // and listeners hear Changed once more.
            Clear(profile.Id);
        }
    }

    private async Task ReleaseSessionAsync(string profileId, CancellationToken cancellationToken)
    {
        try
        {
            await _surface.DisconnectAsync(profileId, cancellationToken);
        }
        catch (Exception ex) when (BridaVan.Devices.Declarations.Boundary.Tolerates(ex))
        {
            // A reset that fails is not why we came: it still ends in "disconnected", and the
            // connect that follows reports the failure the customer is actually about.
        }
    }

    private async Task StopControllerProcessesAsync(CancellationToken cancellationToken)
    {
        // Processes already gone are left out, so they are neither signalled nor reported as
        // survivors.
        List<IControllerProcess> controllers = _processes.Find().Where(p => !p.HasExited).ToList();

        foreach (IControllerProcess controller in controllers)
        {
            // The result is ignored. A request that was refused or never delivered shows up as a
            // process still running after the wait.
            controller.TryRequestStop();
        }

        List<IControllerProcess> stubborn = await WaitForExitAsync(controllers, cancellationToken);
        foreach (IControllerProcess controller in stubborn)
        {
            controller.Kill();
        }

        // Only processes that ignored the request are killed. Each wait starts its own timer, so
        // with the default 5 s the stop can take up to 10 s before survivors are reported.
        List<IControllerProcess> survivors = await WaitForExitAsync(stubborn, cancellationToken);
        if (survivors.Count == 0)
        {
            return;
        }

        // Every survivor's PID goes into the message, comma separated, so the user knows which
        // ones to end by hand.
        string pids = string.Join(", ", survivors.Select(p => p.Id));
        throw new ControllerRestartException(
            $"BridavanRemoteDeviceController (PID {pids}) is still running after a stop request and a kill. " +
            "End it yourself — Activity Monitor on macOS, Task Manager on Windows — then press Connect again.");
    }

    private async Task<List<IControllerProcess>> WaitForExitAsync(
        IReadOnlyList<IControllerProcess> processes,
        CancellationToken cancellationToken)
    {
        if (processes.Count == 0)
        {
            return [];
        }

        // One budget for the whole wait: a process that exits late must not hand the next one a
        // fresh allowance, and there are never more than a few pids fighting over one port.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timer covers the whole loop, not each process. With 5 s and three processes, a first
        // one that takes 4 s leaves 1 s for the other two.
        budget.CancelAfter(_stopTimeout);

        foreach (IControllerProcess process in processes)
        {
            try
            {
                // Cancellation by the caller fails the filter below and ends the whole restart.
                await process.WaitForExitAsync(budget.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The budget ran out mid-wait: treat it like any process that did not leave.
            }
        }

        // HasExited is read again rather than trusting the awaits, so a process that left while
        // another was awaited counts as gone. One whose state cannot be queried counts as still
        // running.
        return processes.Where(p => !p.HasExited).ToList();
    }

    private void Publish(string profileId, ControllerRestartPhase phase)
    {
        _phases[profileId] = phase;
        // Carries no arguments. Listeners call PhaseFor to learn which phase a profile is now in.
        Changed?.Invoke();
    }

    private void Clear(string profileId)
    {
        _phases.Remove(profileId);
        Changed?.Invoke();
    }
}
