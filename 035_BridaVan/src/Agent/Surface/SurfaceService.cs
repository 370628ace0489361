using System.Collections.Concurrent;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Run;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Services;

namespace BridaVan.Agent.Surface;

public sealed class SurfaceService
{
    private readonly DriverService _deviceService;
    private readonly MaterializationService? _provisioning;
    private readonly DeviceProfileService? _profiles;

    private const int LaunchIdLength = 8;

    private static readonly TimeSpan WireReleaseOnTerminate = TimeSpan.FromSeconds(5);
    private readonly ConcurrentDictionary<DeviceRef.InstanceRef, SurfaceSession> _activeSessions = new();
    private readonly ConcurrentDictionary<SurfaceSession, Action> _sessionChangeHandlers = new();
    private readonly ConcurrentDictionary<string, DeviceOperation> _operations = new();
    private readonly ConcurrentDictionary<string, Exception> _connectErrors = new();

    public SurfaceService(
        DriverService deviceService,
        MaterializationService? provisioning = null,
        DeviceProfileService? profiles = null)
    {
        _deviceService = deviceService;
        _provisioning = provisioning;
        _profiles = profiles;
    }

    public IReadOnlyList<SurfaceSession> GetActiveSessions()
    {
        return [.. _activeSessions.Values];
    }

    public event Action? Changed;

    public DeviceOperation? OperationFor(string profileId)
    {
        return _operations.TryGetValue(profileId, out var operation) ? operation : null;
    }


    public bool IsBusy(string profileId)
    {
        return _operations.ContainsKey(profileId);
    }

    private void BeginOperation(string profileId, DeviceOperation operation)
    {
        _operations[profileId] = operation;
        Changed?.Invoke();
    }

    private void EndOperation(string profileId)
    {
        _operations.TryRemove(profileId, out _);
        Changed?.Invoke();
    }

    public Exception? LastConnectError(string profileId)
    {
        return _connectErrors.TryGetValue(profileId, out var error) ? error : null;
    }

    public void ClearConnectError(string profileId)
    {
        if (_connectErrors.TryRemove(profileId, out _))
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Wires a surface for an already-up instance over its known drivers. The surface carries the profile unchanged.
    /// </summary>
    public SurfaceSession Build(Profile profile)
    {
        return Build(profile, LaunchRef(profile, null), members: null);
    }

    internal SurfaceSession Build(
        Profile profile,
        DeviceRef.InstanceRef instanceRef,
        IReadOnlyList<DeviceProfile>? members = null)
    {
        var drivers = new List<Driver>();

        // An environment wires one driver per member; a device wires its own.
        switch (profile)
        {
            case EnvironmentProfile environment:
                // Members passed in by a connect are the ones already provisioned and resolved.
                // Only a plain Build falls back to the declared members.
                members ??= DeclaredMembers(environment);
                AddEnvironmentDrivers(environment, members, drivers);
                break;
            case DeviceProfile device:
                // A device session never carries members, so a stray list cannot make
                // EnvironmentSessionOf treat it as an environment.
                members = null;
                drivers.Add(_deviceService.CreateDriver(device));
                break;
            default:
                throw new NotSupportedException($"A {profile.GetType().Name} has no surface.");
        }

        // Report the profile unchanged.
        return new SurfaceSession(new Surface { Drivers = drivers }, profile, instanceRef, members);
    }

    private static DeviceRef.InstanceRef LaunchRef(Profile profile, string? runId)
    {
        return DeviceRef.ForInstance(
            DeviceRef.ForProfile(profile.Id),
            profile.Kind,
            runId ?? Guid.NewGuid().ToString("N")[..LaunchIdLength]);
    }

    /// <summary>
    /// The environment's declared members, or none when no profile service is available.
    /// </summary>
    private IReadOnlyList<DeviceProfile> DeclaredMembers(EnvironmentProfile environment)
    {
        return _profiles?.MembersOf(environment) ?? Array.Empty<DeviceProfile>();
    }

    /// <summary>
    /// Wires one driver per member of a valid environment. A fleet of more than one member, all reached over Agent OS
    /// clients, runs each member as its own pooled computer; any other environment wires each member's client exactly as
    /// its profile declares.
    /// </summary>
    private void AddEnvironmentDrivers(
        EnvironmentProfile environment,
        IReadOnlyList<DeviceProfile> members,
        List<Driver> drivers)
    {
        RequireValid(environment, members);
        // Pooling needs more than one member and every member on an Agent OS client. A single
        // member, or a mix of client types, wires each member as it is declared.
        var pooled = members.Count > 1 && members.All(m => m.Client is AgentOSClientSpec);

        foreach (var member in members)
        {
            drivers.Add(_deviceService.CreateDriver(pooled ? AsPooledComputer(member) : member));
        }
    }

    /// <summary>
    /// Refuses an invalid environment, reporting every error at once.
    /// </summary>
    private static void RequireValid(EnvironmentProfile environment, IReadOnlyList<DeviceProfile> members)
    {
        // Member ids are resolved only against the given list, so an id that is not in it is
        // looked up as null. Validation then reports that id as an error.
        var errors = environment.Validate(id => members.FirstOrDefault(m => m.Id == id));
        // A null error list counts as valid, the same as an empty one.
        if (errors is { Count: > 0 })
        {
            throw new InvalidOperationException(
                $"Environment '{environment.Name}' is invalid: {string.Join(" ", errors)}");
        }
    }

    /// <summary>
    /// A member becomes a computer of the shared OS named after the member. Every other profile field is the member's own.
    /// </summary>
    private static DeviceProfile AsPooledComputer(DeviceProfile member)
    {
        return member with
        {
            Client = ((AgentOSClientSpec)member.Client!) with { ComputerId = member.Name },
        };
    }

    /// <summary>
    /// How a profile's instance is run: a device's own lifecycle, or for an environment Provisioned as soon as any declared
    /// member is provisioned. Anything else is ephemeral.
    /// </summary>
    public SurfaceLifecycle LifecycleOf(Profile profile)
    {
        return profile switch
        {
            DeviceProfile device => device.SurfaceLifecycle,
            EnvironmentProfile environment => DeclaredMembers(environment).Any(m => m.SurfaceLifecycle == SurfaceLifecycle.Provisioned)
                ? SurfaceLifecycle.Provisioned
                : SurfaceLifecycle.Ephemeral,
            _ => SurfaceLifecycle.Ephemeral,
        };
    }

    /// <summary>
    /// Resolves the existing live session for the profile, or builds and registers one without connecting it.
    /// </summary>
    public SurfaceSession BeginConnect(Profile profile)
    {
        return BeginConnect(profile, LaunchRef(profile, null), members: null);
    }

    private SurfaceSession BeginConnect(
        Profile profile,
        DeviceRef.InstanceRef instanceRef,
        IReadOnlyList<DeviceProfile>? members = null)
    {
        var existing = TryGetActiveSession(profile.Id);
        if (existing is not null)
        {
            return existing;
        }

        var session = Build(profile, instanceRef, members);
        Register(session);
        return session;
    }

    /// <summary>
    /// Connects to the instance the profile names, bringing it up first when its source is a provisioner. An active session
    /// of the profile is reused. A failed connect records its error and disconnects the session it registered before the
    /// error is rethrown.
    /// </summary>
    public async Task<SurfaceSession> ConnectAsync(
        Profile profile,
        RunSurfaceContext? context = null,
        CancellationToken cancellationToken = default)
    {
        // A provisioned profile gives up any earlier session, and the leases it held, before it connects again.
        if (LifecycleOf(profile) == SurfaceLifecycle.Provisioned)
        {
            // Runs before the operation is begun and before the connect error is cleared. A
            // failure here therefore escapes without recording a connect error and without marking
            // the profile busy.
            await DisconnectAsync(profile.Id, cancellationToken);
        }

        _connectErrors.TryRemove(profile.Id, out _);
        // Runs ahead of BeginOperation, so a refused connect never shows as Connecting. Its error
        // is recorded by the refusal itself, because the catch below is not reached.
        RefuseAControllerConflict(profile);
        BeginOperation(profile.Id, DeviceOperation.Connecting);
        try
        {
            try
            {
                // Checked again inside the operation: a session registered by BeginConnect but
                // never initialized is reused, not built a second time.
                var existing = TryGetActiveSession(profile.Id);
                if (existing is not null)
                {
                    // A session that was only registered, never initialized, is initialized now.
                    if (!existing.IsReady)
                    {
                        await existing.InitAsync(cancellationToken);
                    }

                    return existing;
                }

                var brought = await BringUpAsync(profile, context, cancellationToken);
                // Goes through BeginConnect, so a session that became active for the profile while
                // the instance was coming up is returned instead of a second one being registered.
                var session = BeginConnect(
                    brought.Effective,
                    ConnectRef(profile, brought, context),
                    brought.Members);
                // Provisioned is non-empty only when a provisioner issued a lease, so
                // _provisioning is non-null whenever this branch runs.
                if (brought.Provisioned.Count > 0)
                {
                    // Hands the session the leases it brought up together with the call that ends
                    // them. A later DisconnectAsync detaches these leases and ends each one.
                    session.AttachProvisioned(brought.Provisioned, _provisioning!.DownAsync);
                }

                if (!session.IsReady)
                {
                    await session.InitAsync(cancellationToken);
                }

                return session;
            }
            catch (Exception ex)
            {
                // The error is recorded and the registered session is disconnected before the
                // rethrow. EndOperation still runs afterwards in the outer finally.
                await OnConnectFailedAsync(profile, ex, cancellationToken);
                throw;
            }
        }
        finally
        {
            EndOperation(profile.Id);
        }
    }

    /// <summary>
    /// The instance a connect wires to: the lease's instance when one was brought up, otherwise a fresh launch ref, which
    /// carries the run's id for a provisioned profile.
    /// </summary>
    internal DeviceRef.InstanceRef ConnectRef(Profile profile, BroughtUp up, RunSurfaceContext? context)
    {
        // A device brought up through a lease wires to that lease's instance. Otherwise a launch
        // ref is built: only a provisioned profile gets the run's id, while any other gets a fresh
        // random id. A null context also yields a random id.
        return up.Lease?.Instance ?? LaunchRef(up.Effective, LifecycleOf(profile) == SurfaceLifecycle.Provisioned ? context?.RunId : null);
    }

    /// <summary>
    /// What bringing a profile up leaves connecting to wire a session over: the effective profile, the lease of the
    /// instance backing it, the members of an environment, and every device provisioned on the way.
    /// </summary>
    internal sealed record BroughtUp(
        Profile Effective,
        ProvisionLease? Lease,
        IReadOnlyList<DeviceProfile>? Members,
        List<ProvisionedDevice> Provisioned);

    /// <summary>
    /// Brings the profile's instance up: every member of an environment, or the device's own instance, with the run's
    /// placeholders resolved in the client that reaches it.
    /// </summary>
    private async Task<BroughtUp> BringUpAsync(Profile profile, RunSurfaceContext? context, CancellationToken cancellationToken)
    {
        switch (profile)
        {
            case EnvironmentProfile environment:
                RequireValid(environment, DeclaredMembers(environment));
                var provisioned = new List<ProvisionedDevice>();
                var members = await ProvisionMembersAsync(environment, context, provisioned, cancellationToken);
                return new BroughtUp(environment, Lease: null, members, provisioned);
            default:
                var device = (DeviceProfile)profile;
                var (up, lease, secrets) = await ProvisionAsync(device, cancellationToken);
                return new BroughtUp(
                    ResolveRunPlaceholders(up, context),
                    lease,
                    Members: null,
                    lease is null ? [] : [new ProvisionedDevice(device, lease, secrets)]);
        }
    }

    /// <summary>
    /// Refuses a connect that would race another active session on one desktop's input, recording the refusal as the
    /// profile's connect error.
    /// </summary>
    private void RefuseAControllerConflict(Profile profile)
    {
        // A profile that already has an active session is never refused, so a reconnect or a
        // repeated connect can reuse that session.
        if (TryGetActiveSession(profile.Id) is null &&
            ControllerConflict(profile) is { } conflict)
        {
            var error = new InvalidOperationException(conflict);
            _connectErrors[profile.Id] = error;
            Changed?.Invoke();
            throw error;
        }
    }

    private string? ControllerConflict(Profile profile)
    {
        if (SharingConflict(profile) is { } sharing)
        {
            return sharing;
        }

        // The Controller's companion claims the control port on the desktop's host. A device reached over that same
        // endpoint means a companion already owns the machine's cursor channel.
        var active = _activeSessions.Values.Where(s => s.IsActive && s.Profile.Id != profile.Id).ToList();

        if (profile is DeviceProfile { Client: CompanionClientSpec companion } clientProfile)
        {
            // A connecting companion conflicts with any other active companion session, and with
            // any session whose driver endpoint is the companion's control port on a loopback
            // host.
            return active.FirstOrDefault(s => s.Profile is DeviceProfile { Client: CompanionClientSpec } ||
                s.Surface.Drivers.Any(d => IsLocalPort(d.Client?.Endpoint, companion.ControllerPort))) is { } holder
                ? $"'{holder.Profile.Name}' is using the BridaVan Controller on this machine. " +
                    $"Disconnect it before you connect '{profile.Name}'."
                : null;
        }

        // The Controller owns the control port on Linux and macOS.
        return !OperatingSystem.IsWindows() && UsesLocalController(profile) &&
            active.FirstOrDefault(s => s.Profile is DeviceProfile { Client: CompanionClientSpec }) is { } controller
            ? $"'{controller.Profile.Name}' is using the BridaVan Controller on this machine. " +
                $"Disconnect it before you connect '{profile.Name}'."
            : null;
    }

    /// <summary>
    /// Two sessions may not both drive one desktop's input: the active session of an environment that declares
    /// the device, and an active session on the device itself when the connecting profile is an environment
    /// declaring it.
    /// </summary>
    private string? SharingConflict(Profile profile)
    {
        if (EnvironmentSessionOf(profile.Id) is { } environment)
        {
            return $"'{profile.Name}' is connected as a device of '{environment.Profile.Name}'. " +
                $"Disconnect '{environment.Profile.Name}' first.";
        }

        if (profile is EnvironmentProfile connecting &&
            DeclaredMembers(connecting).FirstOrDefault(m => TryGetActiveSession(m.Id) is not null) is { } member)
        {
            return $"'{member.Name}' is connected on its own. Disconnect it before you connect '{profile.Name}'.";
        }

        return null;
    }

    /// <summary>
    /// The active environment session declaring the given device.
    /// </summary>
    public SurfaceSession? EnvironmentSessionOf(string deviceId)
    {
        return _activeSessions.Values.FirstOrDefault(s =>
            s.IsActive &&
            s.Profile is EnvironmentProfile &&
            s.Members.Any(m => m.Id == deviceId));
    }

    /// <summary>
    /// Whether a profile's surface drives this machine's own desktop: such a device, or an environment declaring one.
    /// </summary>
    private bool UsesLocalController(Profile profile)
    {
        return profile switch
        {
            EnvironmentProfile environment => DeclaredMembers(environment).Any(IsLocalDesktop),
            DeviceProfile device => IsLocalDesktop(device),
            _ => false,
        };
    }

    /// <summary>
    /// A device driving its own desktop over the local Agent OS client. Loopback only: the hosted Agent OS
    /// is not a device on this machine.
    /// </summary>
    private static bool IsLocalDesktop(DeviceProfile profile)
    {
        return profile.Client is AgentOSClientSpec { IsLoopback: true };
    }

    private static bool IsLocalPort(string? endpoint, int port)
    {
        // The last colon separates host from port, so "localhost:7100" splits into "localhost" and
        // 7100. An endpoint with no colon, or one that starts with a colon, never matches.
        var separator = endpoint?.LastIndexOf(':') ?? -1;
        return separator > 0
            && int.TryParse(endpoint![(separator + 1)..], out var endpointPort)
            && endpointPort == port
            && AgentOSClientSpec.IsLoopbackHost(endpoint![..separator]);
    }

    /// <summary>
    /// Drops the session's wire without touching the instance behind it and without recording the drop as an error.
    /// </summary>
    private async Task<ProvisionLease?> DropWireAsync(Profile profile, SurfaceSession stale, ProvisionLease? lease, CancellationToken cancellationToken)
    {
        BeginOperation(profile.Id, DeviceOperation.Reconnecting);
        try
        {
            var leases = stale.DetachProvisionLeases();
            // A lease passed in by the caller takes precedence. Otherwise the first detached lease
            // that matches the profile is used, and any other detached leases are neither returned
            // nor ended.
            lease ??= leases.FirstOrDefault(l => l.ProfileId == profile.Id);
            await stale.DisconnectAsync(cancellationToken);
        }
        catch (Exception dropError) when (dropError.Tolerates())
        {
            // Dropping the stale connection is best-effort: it must not prevent connecting to the instance again.
        }
        finally
        {
            EndOperation(profile.Id);
        }

        return lease;
    }

    /// <summary>
    /// Brings the profile's instance up and returns the profile re-targeted at the client the instance exports. A profile
    /// that provisions nothing, or a service without provisioning, is returned unchanged.
    /// </summary>
    private async Task<(DeviceProfile Profile, ProvisionLease? Lease, IReadOnlyList<InstanceSecret> Secrets)> ProvisionAsync(
        DeviceProfile profile,
        CancellationToken cancellationToken)
    {
        if (profile.Provision is null || _provisioning is null)
        {
            // No instance to wire a client to, so there is no client for a secret to determine either.
            return (profile, null, Array.Empty<InstanceSecret>());
        }

        var lease = await _provisioning.UpAsync(profile, null, cancellationToken);

        // The lease alone is not trusted; the instance must also report as running. An instance
        // that is not running right after its up is refused.
        var instance = await _provisioning.RunningInstanceAsync(profile.Id, cancellationToken)
            ?? throw new InvalidOperationException($"{lease.Instance.Value} is not running after its up.");
        return (WithExportedClient(profile, instance), lease, instance.Secrets);
    }

    /// <summary>
    /// Brings up every member's instance. Each member this process brought up is reported through brought so it can be
    /// torn down with the environment's session; when a later member fails or the connect is cancelled, the members
    /// brought up so far are torn down before the error is rethrown.
    /// </summary>
    private async Task<IReadOnlyList<DeviceProfile>> ProvisionMembersAsync(
        EnvironmentProfile environment,
        RunSurfaceContext? context,
        List<ProvisionedDevice> brought,
        CancellationToken cancellationToken)
    {
        var members = new List<DeviceProfile>();
        try
        {
            foreach (var member in DeclaredMembers(environment))
            {
                var (provisioned, lease, secrets) = await ProvisionAsync(member, cancellationToken);
                // Only members that actually got a lease are recorded, so the teardown below ends
                // exactly those.
                if (lease is not null)
                {
                    brought.Add(new ProvisionedDevice(member, lease, secrets));
                }

                members.Add(ResolveRunPlaceholders(provisioned, context));
            }

            return members;
        }
        catch (Exception ex) when (ex.Tolerates() || ex is OperationCanceledException)
        {
            // Tear the members brought up so far down on a failed connect or cancellation.
            await DownAllAsync(brought.Select(b => b.Lease));
            throw;
        }
    }

    /// <summary>
    /// Ends each lease, absorbing a failure so a teardown does not mask the error that triggered it.
    /// </summary>
    private async Task DownAllAsync(IEnumerable<ProvisionLease> leases)
    {
        if (_provisioning is null)
        {
            return;
        }

        foreach (var lease in leases)
        {
            try
            {
                // CancellationToken.None is used so a cancelled connect still tears down what it
                // brought up.
                await _provisioning.DownAsync(lease, CancellationToken.None);
            }
            catch (Exception downError) when (downError.Tolerates())
            {
                // A failing down must not mask the error that triggered it.
            }
        }
    }

    /// <summary>
    /// Settles a failed or cancelled connect: the error is recorded unless the caller cancelled, and the profile's session,
    /// registered already, is disconnected rather than left behind reporting itself connected.
    /// </summary>
    private async Task OnConnectFailedAsync(Profile profile, Exception ex, CancellationToken cancellationToken)
    {
        // A cancellation the caller asked for is not recorded as a connect error. An
        // OperationCanceledException raised while the caller's token is not cancelled, such as an
        // internal timeout, is recorded.
        if (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _connectErrors[profile.Id] = ex;
        }

        if (TryGetActiveSession(profile.Id) is { } session)
        {
            try
            {
                // Disconnects with the caller's token, so a cancelled connect may also cut this
                // teardown short. Only errors that Tolerates accepts are absorbed here; any other
                // escapes in place of the original error.
                await session.DisconnectAsync(cancellationToken);
            }
            catch (Exception disconnectError) when (disconnectError.Tolerates())
            {
                // The session is discarded anyway; a failed teardown must not replace the connect failure being rethrown.
            }
        }
    }

    /// <summary>
    /// Disconnects a provisioned profile, ending its leases; a profile of any other lifecycle is left as it is.
    /// </summary>
    public async Task EndRunAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        if (LifecycleOf(profile) == SurfaceLifecycle.Provisioned)
        {
            await DisconnectAsync(profile.Id, cancellationToken);
        }
    }

    /// <summary>
    /// Drops the profile's wire and wires it again: straight to its leased instance while that is still running, otherwise
    /// by connecting anew. A failed rewire records its error and disconnects the new session before the error is rethrown.
    /// </summary>
    public async Task<SurfaceSession> ReconnectAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        var lease = _provisioning?.LeaseFor(profile.Id);
        var stale = TryGetActiveSession(profile.Id);
        if (stale is not null)
        {
            // Any lease the stale session held replaces the one the provisioning service reports,
            // but only when the service reported none. The wire is dropped while the instance
            // stays up.
            lease = await DropWireAsync(profile, stale, lease, cancellationToken);
        }

        // Falls back to a full connect when the profile is not a provisioned device, has no lease,
        // or its instance is no longer running.
        if (await RunningLeasedDeviceAsync(profile, lease, cancellationToken) is not ({ } device, { } instance)
            || lease is null
            || _provisioning is null)
        {
            // Calls ConnectAsync without a run context, so a provisioned profile gets a fresh
            // random launch id. Because ConnectAsync disconnects a provisioned profile first, any
            // lease still held is ended there.
            return await ConnectAsync(profile, cancellationToken: cancellationToken);
        }

        _connectErrors.TryRemove(profile.Id, out _);
        BeginOperation(profile.Id, DeviceOperation.Reconnecting);
        try
        {
            try
            {
                // Wires straight to the lease's instance ref. The profile is re-targeted at the
                // client that the running instance exports now.
                var session = BeginConnect(WithExportedClient(device, instance), lease.Instance, members: null);
                session.AttachProvisioned([new ProvisionedDevice(device, lease, instance.Secrets)], _provisioning.DownAsync);
                if (!session.IsReady)
                {
                    await session.InitAsync(cancellationToken);
                }

                return session;
            }
            catch (Exception ex)
            {
                if (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    _connectErrors[profile.Id] = ex;
                }

                if (TryGetActiveSession(profile.Id) is { } failed)
                {
                    // The lease outlives the failed rewire, so the session gives it up before it disconnects.
                    failed.DetachProvisionLeases();
                    try
                    {
                        await failed.DisconnectAsync(cancellationToken);
                    }
                    catch (Exception disconnectError) when (disconnectError.Tolerates())
                    {
                        // A failed teardown must not replace the failure being rethrown.
                    }
                }

                throw;
            }
        }
        finally
        {
            EndOperation(profile.Id);
        }
    }

    /// <summary>
    /// The profile's own device together with its own instance while that instance is still running. Null for a
    /// profile that is not a provisioned device with anything running for the lease.
    /// </summary>
    private async Task<(DeviceProfile Profile, IInstance Instance)?> RunningLeasedDeviceAsync(
        Profile profile,
        ProvisionLease? lease,
        CancellationToken cancellationToken)
    {
        if (profile is not DeviceProfile device || device.Provision is null || lease is null || _provisioning is null)
        {
            return null;
        }

        var instance = await _provisioning.RunningInstanceAsync(profile.Id, cancellationToken);
        return instance is null ? null : (device, instance);
    }

    /// <summary>
    /// Disconnects every active session of the profile and ends the provisioning leases each one held.
    /// </summary>
    public async Task DisconnectAsync(string profileId, CancellationToken cancellationToken = default)
    {
        // Each session's leases are detached before it disconnects and are ended only after the
        // disconnect succeeds. If the disconnect throws, the leases detached so far are left up
        // and are no longer attached to any session.
        foreach (var session in ActiveSessionsFor(profileId))
        {
            var leases = session.DetachProvisionLeases();

            BeginOperation(profileId, DeviceOperation.Disconnecting);
            try
            {
                await session.DisconnectAsync(cancellationToken);
            }
            finally
            {
                EndOperation(profileId);
            }

            if (_provisioning is not null)
            {
                foreach (var instanceLease in leases)
                {
                    // Each lease is ended in turn. A failing DownAsync stops the remaining leases
                    // and the remaining sessions.
                    await _provisioning.DownAsync(instanceLease, cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Destroys a profile's provisioned instance, first dropping the wire of the session that reaches it - the profile's
    /// own, or that of an environment declaring it.
    /// </summary>
    public async Task DeleteInstanceAsync(DeviceProfile profile, CancellationToken cancellationToken = default)
    {
        if (_provisioning is null)
        {
            return;
        }

        // The profile's own session takes precedence. Otherwise the wire that is dropped belongs
        // to the active environment that declares the device, which disconnects the whole
        // environment.
        var viaSession = TryGetActiveSession(profile.Id) is not null ? profile.Id :
            EnvironmentSessionOf(profile.Id)?.Profile.Id;
        if (viaSession is not null)
        {
            // The wire gets a bounded time to release; running out of it does not stop the destroy.
            using var releaseCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            releaseCts.CancelAfter(WireReleaseOnTerminate);
            try
            {
                // Only the wire is dropped, and the leases are detached, not ended; the destroy
                // that follows removes the instance.
                await DisconnectWireAsync(viaSession, releaseCts.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        await _provisioning.DeleteInstanceAsync(profile, cancellationToken);
    }

    /// <summary>
    /// Drops every active session of the profile while keeping its instance up for the next connect, as distinct from
    /// <see cref="DisconnectAsync"/>, which ends the leases as well.
    /// </summary>
    public async Task DisconnectWireAsync(string profileId, CancellationToken cancellationToken = default)
    {
        await DropWiresAsync(profileId, cancellationToken);
    }

    private async Task<List<ProvisionLease>> DropWiresAsync(string profileId, CancellationToken cancellationToken)
    {
        var detached = new List<ProvisionLease>();
        foreach (var session in ActiveSessionsFor(profileId))
        {
            // The leases are handed back to the caller rather than ended here.
            detached.AddRange(session.DetachProvisionLeases());

            BeginOperation(profileId, DeviceOperation.Disconnecting);
            try
            {
                await session.DisconnectAsync(cancellationToken);
            }
            finally
            {
                EndOperation(profileId);
            }
        }

        return detached;
    }

    /// <summary>
    /// Drops every session whose profile the given provisioner provisions, ends the leases of other provisioners those
    /// sessions held, and has the provisioning service forget the provisioner's instances. A failing session does not stop
    /// the others.
    /// </summary>
    public async Task ForgetProvisionerAsync(string provisionerId, CancellationToken cancellationToken = default)
    {
        // Profile ids are collected into a list first, so dropping sessions does not change the
        // set being looped over. Distinct keeps a profile with several sessions from being handled
        // twice.
        foreach (var profileId in GetActiveSessions()
            .Where(s => ProvisionedBy(s.Profile, provisionerId))
            .Select(s => s.Profile.Id)
            .Distinct(StringComparer.Ordinal)
            .ToList())
        {
            try
            {
                var detached = await DropWiresAsync(profileId, cancellationToken);
                // Leases issued by the forgotten provisioner are not ended here, because its
                // instances are forgotten as a whole below. Leases from other provisioners held by
                // the same session are ended.
                await DownAllAsync(detached.Where(l => l.Provisioner != provisionerId));
            }
            catch (Exception error) when (error.Tolerates())
            {
            }
        }

        if (_provisioning is not null)
        {
            await _provisioning.ForgetInstancesOfAsync(provisionerId, cancellationToken);
        }
    }

    /// <summary>
    /// Disconnects every active session whose profile is of the given kind, or is an environment declaring a member of it.
    /// </summary>
    public async Task DisconnectKindAsync(string kind, CancellationToken cancellationToken = default)
    {
        foreach (var profileId in GetActiveSessions()
            .Where(s => Reaches(s.Profile, kind))
            .Select(s => s.Profile.Id)
            .Distinct(StringComparer.Ordinal)
            .ToList())
        {
            try
            {
                await DisconnectAsync(profileId, cancellationToken);
            }
            catch (Exception error) when (error.Tolerates())
            {
            }
        }
    }

    private bool Reaches(Profile profile, string kind)
    {
        return profile switch
        {
            EnvironmentProfile environment => DeclaredMembers(environment).Any(member => member.Kind == kind),
            DeviceProfile device => device.Kind == kind,
            _ => false,
        };
    }

    private bool ProvisionedBy(Profile profile, string provisionerId)
    {
        return profile switch
        {
            EnvironmentProfile environment => DeclaredMembers(environment)
                .Any(m => m.Provision?.ProvisionerId == provisionerId),
            DeviceProfile device => device.Provision?.ProvisionerId == provisionerId,
            _ => false,
        };
    }

    /// <summary>
    /// Disconnects every profile with an active session, releasing each one's provisioning lease.
    /// </summary>
    public async Task DisconnectAllAsync(CancellationToken cancellationToken = default)
    {
        // The ids are snapshotted first, because each disconnect removes sessions from the
        // dictionary being read.
        foreach (var profileId in _activeSessions.Values.Select(s => s.Profile.Id).Distinct().ToList())
        {
            try
            {
                await DisconnectAsync(profileId, cancellationToken);
            }
            catch (Exception disconnectError) when (disconnectError.Tolerates())
            {
                // A failing disconnect must not stop the others.
            }
        }
    }

    /// <summary>
    /// The profile reached by the one client spec the instance exports of the profile's declared client type, keeping the
    /// profile's connect timeout. No such spec, or more than one, is refused.
    /// </summary>
    private static DeviceProfile WithExportedClient(DeviceProfile profile, IInstance instance)
    {
        var declared = profile.Client?.GetType() ??
            throw new InvalidOperationException(
                $"Profile '{profile.Id}' declares no client spec, so nothing picks one of the instance's.");

        // Exact type matching is used, so a subclass of the declared client type does not count as
        // an export of it.
        var exported = instance.ClientSpecs.Where(c => c.GetType() == declared).ToList();
        return exported.Count switch
        {
            1 => profile with { Client = exported[0] with { ConnectTimeoutMs = profile.Client.ConnectTimeoutMs } },
            0 => throw new InvalidOperationException(
                $"{instance.Ref.Value} exports no {declared.Name}, which profile '{profile.Id}' is reached by."),
            _ => throw new InvalidOperationException(
                $"{instance.Ref.Value} exports {exported.Count} {declared.Name}s, and profile '{profile.Id}' names no way to choose."),
        };
    }

    /// <summary>
    /// Expands the run's placeholders in the profile's client spec; a profile without one is returned as it is.
    /// </summary>
    private static DeviceProfile ResolveRunPlaceholders(DeviceProfile profile, RunSurfaceContext? context)
    {
        var client = profile.Client;
        if (client is null)
        {
            return profile;
        }

        return profile with { Client = RunPlaceholders.Resolve(client, context) };
    }

    public SurfaceSession? TryGetActiveSession(string profileId)
    {
        return ActiveSessionsFor(profileId).FirstOrDefault();
    }

    public SurfaceSession? TryGetActiveSession(DeviceRef.InstanceRef instanceRef)
    {
        // An ended session still stored under the ref is reported as no session.
        return _activeSessions.TryGetValue(instanceRef, out var session) && session.IsActive ? session : null;
    }

    private List<SurfaceSession> ActiveSessionsFor(string profileId)
    {
        return _activeSessions.Values.Where(s => s.IsActive && s.Profile.Id == profileId).ToList();
    }

    private void Register(SurfaceSession session)
    {
        // One live session per instance per process.
        if (_activeSessions.TryGetValue(session.Ref, out var existing) && existing.IsActive)
        {
            throw new InvalidOperationException(
                $"A session for {session.Ref} is already active. Disconnect it before connecting the same instance again.");
        }

        _activeSessions[session.Ref] = session;

        // Forwards every change of the session to this service's own Changed event. It is
        // unsubscribed in the end handler, so an ended session stops raising service-level
        // changes.
        Action forwardHandler = () => Changed?.Invoke();
        session.Changed += forwardHandler;

        // A session that ends removes itself, releases its drivers' clients and reports the change.
        Action? handler = null;
        // Runs on every change the session reports, not only its end, so it returns at once while
        // the session is still active. The same delegate is stored in _sessionChangeHandlers so
        // the session keeps a reachable handler for as long as it is registered.
        handler = () =>
        {
            if (session.IsActive)
            {
                return;
            }

            // Unsubscribe before removing so repeated ended notifications cannot resurrect
            // the session or remove it more than once.
            session.Changed -= handler;
            session.Changed -= forwardHandler;
            _sessionChangeHandlers.TryRemove(session, out _);

            // The drivers' clients are released before the entry goes away, so a connect that
            // builds a new session for this ref does not find the old clients still held.
            _deviceService.Release(session.Surface.Drivers.Select(d => d.Client));

            // Removes the entry only when it still maps this ref to this session. A newer session
            // registered under the same ref after this one ended is left in place.
            if (_activeSessions.TryRemove(new KeyValuePair<DeviceRef.InstanceRef, SurfaceSession>(session.Ref, session)))
            {
                Changed?.Invoke();
            }
        };
        session.Changed += handler;
        _sessionChangeHandlers[session] = handler;
        Changed?.Invoke();
    }
}
