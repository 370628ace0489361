using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Run;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine.Mcp;
using BridaVan.Surface;

namespace BridaVan.Operations.Run.Engine;

using BridaVan.Operations.Run.Services.Runs;

/// <summary>Everything <see cref="SurfaceService"/> leans on, in one place.</summary>
public sealed record SurfaceServiceOptions
{
    /// <summary>
    /// The managed install recipes that refuse to run on this host, keyed by
    /// recipe id, with why.
    /// </summary>
    /// <remarks>
    /// <see cref="SurfaceService"/> refuses a run whose selected devices carry
    /// one of these recipes.
    /// </remarks>
    public IReadOnlyDictionary<string, string> RefusedProvisioners { get; init; }
        = new Dictionary<string, string>();
}

/// <summary>
/// Builds the run's surface through <see cref="DriverService"/>, then equips it.
/// </summary>
/// <remarks>
/// Between the two, the connection's execution lease is taken and every driver's
/// target is leased. The surface owns those leases and gives them back when it
/// closes.
/// </remarks>
public sealed class SurfaceService : ISurfaceService
{
    internal const string DuplicateIdRemedy = "Press Fix it on the Devices page, then start the run again.";

    private readonly DriverService _drivers;
    private readonly ExtendingService _extending;
    private readonly SurfaceServiceOptions _options;

    public SurfaceService(DriverService drivers, ExtendingService extending, SurfaceServiceOptions? options = null)
    {
        _drivers = drivers;
        _extending = extending;
        _options = options ?? new SurfaceServiceOptions();
    }

    /// <summary>
    /// Builds and equips the run's surface: the device first, then the tools it is
    /// given. Every connect stage is reported to the user's <paramref name="hooks"/>,
    /// and to <paramref name="progress"/> when one is given.
    /// </summary>
    /// <exception cref="SurfaceBuildException">
    /// The stage that failed - connecting the device, or gathering the extensions.
    /// An <see cref="ExtendingLoadException"/> is the tools; the surface is closed
    /// before it propagates.
    /// </exception>
    public async Task<BaseSurface> BuildAsync(
        Run                                      run,
        RunnerContext                            project,
        IReadOnlyList<Secret>                    secrets,
        IRunHooks                                hooks,
        IProgress<ConnectProgress>?              progress = null,
        CancellationToken                        cancellationToken = default)
    {
        // The device comes up before any tool is gathered, because the tools are added to the
        // surface this returns.
        var surface = await ConnectDevicesAsync(run, hooks, progress, cancellationToken)
                          .ConfigureAwait(false);

        try
        {
            await EquipAsync(_extending, surface, project, secrets, hooks,
                             cancellationToken).ConfigureAwait(false);
            return surface;
        }
        catch (Exception e) when (e is OperationCanceledException or ExtendingLoadException)
        {
            // Only a cancellation or a tools failure closes the surface here; any other exception
            // leaves this method with the surface and its leases still open.
            await surface.CloseAsync().ConfigureAwait(false);
            // A bare throw keeps the original stack, so a caller matching on
            // ExtendingLoadException or a cancellation still sees that type.
            throw;
        }
    }

    /// <summary>
    /// Gathers what a surface is given after the device has come up - the default
    /// tools, the tools the store ships, the custom tools, the MCP servers, then
    /// the secrets.
    /// </summary>
    /// <exception cref="ExtendingLoadException">The step that failed.</exception>
    public static async Task EquipAsync(
        ExtendingService                         extending,
        BaseSurface                              surface,
        RunnerContext                            project,
        IReadOnlyList<Secret>                    secrets,
        IRunHooks                                hooks,
        CancellationToken                        cancellationToken = default)
    {
        // The order is fixed: default, store and custom tools, then the MCP servers; the first
        // load that fails stops the rest.
        await LoadAsync("the default tools",
            () => extending.AddDefaultToolsAsync(surface, project, hooks, cancellationToken))
            .ConfigureAwait(false);

        await LoadAsync("the store tools",
            () => extending.AddStoreToolsAsync(surface, project, hooks, cancellationToken))
            .ConfigureAwait(false);

        await LoadAsync("the custom tools",
            () => extending.AddCustomToolsAsync(surface, project, hooks, cancellationToken))
            .ConfigureAwait(false);

        await LoadAsync("the MCP servers",
            () => extending.AddMcpClientsAsync(surface, project, hooks, cancellationToken))
            .ConfigureAwait(false);

        // Secrets are added only after all four loads succeed; a failed load stops the sequence
        // before this point.
        ExtendingService.AddSecrets(surface, secrets);
    }

    /// <summary>
    /// Runs one step of <see cref="EquipAsync"/>, turning a tolerated failure into
    /// an <see cref="ExtendingLoadException"/> that names what failed - the MCP
    /// server itself when one was unreachable.
    /// </summary>
    private static async Task LoadAsync(string what, Func<Task> load)
    {
        try
        {
            await load().ConfigureAwait(false);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // An unreachable MCP server is named by itself rather than as "the MCP servers", so
            // the message points at the one server that failed.
            var reached = e is McpServerUnreachableException mcp
                ? $"MCP server '{mcp.Server}'"
                : what;
            // Only failures that Boundary tolerates are wrapped; anything else, a cancellation
            // included, leaves unwrapped.
            throw new ExtendingLoadException(reached, e);
        }
    }

    /// <summary>
    /// Brings a run's device up and builds its surface. Everything else the surface
    /// is <em>given</em> - tools, servers, secrets - is <see cref="BuildAsync"/>'s.
    /// </summary>
    internal async Task<BaseSurface> ConnectDevicesAsync(
        Run                                      run,
        IRunHooks                                hooks,
        IProgress<ConnectProgress>?              progress = null,
        CancellationToken                        cancellationToken = default)
    {
        var profile = run.Request.Surface.Device;

        // These checks run before any stage opens, so a refused device raises its exception
        // without reporting a connect stage as started or failed.
        RequireRunnable(profile);

        var stages = new ConnectStages(profile.Name, hooks, progress);

        // The profile's own stage opens first, so a failure in ConnectAsync is still closed as
        // failed by Fail.
        stages.Begin();

        try
        {
            var connection = await ConnectAsync(run, profile, stages, cancellationToken)
                .ConfigureAwait(false);

            var lease = await LeaseAsync(profile, connection, cancellationToken)
                .ConfigureAwait(false);

            var facts = await ReadFactsAsync(run, profile, connection, lease, cancellationToken)
                .ConfigureAwait(false);

            var surface = await OpenSurfaceAsync(
                profile, new Described(connection, facts), lease, cancellationToken).ConfigureAwait(false);

            // Opened always counts as up, so this closes the profile's stage as succeeded, along
            // with any member stage still open.
            stages.Report(new ConnectProgress(profile.Name, ConnectStep.Opened, null));

            return surface;
        }
        catch
        {
            // Every stage still open is closed as failed.
            stages.Fail();
            // Fail runs for every exception, cancellations included, so no stage is left open in
            // the hooks.
            throw;
        }
    }

    /// <summary>
    /// Refuses, by name, what the run cannot open: a duplicated id, a managed
    /// recipe that refuses to run on this host, and a managed iOS simulator
    /// without a udid.
    /// </summary>
    private void RequireRunnable(Profile profile)
    {
        // A duplicated id is checked first, before any device's recipe or udid.
        if (_drivers.DuplicateIdOf(profile) is { } duplicate)
        {
            throw new DeviceConnectException(
                profile.Name,
                duplicate.ErrorMessage +
                " Press Fix it on the Devices page, then start the run again.");
        }

        foreach (var device in _drivers.DevicesOf(profile))
        {
            if (device.Provision is { } provision
                && _options.RefusedProvisioners.TryGetValue(provision.ProvisionerId, out var refusal))
            {
                // The refusal text follows the device name directly, so each entry in
                // RefusedProvisioners is written as the rest of a sentence about the device.
                throw new DeviceConnectException(profile.Name, $"'{device.Name}' {refusal}");
            }

            // A managed simulator without a udid cannot be told from the user's own.
            if (device is { Client: IosClientSpec { Managed: true } client, Provision: null }
                && string.IsNullOrWhiteSpace(client.Udid))
            {
                throw new DeviceConnectException(profile.Name,
                    $"'{device.Name}' is a managed iOS simulator without a udid. "
                    + "Set its udid in the Device Center, then start the run again.");
            }
        }
    }

    private async Task<DeviceConnection> ConnectAsync(
        Run                                      run,
        Profile                                  profile,
        IProgress<ConnectProgress>?              progress,
        CancellationToken                        cancellationToken)
    {
        // A persistent profile's connection that is already open is reused.
        if (_drivers.LifecycleOf(profile) is SurfaceLifecycle.Persistent
                && _drivers.TryGetConnection(profile.Id) is { } engaged)
        {
            // A reused connection skips connecting and progress entirely; LeaseAsync still
            // initialises it when it is not ready.
            return engaged;
        }

        try
        {
            // cancellationToken is the run's own, so cancelling the run stops a
            // connect stuck waiting for the host's answer.
            return await _drivers.ConnectAsync(
                profile,
                new RunSurfaceContext(run.AgentWorkspace, run.RunId),
                progress,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception c) when (c is not OperationCanceledException && Boundary.Tolerates(c))
        {
            // A cancellation is kept out of the filter so it propagates as itself instead of
            // turning into a connect failure.
            throw new DeviceConnectException(profile.Name, c);
        }
    }

    /// <summary>
    /// Acquires the connection's execution lease and initialises the connection
    /// when it is not ready yet, returning the lease.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    /// The run was canceled - propagated as the cancellation it is, with the lease
    /// already won put back.
    /// </exception>
    private async Task<IDisposable> LeaseAsync(
        Profile                                  profile,
        DeviceConnection                         connection,
        CancellationToken                        cancellationToken)
    {
        // The lease stays null until it is won, so a failure while acquiring has nothing to
        // release, and ReleaseAsync skips null.
        IDisposable? lease = null;

        try
        {
            lease = await connection.AcquireExecutionLeaseAsync(cancellationToken)
                .ConfigureAwait(false);

            // A reused connection may still be initialising.
            if (!connection.IsReady)
            {
                await connection.InitAsync(cancellationToken).ConfigureAwait(false);
            }

            return lease;
        }
        catch (OperationCanceledException)
        {
            // Put the lease back even on cancellation; an Engaged profile is also disconnected by
            // this release.
            await ReleaseAsync(profile, lease).ConfigureAwait(false);
            throw;
        }
        catch (Exception c) when (Boundary.Tolerates(c))
        {
            await ReleaseAsync(profile, lease).ConfigureAwait(false);
            throw new DeviceNotReadyException(profile.Name, c);
        }
    }

    /// <summary>
    /// Reads the facts the connection's drivers can describe, writing the notices
    /// the reading collected to the run's log.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    /// The run was canceled mid-read; the lease the caller already holds is
    /// given back before this propagates.
    /// </exception>
    private async Task<IReadOnlyDictionary<string, DeviceFacts>> ReadFactsAsync(
        Run                                      run,
        Profile                                  profile,
        DeviceConnection                         connection,
        IDisposable                              lease,
        CancellationToken                        cancellationToken)
    {
        try
        {
            var reading = await DeviceFactsReader.ReadAsync(connection, cancellationToken)
                .ConfigureAwait(false);

            foreach (var notice in reading.Notices)
            {
                run.Log.Notice(notice);
            }

            return reading.Facts;
        }
        catch
        {
            // ReadFactsAsync gives the lease back on any failure, cancellation included, before
            // the caller's stage failure path runs.
            await ReleaseAsync(profile, lease).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Builds the surface over the connection's targets, hands it the lease's
    /// release and leases every driver's target; the surface is closed again when
    /// any of that fails.
    /// </summary>
    /// <exception cref="SurfaceException">
    /// The profile's connection builds nothing a surface can act on.
    /// </exception>
    private async Task<BaseSurface> OpenSurfaceAsync(
        Profile                                  profile,
        Described                                device,
        IDisposable                              lease,
        CancellationToken                        cancellationToken)
    {
        var (connection, facts) = device;

        var surface = SurfaceOf(connection, facts);

        // The surface takes the lease release before anything can fail, so the CloseAsync below
        // also gives the lease back.
        surface.Own(new Release(() => ReleaseAsync(profile, lease)));

        try
        {
            // This check comes after Own, so the empty-surface error also releases the lease when
            // the surface closes.
            if (surface.Targets.Count == 0)
            {
                throw new SurfaceException(
                    $"'{profile.Name}' has no connected device, so the run has nothing to act " +
                    "on. Connect the device in the Device Center, then start the run again.");
            }

            await LeaseTargetsAsync(surface, connection.Drivers, profile, cancellationToken)
                .ConfigureAwait(false);

            return surface;
        }
        catch
        {
            // Closing releases what the surface already owns: the execution lease and every target
            // lease taken before the failure.
            await surface.CloseAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Builds a surface over every target of the connection's drivers, described by
    /// the connection's profile, members, provisioned secret names and facts, and
    /// given the provisioned secrets.
    /// </summary>
    internal static SwitchTargetSurface SurfaceOf(
        DeviceConnection                         connection,
        IReadOnlyDictionary<string, DeviceFacts>? facts = null)
    {
        // Targets keep the order of Drivers and of each driver's Targets; a connection with no
        // drivers gives an empty surface.
        var surface = new SwitchTargetSurface([.. connection.Drivers.SelectMany(driver => driver.Targets)])
        {
            Description = DeviceInformationRenderer.Render(
                connection.Profile,
                connection.Members,
                [.. connection.ProvisionSecrets().Select(secret => secret.Name)],
                facts),
        };

        surface.Secrets =
            [.. connection.ProvisionSecrets().Select(secret => new Secret(secret.Name, secret.Value, secret.Description))];

        return surface;
    }

    /// <summary>
    /// Leases every driver's target, in the order the connection lists them, and
    /// hands each lease to the surface, stopping at a cancellation. A lease that
    /// fails for any other reason converts to <see cref="DeviceNotReadyException"/>.
    /// </summary>
    private static async Task LeaseTargetsAsync(
        BaseSurface                 surface,
        IReadOnlyList<Driver>       devices,
        Profile                     profile,
        CancellationToken           cancellationToken)
    {
        foreach (var device in devices)
        {
            // Cancellation is checked only between drivers; LeaseTargetAsync takes no token, so
            // one lease in progress is not interrupted.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                await device.LeaseTargetAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (Boundary.Tolerates(e))
            {
                throw new DeviceNotReadyException(profile.Name, e);
            }

            // Own is called only after a lease succeeds, so a driver whose lease failed is never
            // released when the surface closes.
            surface.Own(new TargetLease(device));
        }
    }

    /// <summary>
    /// Gives the execution lease back, and disconnects the profile when its
    /// lifecycle says the connection is not kept.
    /// </summary>
    private async ValueTask ReleaseAsync(Profile profile, IDisposable? lease)
    {
        if (lease is not null)
        {
            DeviceConnection.ReleaseExecutionLease(lease);
        }

        // Only an Engaged lifecycle disconnects; a Persistent connection stays open so the next
        // run can reuse it.
        if (_drivers.LifecycleOf(profile) is not SurfaceLifecycle.Engaged)
        {
            return;
        }

        // A run cannot fail for a connection its surface no longer rides.
        try
        {
            // CancellationToken.None is used so the disconnect still runs during teardown after
            // the run was canceled.
            await _drivers.DisconnectAsync(profile.Id, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception c) when (Boundary.Tolerates(c))
        {
        }
    }

    private sealed record Described(DeviceConnection                              Connection,
                                    IReadOnlyDictionary<string, DeviceFacts> Facts);

    // Reports every stage of one connect to the user's hooks and, when given, to
    // the live progress as well. The first start opens a stage and the first stop
    // closes it; a stage never closed is closed as failed by Fail.
    private sealed class ConnectStages(
        string               profileName,
        IRunHooks            hooks,
        IProgress<ConnectProgress>? live) : IProgress<ConnectProgress>
    {
        private readonly Lock               _gate    = new();
        private readonly Dictionary<string, long> _started = new();

        public void Report(ConnectProgress value)
        {
            // Live progress receives every report as it is, outside the lock, before any stage
            // bookkeeping.
            live?.Report(value);

            var device = value.DeviceName;

            lock (_gate)
            {
                if (IsUp(value))
                {
                    // An up report with no open stage opens one and closes it at once, so every
                    // end has a matching start, with close to zero elapsed time.
                    if (!_started.Remove(device, out var began))
                    {
                        hooks.OnStageStart(RunStage.Device, device);
                        began = Stopwatch.GetTimestamp();
                    }

                    hooks.OnStageEnd(RunStage.Device, device,
                        Stopwatch.GetElapsedTime(began), true);
                }
                else
                {
                    // TryAdd keeps the first start time; later in-progress reports for the same
                    // device do not reopen or re-time the stage.
                    if (_started.TryAdd(device, Stopwatch.GetTimestamp()))
                    {
                        hooks.OnStageStart(RunStage.Device, device);
                    }
                }
            }
        }

        /// <summary>Opens the stage for a connect that is about to start.</summary>
        public void Begin()
        {
            lock (_gate)
            {
                // Report uses the same key, so a later in-progress report for the profile does not
                // open a second stage.
                if (_started.TryAdd(profileName, Stopwatch.GetTimestamp()))
                {
                    hooks.OnStageStart(RunStage.Device, profileName);
                }
            }
        }

        /// <summary>
        /// Closes whatever is still open with the build's failure.
        /// </summary>
        public void Fail()
        {
            lock (_gate)
            {
                foreach (var (device, began) in _started)
                {
                    hooks.OnStageEnd(RunStage.Device, device,
                        Stopwatch.GetElapsedTime(began), false);
                }

                // Clearing after closing means a second Fail, or a later report, cannot end the
                // same stage twice.
                _started.Clear();
            }
        }

        // A member's connection counts as up on its own step; the opened step
        // always does.
        private bool IsUp(ConnectProgress value) =>
            value.Step switch
            {
                ConnectStep.FollowUp     => value.DeviceName != profileName,
                ConnectStep.Opened => true,
                _ => false,
            };
    }

    // Reverses one lease when its surface goes away.
    private sealed class Release(Func<ValueTask> release) : IAsyncDisposable
    {
        /// <summary>
        /// Each call runs the release again; the surface is expected to dispose it only once.
        /// </summary>
        public ValueTask DisposeAsync() => release();
    }

    // Releases one driver's target lease when its surface closes; a failing
    // release must not throw back into the teardown.
    private sealed class TargetLease(Driver driver) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            try
            {
                await driver.ReleaseTargetAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (Boundary.Tolerates(e))
            {
            }
        }
    }
}
