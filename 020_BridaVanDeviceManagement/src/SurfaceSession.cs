using BridaVan.Drivers;
using BridaVan.Drivers.AgentOS;
using BridaVan.Drivers.AgentOS.Profiles;
using BridaVan.Drivers.Android;
using BridaVan.Drivers.Ios;
using BridaVan.Drivers.Multi;
using BridaVan.Drivers.Provisioning;
using BridaVan.Drivers.Web;
using System.Runtime.ExceptionServices;

namespace BridaVan.DeviceManagement;

/// <summary>
/// One live / operable connection: its surfaces plus the live lifecycle onto them.
/// </summary>
public sealed class SurfaceSession
{
    /// <summary>The session's surface — surface-level session operations.</summary>
    public Surface Surface { get; }

    /// <summary>The connected profile.</summary>
    public DeviceProfile Profile { get; }

    private BridaVan.Drivers.Provisioning.ProvisionLease? _provisionLease;

    /// <summary>The provision lease backing this session, or <c>null</c> if it isn't the
    /// result of a provision.</summary>
    public BridaVan.Drivers.Provisioning.ProvisionLease? ProvisionLease => _provisionLease;

    private Func<BridaVan.Drivers.Provisioning.ProvisionLease, CancellationToken, Task>? _provisionTeardown;
    private bool _disconnected;

    /// <summary>
    /// One permit, so only one run holds the session at a time.
    /// </summary>
    private readonly SemaphoreSlim _executionGate = new(1, 1);

    internal SurfaceSession(Surface surface, DeviceProfile profile)
    {
        Surface = surface;
        Profile = profile;
        foreach (var driver in surface.Drivers)
        {
            driver.Changed += OnDriverChanged;
        }
    }

    internal void AttachProvisionLease(
        BridaVan.Drivers.Provisioning.ProvisionLease lease,
        Func<BridaVan.Drivers.Provisioning.ProvisionLease, CancellationToken, Task> teardown)
    {
        _provisionLease = lease;
        _provisionTeardown = teardown;
    }

    /// <summary>
    /// Clears the teardown too, so a later DisconnectAsync leaves the returned lease alone and the
    /// caller owns it.
    /// </summary>
    internal BridaVan.Drivers.Provisioning.ProvisionLease? DetachProvisionLease()
    {
        var lease = _provisionLease;
        _provisionLease = null;
        _provisionTeardown = null;
        return lease;
    }

    /// <summary>Fires whenever any of the session's drivers changes — the readiness to watch.</summary>
    public event Action? Changed;

    /// <summary>True until <see cref="DisconnectAsync"/> disposes this session.</summary>
    public bool IsActive => !_disconnected;

    /// <summary>True once every driver reports ready.</summary>
    public bool IsReady => Surface.Drivers.Count > 0 && Surface.Drivers.All(d => d.Status.IsReady);

    /// <summary>
    /// Initialize each of the session's drivers in turn.
    /// </summary>
    public async Task InitAsync(CancellationToken ct = default)
    {
        // Drivers start in order; the first failure stops the rest.
        foreach (var driver in Surface.Drivers)
        {
            await driver.InitAsync(ct);
        }
    }

    /// <summary>
    /// Waits until the previous lease is disposed; a cancelled wait throws without holding the
    /// gate.
    /// </summary>
    public async Task<IDisposable> AcquireExecutionLeaseAsync(CancellationToken ct = default)
    {
        await _executionGate.WaitAsync(ct);
        return new ExecutionLease(_executionGate);
    }

    public void ReleaseExecutionLease(IDisposable lease) => lease.Dispose();

    private sealed class ExecutionLease : IDisposable
    {
        private SemaphoreSlim? _gate;

        public ExecutionLease(SemaphoreSlim gate) => _gate = gate;

        /// <summary>
        /// Exchange nulls the gate first, so disposing the same lease twice releases only once and
        /// cannot let a second run in or push the count past its maximum of 1.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }

    /// <summary>
    /// Release the session: destroy every driver; AgentOS drivers whose client has no
    /// sessions left also close their client. Idempotent.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // A second call returns at once.
        if (_disconnected) return;
        _disconnected = true;
        Exception? firstError = null;

        foreach (var driver in Surface.Drivers)
        {
            // Unsubscribing before destroy keeps teardown's own driver events from re-raising
            // Changed; the session raises it once at the end.
            driver.Changed -= OnDriverChanged;
            try
            {
                await driver.DestroyAsync(ct);
            }
            catch (Exception ex)
            {
                firstError ??= ex;
            }
        }

        foreach (var driver in Surface.Drivers)
        {
            // Runs only after every driver is destroyed, so a client shared by several drivers
            // sees its final session count and is closed once.
            if (driver is AgentOSDriver agent && agent.Client.Sessions.Count == 0 && ((Client)agent.Client).IsConnected)
            {
                try
                {
                    await ((Client)agent.Client).DisconnectAsync(ct);
                }
                catch (Exception ex)
                {
                    firstError ??= ex;
                }
            }
        }

        // Teardown errors are swallowed so listeners still get the final Changed.
        if (_provisionLease is not null && _provisionTeardown is not null)
        {
            try
            {
                await _provisionTeardown(_provisionLease, ct);
            }
            catch
            {
                // Teardown is best-effort.
            }
        }

        // Listeners now see IsActive false.
        Changed?.Invoke();

        if (firstError is not null) ExceptionDispatchInfo.Capture(firstError).Throw();
    }

    private void OnDriverChanged() => Changed?.Invoke();

    /// <summary>
    /// Composes the runner's execution surface from the session's live surface.
    /// Fails cleanly for unsupported or not-yet-connected surfaces.
    /// </summary>
    public RunnerSurface ResolveRunnerSurface()
    {
        // Secrets are built before the profile checks.
        var secrets = ProvisionSecrets();

        if (Profile is MultiSurfaceProfile)
        {
            throw new NotSupportedException(
                "Multi-surface runs are not yet supported by the C# runner.");
        }

        if (Profile is MultiComputerProfile)
        {
            // Only AgentOS drivers count as computers, and each must have a live Target, else the
            // error names its ComputerId or endpoint.
            var computers = Surface.Drivers.OfType<AgentOSDriver>().ToList();
            var targets = computers.Select(d => d.Client.Target
                ?? throw new InvalidOperationException(
                    $"Computer '{d.Client.ComputerId ?? d.Endpoint}' of this multi-computer profile " +
                    "has no live SDK controller connection — connect the device first.")).ToList();
            return new MultiComputerRunnerSurface(targets, computers) { Secrets = secrets };
        }

        // Single-surface profiles are chosen by the first driver alone.
        if (Surface.Drivers[0] is AgentOSDriver agentOS)
        {
            var dl = agentOS.DeviceLayer
                ?? throw new InvalidOperationException(
                    "The desktop controller connection isn't open — connect the device first.");
            return new DesktopRunnerSurface(dl, agentOS) { Secrets = secrets };
        }

        if (Surface.Drivers[0] is WebBrowserDriver web)
        {
            var dl = web.DeviceLayer ?? throw new InvalidOperationException(
                "Browser session didn't start.");
            return new WebRunnerSurface(dl) { Secrets = secrets };
        }

        if (Surface.Drivers[0] is AndroidDeviceDriver android)
        {
            var dl = android.DeviceLayer
                ?? throw new InvalidOperationException(
                    $"Android device '{android.Serial}' isn't connected.");
            return new AndroidRunnerSurface(dl, android.Serial) { Secrets = secrets };
        }

        if (Surface.Drivers[0] is IosSimulatorDriver iOS)
        {
            var dl = iOS.DeviceLayer
                ?? throw new InvalidOperationException(
                    $"iOS simulator at '{iOS.Endpoint}' isn't connected.");
            return new IosRunnerSurface(dl, iOS.Endpoint) { Secrets = secrets };
        }

        throw new InvalidOperationException(
            $"Unsupported surface driver: {Surface.Drivers[0].GetType().Name}");
    }

    /// <summary>
    /// Empty when there is no lease or endpoint; profile id "vm1" gives "vm1-username" and
    /// "vm1-password", each only if non-empty.
    /// </summary>
    private IReadOnlyList<RunSecret> ProvisionSecrets()
    {
        var endpoint = _provisionLease?.Endpoint;
        if (endpoint is null) return Array.Empty<RunSecret>();

        var secrets = new List<RunSecret>();
        if (!string.IsNullOrEmpty(endpoint.Username))
        {
            secrets.Add(new RunSecret(
                $"{Profile.Id}-username",
                endpoint.Username,
                $"Administrator username for VM '{Profile.Name}'."));
        }

        if (!string.IsNullOrEmpty(endpoint.Password))
        {
            secrets.Add(new RunSecret(
                $"{Profile.Id}-password",
                endpoint.Password,
                $"Administrator password for VM '{Profile.Name}'."));
        }

        return secrets;
    }
}
