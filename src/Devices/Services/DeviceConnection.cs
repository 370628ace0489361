using BridaVan.Devices.Declarations;
using static BridaVan.Devices.Declarations.DeviceRef;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using System.Runtime.ExceptionServices;

namespace BridaVan.Devices.Services;

/// <summary>One configured device, with its driver and a session over its server.</summary>
public sealed class DeviceConnection
{
    // The devices this session adopted from a provision, with their leases and secrets.
    private List<ProvisionedDevice> _provisioned = [];

    // Serializes non-read-only tool execution against this session.
    private readonly SemaphoreSlim _executionGate = new(1, 1);

    /// <summary>Releases a lease when DisconnectAsync runs — a manual connect has no release to make.</summary>
    private Func<ProvisionLease, CancellationToken, Task>? _provisionTeardown;

    /// <summary>Whether DisconnectAsync has run; latched first so a second call is a no-op.</summary>
    private bool _disconnected;

    internal DeviceConnection(
        IReadOnlyList<Driver> drivers,
        Profile profile,
        InstanceRef instanceRef,
        IReadOnlyList<DeviceProfile>? members = null)
    {
        Drivers = drivers;
        Profile = profile;
        Ref = instanceRef;
        Members = members ?? [];

        foreach (var driver in drivers) driver.Changed += OnDriverChanged;
    }

    /// <summary>The drivers this session connects, in the order they are initialized.</summary>
    public IReadOnlyList<Driver> Drivers { get; }

    /// <summary>What this session drives — a thing on the machine, or the machine itself.</summary>
    public Profile Profile { get; }

    /// <summary>Its coordinates, naming the environment when these devices are its replicas.</summary>
    public InstanceRef Ref { get; }

    /// <summary>The device profiles this session stands for — itself, or an environment's replicas.</summary>
    public IReadOnlyList<DeviceProfile> Members { get; }

    /// <summary>The profile's own client bound, otherwise the sum of its members' bounds.</summary>
    /// <remarks>
    /// Drivers are initialized one after another, so the members' bounds add up.
    /// A member without a client adds nothing; without members there is no bound.
    /// </remarks>
    private TimeSpan? ConnectLimit()
    {
        // A profile's own client bound wins over its members, even when it has members.
        if (Profile is DeviceProfile device && device.Client is { } own) return own.ConnectLimit();
        if (Members.All(member => member.Client is null)) return null;
        // Members without a client add zero. When no member has a client, null is returned above
        // instead, so there is no deadline.
        return Members.Aggregate(TimeSpan.Zero, (sum, member) => sum + (member.Client?.ConnectLimit() ?? TimeSpan.Zero));
    }

    /// <summary>A connect limit in human units — seconds, but minutes once it stops being legible.</summary>
    private static string DescribeLimit(TimeSpan limit) =>
        limit < TimeSpan.FromMinutes(1) ? $"{limit.TotalSeconds:0} s" : $"{limit.TotalMinutes:0.#} min";

    /// <summary>False once disconnected.</summary>
    public bool IsActive => !_disconnected;

    /// <summary>True only when there is at least one driver and every driver is ready.</summary>
    public bool IsReady => Drivers.Count > 0 && Drivers.All(d => d.Status.IsReady);

    /// <summary>Raised when a driver changes, and after a disconnect completes, so the owner can re-summarize.</summary>
    public event Action? Changed;

    /// <summary>The lease of the provisioned device this session's own profile names, if any.</summary>
    public ProvisionLease? ProvisionLease => _provisioned.Find(p => p.Device.Id == Profile.Id)?.Lease;

    /// <summary>
    /// Attach the names this connection adopted, and the release to run when it ends.
    /// </summary>
    internal void AttachProvisioned(
        IReadOnlyList<ProvisionedDevice> provisioned,
        Func<ProvisionLease, CancellationToken, Task> teardown)
    {
        // Copied into a new list, so later changes to the caller's list do not reach this session.
        _provisioned = [.. provisioned];
        _provisionTeardown = teardown;
    }

    /// <summary>
    /// Hand over the leases adopted by this connection without releasing them;
    /// the caller becomes responsible for their release.
    /// </summary>
    internal IReadOnlyList<ProvisionLease> DetachProvisionLeases()
    {
        // Once detached, a later DisconnectAsync has no teardown and releases nothing, because the
        // caller now owns the leases.
        var leases = _provisioned.ConvertAll(p => p.Lease);
        _provisioned = [];
        _provisionTeardown = null;
        return leases;
    }

    /// <summary>Connect the device(s) to BridaVan Agent OS and wait until all are ready.</summary>
    /// <remarks>
    /// Throws a <see cref="TimeoutException"/> when the drivers cannot connect before the shared deadline.
    /// </remarks>
    public async Task InitAsync(CancellationToken cancellationToken = default)
    {
        // A null limit means no member has a client, so no CancelAfter is set and only the
        // caller's token can stop the wait.
        var limit = ConnectLimit();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One deadline covers every driver, as the limit is the sum of their bounds. With members
        // allowing 30 s and 90 s, the whole connect has 2 min.
        if (limit is { } bound) deadline.CancelAfter(bound);

        try
        {
            // Drivers connect one at a time in list order, which is why their bounds add up.
            foreach (var driver in Drivers) await InitWithinAsync(driver, deadline.Token);
        }
        catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            // TimeoutException, deliberately: an OperationCanceledException would read
            // as the caller's own cancellation.
            throw new TimeoutException(
                $"'{Profile.Name}' did not connect within {DescribeLimit(limit.GetValueOrDefault())}. "
                    + (Profile is EnvironmentProfile
                        ? "To wait longer, raise connectTimeoutMs in the clients of its devices."
                        : "To wait longer, raise connectTimeoutMs in the profile's client."),
                e);
        }
    }

    /// <summary>
    /// Wait for one device, rather than forgetting that it is here.
    /// </summary>
    /// <remarks>
    /// When the deadline passes before the driver's connect finishes, that connect
    /// is left to resolve in the background and cleaned up by <see cref="ReleaseWhenLateAsync"/>.
    /// </remarks>
    private async Task InitWithinAsync(Driver driver, CancellationToken deadline)
    {
        // The same deadline token goes to the driver, so a connect that honours cancellation stops
        // at the shared limit too.
        var init = driver.InitAsync(deadline);

        try
        {
            // WaitAsync stops waiting at the deadline even if the driver ignores the token; the
            // connect keeps running underneath.
            await init.WaitAsync(deadline);
        }
        catch (OperationCanceledException) when (!init.IsCompleted)
        {
            // Not awaited: it has to outlive this call, which rethrows so InitAsync turns the
            // cancellation into a timeout.
            ReleaseWhenLateAsync(driver, init);
            throw;
        }
    }

    /// <summary>
    /// Let a stranded connect resolve, then close its client if the session was disconnected meanwhile.
    /// </summary>
    private async Task ReleaseWhenLateAsync(Driver driver, Task init)
    {
        try
        {
            // A connect that ends in cancellation or in a tolerated failure falls through to the
            // check below; other exceptions escape the detached task unobserved.
            await init;
        }
        catch (Exception ex) when (ex is OperationCanceledException || Boundary.Tolerates(ex))
        {
            // Its failure is its own to report, and will be — through its Status.
        }

        // Only a session that was disconnected while this connect ran still owes the close; a live
        // session keeps the client it just opened.
        if (_disconnected && driver.Client is { IsIdle: true, IsConnected: true } client)
        {
            try
            {
                await client.DisconnectAsync();
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
            }

            // The owner re-summarizes here because DisconnectAsync raised Changed before this late
            // close happened.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Take the session's execution lease — non-read-only tool execution against it.
    /// </summary>
    /// <remarks>
    /// Dispose the returned handle, or pass it to <see cref="ReleaseExecutionLease"/>, to release it.
    /// </remarks>
    public async Task<IDisposable> AcquireExecutionLeaseAsync(CancellationToken cancellationToken = default)
    {
        // Holds at most one lease at a time, because the semaphore is created with a count of 1.
        // Cancelling the wait throws and takes no lease.
        await _executionGate.WaitAsync(cancellationToken);
        return new ExecutionLease(_executionGate);
    }

    /// <summary>Release a lease from <see cref="AcquireExecutionLeaseAsync"/> — same as disposing it.</summary>
    public static void ReleaseExecutionLease(IDisposable lease) => lease.Dispose();

    /// <summary>
    /// Releases one lease instance exactly once.
    /// </summary>
    private sealed class ExecutionLease(SemaphoreSlim gate) : IDisposable
    {
        /// <summary>
        /// The first Dispose nulls the captured gate, so any later Dispose releases nothing and
        /// cannot push the count above 1.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref gate, null)?.Release();
    }

    /// <summary>
    /// Stop the session: destroy its drivers, close clients left idle but connected,
    /// and release every adopted lease.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // The flag is set before any await, so a second call returns at once. Ready and
        // late-connect checks also see it immediately.
        if (_disconnected) return;
        _disconnected = true;
        Exception? firstError = null;

        foreach (var driver in Drivers)
        {
            // Unsubscribing before destroy means the driver's own change events during teardown do
            // not reach Changed. The single event comes at the end.
            driver.Changed -= OnDriverChanged;
            try { await driver.DestroyAsync(cancellationToken); }
            catch (Exception ex) { firstError ??= ex; }
        }

        // Close any client that is idle but still connected.
        foreach (var driver in Drivers)
        {
            // Destroying a driver can leave its client connected but idle, and this pass closes
            // it.
            if (driver.Client is { IsIdle: true, IsConnected: true } c)
            {
                try { await c.DisconnectAsync(cancellationToken); }
                catch (Exception ex) { firstError ??= ex; }
            }
        }

        // A manual connect has no teardown, so its adopted devices keep their leases.
        if (_provisionTeardown is { } teardown)
        {
            foreach (var entry in _provisioned)
            {
                // Each lease is released on its own, so one tolerated failure does not stop the
                // rest from being released.
                try { await teardown(entry.Lease, cancellationToken); }
                catch (Exception ex) when (Boundary.Tolerates(ex)) { /* best effort */ }
            }
        }

        // Raised even when teardowns failed, so the owner always sees the disconnect.
        Changed?.Invoke();

        if (firstError is not null) ExceptionDispatchInfo.Capture(firstError).Throw();
    }

    /// <summary>All secrets provisioned for this session, aggregated across every device in it.</summary>
    public IReadOnlyList<InstanceSecret> ProvisionSecrets() => [.. _provisioned.SelectMany(p => p.Secrets.Select(s =>
                new InstanceSecret(
                    p.Device.Id + "-" + s.Name,
                    s.Value,
                    $"{s.Description} Device: '{p.Device.Name}', instance {p.Lease.Instance.InstanceId}."
                )))];

    private void OnDriverChanged() => Changed?.Invoke();
}

/// <summary>
/// A device taken from a provision, with its lease and the secrets its instance published.
/// </summary>
internal sealed record ProvisionedDevice(
    DeviceProfile Device,
    ProvisionLease Lease,
    IReadOnlyList<InstanceSecret> Secrets);
