using BridaVan.Drivers.Android;
using BridaVan.Drivers.AgentOS;
using BridaVan.Drivers.AgentOS.Profiles;
using BridaVan.Drivers.Ios;
using BridaVan.Drivers.Multi;
using BridaVan.Drivers.Provisioning;
using BridaVan.Drivers.Web;
using BridaVan.Drivers;
using BridaVan.DeviceManagement.Provisioning;

namespace BridaVan.DeviceManagement;

/// <summary>
/// Builds a <see cref="Surface"/> — the runtime execution context — from a
/// <see cref="DeviceProfile"/> by selecting and configuring the appropriate <see cref="Driver"/>.
///
/// This is where the profile's intent gets translated into wired driver instances with all
/// dependencies injected.
/// </summary>
public sealed class SurfaceService(
    DeviceService deviceService,
    WebBrowserDriverFactory? webBrowserDriverFactory = null,
    AndroidDeviceDriverFactory? androidDriverFactory = null,
    IosSimulatorDriverFactory? iosDriverFactory = null,
    ProvisioningService? provisioning = null)
{
    private readonly DeviceService _deviceService = deviceService;
    private readonly WebBrowserDriverFactory? _webBrowserDriverFactory = webBrowserDriverFactory;
    private readonly AndroidDeviceDriverFactory? _androidDriverFactory = androidDriverFactory;
    private readonly IosSimulatorDriverFactory? _iosDriverFactory = iosDriverFactory;
    private readonly ProvisioningService? _provisioning = provisioning;
    private readonly Dictionary<string, SurfaceSession> _activeSessions = new();

    // Each session's watcher, held while the session is registered.
    private readonly Dictionary<SurfaceSession, Action> _sessionChangeHandlers = new();

    // Per profile: what the service is doing to it right now.
    private readonly Dictionary<string, DeviceOperation> _operations = new();
    // The last connect's failure, per profile. Cancellation is not a failure and is not recorded.
    private readonly Dictionary<string, Exception> _connectErrors = new();

    // How long terminating a machine waits for its wire to be released.
    private static readonly TimeSpan WireReleaseOnTerminate = TimeSpan.FromSeconds(5);

    /// <summary>
    /// An entry is removed only when its session raises Changed while inactive, so callers that
    /// need a live session use TryGetActiveSession, which also checks IsActive.
    /// </summary>
    public IReadOnlyDictionary<string, SurfaceSession> ActiveSessions => _activeSessions;

    /// <summary>Something about a device changed (connected, disconnected, lost). The view
    /// refreshes on this — one event for every transition, rather than per-verb plumbing.</summary>
    public event Action? Changed;

    /// <summary>The operation the service is running for a profile, if any.</summary>
    public DeviceOperation? OperationFor(string profileId) =>
        _operations.TryGetValue(profileId, out var op) ? op : null;

    /// <summary>True while the service is working a device — connecting, reconnecting,
    /// disconnecting.</summary>
    public bool IsBusy(string profileId) => _operations.ContainsKey(profileId);

    private void BeginOperation(string profileId, DeviceOperation operation)
    {
        // Only one operation is tracked per profile. A newer one overwrites the entry, and the
        // next EndOperation for the profile clears it.
        _operations[profileId] = operation;
        Changed?.Invoke();
    }

    private void EndOperation(string profileId)
    {
        _operations.Remove(profileId);
        Changed?.Invoke();
    }

    /// <summary>
    /// The failure the last connect of this profile ended with, or null if it succeeded (or
    /// none was attempted). Sticky on purpose: an operation's terminal result stays until the
    /// next operation begins, so the view can keep showing it after the badge has cleared.
    /// </summary>
    public Exception? LastConnectError(string profileId) =>
        _connectErrors.TryGetValue(profileId, out var error) ? error : null;

    /// <summary>
    /// Dismisses a profile's last connect failure. A new connect attempt also clears it.
    /// </summary>
    public void ClearConnectError(string profileId)
    {
        // Changed is raised only when an error was actually removed.
        if (_connectErrors.Remove(profileId))
            Changed?.Invoke();
    }

    /// <summary>
    /// Wires up the drivers for a profile and returns a ready-to-use <see cref="Surface"/>.
    ///
    /// Each <see cref="DeviceProfile"/> subtype knows how to describe its environment; the
    /// service translates that into concrete driver configurations and dependencies.
    /// </summary>
    /// <param name="profile">The validated profile to build a surface for.</param>
    /// <returns>A surface ready to be initialized.</returns>
    /// <exception cref="NotSupportedException">
    /// If the profile type has no registered mapping to a driver setup, or if required factories
    /// (for example, Web/Android/iOS) were not provided to this service instance.
    /// </exception>
    /// <exception cref="InvalidOperationException">If a multi-computer profile is invalid.</exception>
    public SurfaceSession Build(DeviceProfile profile)
    {
        var drivers = new List<Driver>();

        switch (profile)
        {
            case AgentOSStandaloneProfile p:
                drivers.Add(_deviceService.CreateAgentOSDriver(
                    p.Host,
                    p.Port,
                    new AgentOSDriverConfig(
                        targetDisplay: MapDisplay(p.Display),
                        userSession: MapUserSession(p.UserSession)
                    ),
                    p.UseSystemProxy));
                break;

            case WebBrowserProfile p:
                {
                    // A missing factory throws before any driver is created.
                    var factory = _webBrowserDriverFactory
                        ?? throw new NotSupportedException("Web-browser profiles need the Playwright driver — the host didn't register AddBridaVanAgentOSDrivers(), which provides it.");
                    drivers.Add(factory(p));
                    break;
                }

            case AndroidDeviceProfile p:
                {
                    var factory = _androidDriverFactory
                        ?? throw new NotSupportedException("Android profiles need the adb driver — the host didn't register AddBridaVanAgentOSDrivers(), which provides it.");
                    drivers.Add(factory(p));
                    break;
                }

            case IosSimulatorProfile p:
                {
                    var factory = _iosDriverFactory
                        ?? throw new NotSupportedException("iOS simulator profiles need the idb driver — the host didn't register AddBridaVanAgentOSDrivers(), which provides it.");
                    drivers.Add(factory(p));
                    break;
                }

            // If AndroidSerial is null and IncludeWeb is false, the session is built with no
            // drivers at all.
            case MultiSurfaceProfile p:
                // Cross-platform surface: the same automation surfaces, in one session —
                // exactly the drivers the single-surface profiles would build, just together.
                if (p.AndroidSerial is not null)
                {
                    // Android is checked first, so a profile that needs both factories fails on
                    // the adb one when both are missing.
                    var factory = _androidDriverFactory
                        ?? throw new NotSupportedException("Cross-platform profiles need the adb driver — the host didn't register AddBridaVanAgentOSDrivers(), which provides it.");
                    // Child profile ids are derived from the multi profile. For example, profile
                    // "lab" yields "lab-android" and "lab-web". The session itself is keyed by the
                    // multi profile's own Id.
                    drivers.Add(factory(new AndroidDeviceProfile
                    {
                        Id = $"{p.Id}-android", Name = p.Name, Icon = p.Icon,
                        Serial = p.AndroidSerial,
                    }));
                }
                if (p.IncludeWeb)
                {
                    var factory = _webBrowserDriverFactory
                        ?? throw new NotSupportedException("Cross-platform profiles need the Playwright driver — the host didn't register AddBridaVanAgentOSDrivers(), which provides it.");
                    drivers.Add(factory(new WebBrowserProfile
                    {
                        Id = $"{p.Id}-web", Name = p.Name, Icon = p.Icon,
                        Browser = p.Browser, Headless = p.Headless, StartUrl = p.StartUrl,
                    }));
                }
                break;

            case MultiComputerProfile p:
                // One agent driver per listed computer, all in one session.
                {
                    // Validation runs before any driver is created, so an invalid profile builds
                    // nothing.
                    var problems = p.Validate();
                    if (problems.Count > 0)
                        throw new InvalidOperationException(
                            $"Profile '{p.Name}' is invalid: {string.Join(" ", problems)}");
                    // Drivers are added in the order the computers are listed.
                    foreach (var computer in p.Computers)
                    {
                        var driver = _deviceService.CreateAgentOSDriver(
                            computer.Host,
                            computer.Port,
                            new AgentOSDriverConfig(
                                targetDisplay: new DisplayLocator(id: computer.Display),
                                userSession: MapUserSession(new UserSessionConfig
                                {
                                    Acquire = new CurrentConfig(),
                                    Mode = new ForegroundConfig(),
                                })));
                        // Member key is the computer's user-assigned name.
                        driver.Client.ComputerId = computer.Name;
                        drivers.Add(driver);
                    }
                    break;
                }

            default:
                throw new NotSupportedException(
                    $"SurfaceService doesn't yet handle profile type {profile.GetType().Name}. " +
                    $"Currently supported: {nameof(AgentOSStandaloneProfile)}, {nameof(WebBrowserProfile)}, {nameof(AndroidDeviceProfile)}, {nameof(MultiSurfaceProfile)}, {nameof(MultiComputerProfile)}.");
        }

        // The surface keeps drivers in the order they were added. In a cross-platform profile,
        // Android comes before web.
        return new SurfaceSession(new Surface { Drivers = drivers }, profile);
    }

    /// <summary>
    /// Builds a session for the profile if none is active and registers it, without
    /// initializing it. Returns the existing session unchanged if one is already active.
    /// </summary>
    /// <param name="profile">The validated profile to start a session for.</param>
    /// <returns>The new session, or the existing one if already active.</returns>
    public SurfaceSession BeginConnect(DeviceProfile profile)
    {
        // A session that is still registered but no longer active is replaced by a freshly built
        // one.
        if (_activeSessions.TryGetValue(profile.Id, out var existing) && existing.IsActive)
            return existing;

        var session = Build(profile);
        Register(session);
        return session;
    }

    /// <summary>
    /// Connects like <see cref="BeginConnect"/>, then awaits the session's initialization.
    /// A provisioned profile has its machine started first and is connected to the machine's endpoint.
    ///
    /// If connecting fails the session is disconnected before the exception propagates.
    /// </summary>
    /// <param name="profile">The validated profile to start a session for.</param>
    /// <param name="ct">Cancellation token, forwarded to <see cref="SurfaceSession.InitAsync"/>.</param>
    /// <returns>The ready session (or the existing one if already active).</returns>
    /// <exception cref="OperationCanceledException">If <paramref name="ct"/> is cancelled during init.</exception>
    public async Task<SurfaceSession> ConnectAsync(
        DeviceProfile profile,
        CancellationToken ct = default)
    {
        // A new attempt takes over from the last one's failure.
        _connectErrors.Remove(profile.Id);
        // The operation begins before any await and the finally always ends it, so IsBusy stays
        // true for the whole attempt, including the early return of an existing session.
        BeginOperation(profile.Id, DeviceOperation.Connecting);
        try
        {
            var active = TryGetActiveSession(profile.Id);
            if (active is not null)
            {
                // An already active session is reused as it is: nothing is provisioned, and it is
                // initialized only if it is not yet ready.
                if (!active.IsReady) await active.InitAsync(ct);
                return active;
            }

            var connectProfile = profile;
            ProvisionLease? lease = null;
            if (profile.Provision is not null && _provisioning is not null)
            {
                lease = await _provisioning.EnsureStartedAsync(profile, ct: ct);
                // The lease's endpoint replaces the stored host, port, serial or UDID. If the
                // profile is provisioned but no provisioning service was given, it is connected as
                // stored.
                connectProfile = Hydrate(profile, lease.Endpoint);
            }

            var session = BeginConnect(connectProfile);

            // The lease is attached only after the session is registered, and the session is given
            // the provisioning teardown to run with it.
            if (lease is not null)
                session.AttachProvisionLease(lease, _provisioning!.TeardownAsync);

            if (!session.IsReady) await session.InitAsync(ct);
            return session;
        }
        catch (Exception e)
        {
            // Only a cancellation requested through the caller's own token is left unrecorded; an
            // OperationCanceledException raised any other way, such as an internal timeout, is
            // stored as this profile's connect failure.
            if (e is not OperationCanceledException || !ct.IsCancellationRequested)
                _connectErrors[profile.Id] = e;
            var session = TryGetActiveSession(profile.Id);
            if (session is not null)
            {
                try
                {
                    await session.DisconnectAsync(ct);
                }
                catch { /* best-effort; the original error is what we report */ }
            }
            throw;
        }
        finally
        {
            EndOperation(profile.Id);
        }
    }

    /// <summary>
    /// Disconnects whatever session the profile has, then connects again. A provisioned profile
    /// whose lease is known is reconnected to that lease's machine instead of provisioning anew;
    /// anything else goes through <see cref="ConnectAsync"/>.
    /// </summary>
    public async Task<SurfaceSession> ReconnectAsync(
        DeviceProfile profile,
        CancellationToken ct = default)
    {
        // The lease is read before the dead session is touched. The session's own lease is
        // detached below.
        var lease = _provisioning?.LeaseFor(profile.Id);

        var dead = TryGetActiveSession(profile.Id);
        if (dead is not null)
        {
            // This operation ends before reconnecting starts. On the fallback path the badge goes
            // from Reconnecting to ConnectConnecting, and on the known-lease path it goes to
            // Reconnecting again.
            BeginOperation(profile.Id, DeviceOperation.Reconnecting);
            try
            {
                // Detaching before the disconnect keeps the machine alive for the reconnect below.
                // The lease the provisioning service already holds for the profile wins, and the
                // session's own lease is used only when there is none.
                var lingering = dead.DetachProvisionLease();
                lease ??= lingering; // fall back to the session's own lease
                await dead.DisconnectAsync(ct);
            }
            catch { /* a corpse we just declared dead; the reconnect below is what matters */ }
            finally { EndOperation(profile.Id); }
        }

        // A provisioned profile with no known lease goes through ConnectAsync, which starts or
        // reuses a machine through EnsureStartedAsync.
        if (profile.Provision is null || lease is null || _provisioning is null)
            return await ConnectAsync(profile, ct);

        // Known lease: reconnect to its machine.
        _connectErrors.Remove(profile.Id);
        BeginOperation(profile.Id, DeviceOperation.Reconnecting);
        try
        {
            // The profile is rebuilt against the lease's endpoint on every reconnect, so a machine
            // whose address changed is reached at its current one.
            var session = BeginConnect(Hydrate(profile, lease.Endpoint));
            session.AttachProvisionLease(lease, _provisioning.TeardownAsync);
            if (!session.IsReady)
                await session.InitAsync(ct);
            return session;
        }
        catch (Exception e)
        {
            if (e is not OperationCanceledException || !ct.IsCancellationRequested)
                _connectErrors[profile.Id] = e;
            var session = TryGetActiveSession(profile.Id);
            if (session is not null)
            {
                // Detach the lease first so dropping the failed session leaves the machine alone.
                session.DetachProvisionLease();
                try
                {
                    await session.DisconnectAsync(ct);
                }
                catch { /* best-effort; the original error is what we report */ }
            }
            throw;
        }
        finally
        {
            EndOperation(profile.Id);
        }
    }

    /// <summary>
    /// Tears the session's surface down, and — if the profile is provisioned — tears the machine down too.
    /// The machine teardown is the exact counterpart to <see cref="ConnectAsync"/>'s provision, so unlike
    /// <see cref="DisconnectWireAsync"/> this leaves no machine behind.
    /// </summary>
    public async Task DisconnectAsync(string profileId, CancellationToken ct = default)
    {
        var active = TryGetActiveSession(profileId);
        if (active is null)
            return;
        // The lease is taken off the session before it disconnects, and the machine is torn down
        // below only after the session's DisconnectAsync has returned without throwing.
        var lease = active.DetachProvisionLease();
        BeginOperation(profileId, DeviceOperation.Disconnecting);
        try
        {
            // If this throws, the finally still clears the busy state before the exception
            // propagates.
            await active.DisconnectAsync(ct);
        }
        finally
        {
            EndOperation(profileId);
        }
        // Tear the machine down only once the wire is down.
        if (lease is not null && _provisioning is not null)
            await _provisioning.TeardownAsync(lease, ct);
    }

    /// <summary>
    /// Turns a profile's machine off, releasing its wire first. The wire release is bounded by
    /// <see cref="WireReleaseOnTerminate"/>, because <see cref="DisconnectWireAsync"/> can hang on a
    /// surface that's already gone; on timeout the termination proceeds anyway.
    /// </summary>
    public async Task TerminateMachineAsync(DeviceProfile profile, CancellationToken ct = default)
    {
        if (_provisioning is null) return;
        // With no active session there is no wire to release, and termination starts at once.
        if (TryGetActiveSession(profile.Id) is not null)
        {
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source still honours the caller's token, and on its own it cancels after
            // five seconds.
            bounded.CancelAfter(WireReleaseOnTerminate);
            try
            {
                await DisconnectWireAsync(profile.Id, bounded.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Timed out releasing the wire; the termination below proceeds without it.
            }
        }
        // The machine is terminated with the caller's token, not the bounded one, so a
        // wire-release timeout does not cut it short.
        await _provisioning.TerminateMachineAsync(profile, ct);
    }

    /// <summary>
    /// Tears down only the session's wire surface (drivers, processes, connections); deliberately leaves the
    /// provision lease — and thus the machine — untouched. Cleans up before returning (same contract as
    /// <see cref="DisconnectAsync"/>, which additionally tears the machine down). Idempotent: no-op if
    /// inactive.
    /// </summary>
    public async Task DisconnectWireAsync(string profileId, CancellationToken ct = default)
    {
        var active = TryGetActiveSession(profileId);
        if (active is null)
            return;
        // The lease is dropped from the session but stays with the provisioning service, so
        // ReconnectAsync can find the machine again.
        active.DetachProvisionLease();   // leave the machine; only the surface this session owns
        BeginOperation(profileId, DeviceOperation.Disconnecting);
        try
        {
            await active.DisconnectAsync(ct);
        }
        finally
        {
            EndOperation(profileId);
        }
    }

    /// <summary>
    /// Disconnects every currently-active session, one at a time (one
    /// failure doesn't stop the others). Called when the host shuts down so drivers
    /// can run their cleanup before the process exits.
    ///
    /// Snapshot before iterating: each disconnect can remove its session from
    /// _activeSessions.
    /// </summary>
    /// <param name="ct">Cancellation token forwarded to each disconnect.</param>
    /// <returns>Completes when all active sessions have attempted disconnection.</returns>
    public async Task DisconnectAllAsync(CancellationToken ct = default)
    {
        // Ids of sessions that are registered but inactive are included. DisconnectAsync returns
        // immediately for them.
        var ids = _activeSessions.Keys.ToList();
        foreach (var id in ids)
        {
            // Provisioned sessions that still hold a lease also have their machines torn down
            // here, because DisconnectAsync tears down the machine as well.
            try { await DisconnectAsync(id, ct); }
            catch
            {
                // Best-effort shutdown: a single profile's disconnect failure shouldn't
                // abort the rest.
            }
        }
    }

    // ---------- provisioned profiles: a fresh endpoint becomes the profile being built ----------

    /// <summary>
    /// Copies a profile with its lease's <see cref="ProvisionEndpoint"/> filled in, so the drivers connect
    /// to the running machine rather than to the stored address. Profiles with nothing to fill in are
    /// returned as they are.
    /// </summary>
    private static DeviceProfile Hydrate(DeviceProfile profile, ProvisionEndpoint endpoint) => profile switch
    {
        // Android keys on a serial, an iOS simulator on its UDID
        AndroidDeviceProfile a => new AndroidDeviceProfile
        {
            Id = a.Id, Name = a.Name, Description = a.Description, Icon = a.Icon, Provision = a.Provision,
            Serial = endpoint.Serial ?? a.Serial,
        },
        IosSimulatorProfile i => new IosSimulatorProfile
        {
            Id = i.Id, Name = i.Name, Description = i.Description, Icon = i.Icon, Provision = i.Provision,
            Udid = endpoint.Udid ?? i.Udid, Managed = true, Host = i.Host, Port = i.Port,
        },
        AgentOSStandaloneProfile s when s.Provision is not null => new AgentOSStandaloneProfile
        {
            Id = s.Id, Name = s.Name, Description = s.Description, Icon = s.Icon, Provision = s.Provision,
            Host = endpoint.Host ?? s.Host,
            Port = endpoint.Port ?? s.Port,
            Display = s.Display, UserSession = s.UserSession,
        },
        _ => profile,
    };

    /// <summary>Returns the active session for a profile, or null if none is currently running.</summary>
    public SurfaceSession? TryGetActiveSession(string profileId) =>
        _activeSessions.TryGetValue(profileId, out var session) && session.IsActive ? session : null;

    private void Register(SurfaceSession session)
    {
        // This overwrites any earlier session under the same profile id, including one that is
        // still tearing down.
        _activeSessions[session.Profile.Id] = session;

        // Forward the session's changes, and drop the session once it is no longer active.
        Action forwardHandler = () => Changed?.Invoke();
        session.Changed += forwardHandler;

        Action? handler = null;
        // The handler unsubscribes itself, so it must be declared before it is assigned.
        handler = () =>
        {
            // Sessions raise Changed on every transition. This handler only acts the first time it
            // sees the session inactive, after which it is unsubscribed.
            if (session.IsActive) return;

            // Both handlers are removed so the dropped session no longer reaches this service or
            // its Changed listeners.
            session.Changed -= handler!;
            session.Changed -= forwardHandler;
            _sessionChangeHandlers.Remove(session);

            // Only unregister if this is still the active session for the key. A later re-BeginConnect
            // may have replaced it while this one is still in teardown; we must not wipe the new one.
            if (_activeSessions.TryGetValue(session.Profile.Id, out var current) && ReferenceEquals(current, session))
            {
                _activeSessions.Remove(session.Profile.Id);
                Changed?.Invoke();
            }
        };
        session.Changed += handler;
        _sessionChangeHandlers[session] = handler;

        // Registering doesn't raise the session's Changed, so announce it here.
        Changed?.Invoke();
    }

    // ---------- Mapping ONE-OF abstractions -> API Models ----------

    /// <summary>Maps the app's display locator to the AgentOS API model.</summary>
    private static DisplayLocator MapDisplay(DisplayConfig? c) =>
        new(c?.Id, c?.Resolution is null ? null : new Resolution(c.Resolution.Width, c.Resolution.Height));

    /// <summary>Maps the app's user-session intent to the AgentOS API model, or null to leave it unset.</summary>
    private static UserSession? MapUserSession(UserSessionConfig? c) =>
        c is null ? null : new UserSession { Acquire = MapAcquire(c.Acquire), Mode = MapMode(c.Mode) };

    /// <summary>Maps the app's session-acquisition variant to its AgentOS API counterpart.</summary>
    private static UserSessionAcquisition MapAcquire(AcquisitionConfig c) => c switch
    {
        InteractiveConfig i => new InteractiveAcquisition(i.Username, i.PasswordSecret, i.LogInIfMissing),
        UnlockedConfig u => new UnlockedAcquisition(u.PasswordSecret),
        CurrentConfig => new CurrentAcquisition(),
        _ => throw new NotSupportedException($"Unknown acquisition variant {c.GetType().Name}."),
    };

    /// <summary>Maps the app's session-mode variant to its AgentOS API counterpart.</summary>
    private static SessionMode MapMode(SessionModeConfig c) => c switch
    {
        ForegroundConfig => new ForegroundMode(),
        BackgroundConfig => new BackgroundMode(),
        _ => throw new NotSupportedException($"Unknown session-mode variant {c.GetType().Name}."),
    };
}
