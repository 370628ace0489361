using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Surface;
using BridaVan.Tools.Ios;

namespace BridaVan.Devices.Drivers.Idb;

/// <summary>
/// The iOS simulator driver: manages an <c>idb</c> companion and exposes the one
/// surface <see cref="IosTarget"/>.
/// </summary>
/// <remarks>
/// <para>
/// idb lives inside the driver — no driver-facing Commands layer. The
/// driver frees its ONE real resource (the companion connection) in
/// <see cref="DestroyAsync"/>; a target can never release it because a target can outlive any call.
/// </para>
/// <para>
/// Connection is driver-owned: <see cref="InitAsync"/> establishes it, the target only ever
/// reads the connected client. An <c>idb_companion</c> dying is the driver's failure to handle,
/// not the target's tolerance problem.
/// </para>
/// </remarks>
public sealed class IosSimulatorDriver : Driver
{
    /// <summary>The stable target class this driver's target declares.</summary>
    public const string TargetClass = "ios";

    private readonly IosClientSpec _spec;

    // Lock-free: a driver mutates from exactly one thread (the run's setup caller).
    private IosIdbClient? _client;
    private bool _destroyed;
    private IosTarget? _target;

    /// <summary>Builds the driver from its compiled profile entry — no side effects.</summary>
    /// <param name="spec">The client section of the profile.</param>
    /// <param name="name">The profile's human name; keys the live Center node.</param>
    public IosSimulatorDriver(IosClientSpec spec, string name)
    {
        _spec = spec;
        Name = name;

        // A client's lifecycle belongs to the device: its screen's identity flips
        // through the same event a setup or a retry uses — one path, not a second bookkeeping
        // site. The connection coming up is observable: Status reports it.
        Changed += () => _target?.NotifyChanged();
    }

    /// <inheritdoc />
    public override bool IsDestroyed => _destroyed;

    /// <summary>The companion address — the live one even for a managed companion.</summary>
    public string Endpoint =>
        _spec.Managed
            ? _client?.Endpoint ?? $"managed · {_spec.Udid}"
            : $"{_spec.Host}:{_spec.Port}";

    /// <inheritdoc />
    public override IDriverStatus Status => new IosSimulatorDriverStatus(
        IsConnected: _client is not null,
        Endpoint: Endpoint
    );

    /// <summary>
    /// One target — only while connected. A driver whose client is down publishes none: its
    /// screen is not there to be matched, and the Center reads an empty driver as what it is.
    /// </summary>
    public override IReadOnlyList<ITarget> Targets => _client is not null
        ? [Target]
        : [];

    /// <summary>This driver's surface target — created on first use, and driver-owned.</summary>
    internal IosTarget Target => _target ??= new IosTarget(
        new ScreenTarget<IosIdbClient, IosScreen>(
            TargetClass,
            name: () => NameOr(TargetClass),
            state: () => ScreenTargets.StateOf(destroyed: _destroyed, connected: _client is not null),
            device: () => _client,
            screenOf: (device, vision) => new IosScreen(device, vision.Coordinates, vision.ImageScaler),
            projection: static screen => screen.Projection,
            capabilities: IosCapabilities.Default()
        )
        {
            Unreachable = () =>
                $"The connection to the iOS simulator at '{Endpoint}' could not be established: it is not connected. Connect the device in the Device Center, then start the run again."
        }
    );

    // --- Lifecycle -------------------------------------------

    /// <inheritdoc />
    /// <remarks>Re-entrant: the run's setup step can retry after a transient timeout.</remarks>
    public override async Task InitAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing when already connected or destroyed, so a setup retry never opens a second
        // connection and a destroyed driver never reconnects.
        if (_client is not null || _destroyed)
            return;

        // A managed profile starts a local companion for the given Udid, while an unmanaged one
        // only builds a client for the configured host and port; both still need ConnectAsync
        // before use.
        var client = _spec.Managed
            ? await IosIdbClient.StartLocalCompanionAsync(_spec.Udid!, cancellationToken: cancellationToken)
            : new IosIdbClient(_spec.Host!, _spec.Port);

        try
        {
            // If the connect fails, the client is never stored, so Status keeps reporting
            // disconnected and a later InitAsync can try again from scratch.
            await client.ConnectAsync(cancellationToken);
        }
        catch
        {
            // The half-built client is released before the original failure is rethrown, so a
            // failed attempt does not leave a started companion behind.
            await TryDisposeAsync(client);
            throw;
        }

        if (_destroyed)
        {
            await TryDisposeAsync(client);
            return;
        }

        // Stored only after a successful connect: Targets and Status treat any non-null client as
        // connected.
        _client = client;

        // Raises Changed, which the constructor forwards to the target, so its state moves to
        // connected.
        NotifyChanged();
    }

    /// <inheritdoc />
    /// <remarks>
    /// <para>Destroys the ONE real resource the driver owns — the companion connection
    /// (killing a managed companion included). Idempotent.</para>
    /// <para>No <c>StaleConnectionException</c> handling here, by design: on the Idb track the
    /// driver owns the connection, and an open run is its exclusive entitlement — the other
    /// Durability track. The boundary this driver needs is the concrete <c>IosGrpcException</c>,
    /// handled per method inside <see cref="IosIdbClient"/>, caught where it IS the boundary.</para>
    /// </remarks>
    public override async Task DestroyAsync(CancellationToken cancellationToken = default)
    {
        // Idempotent: a second call returns before touching the client or raising Changed again.
        if (_destroyed)
            return;
        // Set before the release is awaited so a concurrent InitAsync sees a destroyed driver and
        // does not reconnect.
        _destroyed = true;

        if (_client is { } client)
        {
            // Cleared before disposal, so Targets and Status already read disconnected even if
            // disposal throws.
            _client = null;
            await TryDisposeAsync(client);
        }

        // Raised after the release so the target's state change reflects both the destroyed flag
        // and the dropped client.
        NotifyChanged();
    }

    private static async Task TryDisposeAsync(IosIdbClient client)
    {
        // A best-effort release at the end of a device's life: nothing reads the connection afterwards.
        try
        {
            await client.DisposeAsync();
        }
        catch (Exception exception)
        {
            // Only failures the boundary tolerates are swallowed; anything else still reaches the
            // caller of InitAsync or DestroyAsync.
            if (!Boundary.Tolerates(exception))
                throw;
        }
    }
}
