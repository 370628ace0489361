using BridaVan.Reporting;
using BridaVan.Tools.Ios;

namespace BridaVan.Drivers.Ios;

/// <summary>
/// Drives a simulator through the device-layer SDK
/// (<see cref="IdbIosAgentOs"/>).
/// <see cref="InitAsync"/> connects it (or starts + connects a managed
/// <c>idb_companion</c>); <see cref="DestroyAsync"/> disposes it.
/// </summary>
public sealed class IosSimulatorDriver : Driver
{
    private readonly IosSimulatorProfile _profile;
    private IdbIosAgentOs? _agentOs;
    private bool _destroyed;

    public IosSimulatorDriver(IosSimulatorProfile profile)
    {
        _profile = profile;
        Name = profile.Name;
    }

    public bool IsDestroyed => _destroyed;

    /// <summary>What we drive or drove: the companion we attached to, or for
    /// a managed device the (per-UDID) companion we start — its endpoint once
    /// connected, a "managed" note before that.</summary>
    public string Endpoint =>
        _profile.Managed ? _agentOs?.Endpoint ?? "managed · " + _profile.Udid
                         : $"{_profile.Host}:{_profile.Port}";

    /// <summary>The live device layer once connected.</summary>
    public IIosAgentOs? DeviceLayer => _agentOs;

    public override DriverStatus Status =>
        new IosSimulatorDriverStatus(_agentOs is not null, Endpoint);

    /// <summary>
    /// Empty until connected, so no screenshot capability is offered before InitAsync or after
    /// DestroyAsync.
    /// </summary>
    public override IReadOnlyList<Target> Targets => _agentOs is not null
        ? [new Target
        {
            Name = string.IsNullOrEmpty(Name) ? "ios" : Name,
            // A device isn't a screen/window of the local machine: it gets a
            // connection surface.
            Locator = new ConnectionSurfaceLocator(),
            Capabilities = [new IosScreenshotCapability(this)]
        }]
        : [];

    public override async Task InitAsync(CancellationToken ct = default)
    {
        // A second call after connecting does nothing, and a destroyed driver never reconnects.
        if (_agentOs is not null || _destroyed) return;
        // Managed mode starts a companion for the UDID; otherwise it attaches to Host:Port.
        var agentOs = _profile.Managed
            ? await IdbIosAgentOs.StartLocalCompanionAsync(_profile.Udid, ct: ct)
            : new IdbIosAgentOs(_profile.Host, _profile.Port);
        try
        {
            await agentOs.ConnectAsync(ct);
        }
        catch
        {
            await TryDisposeAsync(agentOs);   // don't leak a connection we hold
            throw;
        }
        if (_destroyed)
        {
            await TryDisposeAsync(agentOs);
            return;
        }
        // Assigned only after ConnectAsync succeeds, so Status and Targets never report a
        // half-connected device.
        _agentOs = agentOs;
        NotifyChanged();
    }

    public override async Task DestroyAsync(CancellationToken ct = default)
    {
        if (_destroyed) return;
        // Set first, so any later InitAsync returns without reconnecting.
        _destroyed = true;
        var agentOs = _agentOs;
        if (agentOs is not null)
        {
            // Cleared before disposal, so Screenshot and Targets stop using the connection being
            // closed.
            _agentOs = null;
            await TryDisposeAsync(agentOs);
        }
        NotifyChanged();
    }

    /// <summary>
    /// Blocks the caller until the async screenshot completes; throws when never connected or
    /// already destroyed.
    /// </summary>
    internal byte[] Screenshot() =>
        (_agentOs ?? throw new InvalidOperationException("Simulator is not connected."))
        .ScreenshotAsync().GetAwaiter().GetResult().PngBytes;

    // Best-effort close of a kept connection.
    private static async Task TryDisposeAsync(IdbIosAgentOs agentOs)
    {
        try { await agentOs.DisposeAsync(); }
        catch { /* best effort while tearing down */ }
    }
}
