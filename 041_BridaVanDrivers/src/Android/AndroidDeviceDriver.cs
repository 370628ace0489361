using BridaVan.Models.BridaVan.Generated.Models;
using BridaVan.SendData;
using BridaVan.Tools.Android;

namespace BridaVan.Drivers.Android;

/// <summary>
/// A driver targeting an Android device connected via adb, exposing a single screenshot <see cref="Target" />. Backed by a real
/// <see cref="AdbAndroidAgentOs" /> created by <see cref="InitAsync" /> after construction.
/// </summary>
public sealed class AndroidDeviceDriver : Driver
{
    /// <summary>
    /// The device-specific profile (adb serial, label).
    /// </summary>
    private readonly AndroidDeviceProfile _profile;

    private AdbAndroidAgentOs? _agentOs;

    private bool _destroyed;

    private Timer? _aliveTimer;

    public AndroidDeviceDriver(AndroidDeviceProfile profile)
    {
        _profile = profile;
        Name = profile.Name;
    }

    /// <summary>
    /// Whether <see cref="DestroyAsync" /> has been called.
    /// </summary>
    public bool IsDestroyed => _destroyed;

    /// <summary>
    /// The adb serial from the profile.
    /// </summary>
    public string Serial => _profile.Serial;

    /// <summary>
    /// The underlying adb agent OS controlling this device, or <c>null</c> until <see cref="InitAsync" /> has opened the connection
    /// (and again after <see cref="DestroyAsync" />). Capabilities read it to dispatch each action to the device.
    /// </summary>
    public IAndroidAgentOs? DeviceLayer => _agentOs;

    /// <inheritdoc />
    public override DriverStatus Status => new AndroidDeviceDriverStatus(IsConnected: _agentOs is not null, _profile.Serial);

    /// <inheritdoc />
    public override IReadOnlyList<Target> Targets =>
        _agentOs is null
            ? Array.Empty<Target>()
            : new List<Target>
            {
                new()
                {
                    // A profile with no name falls back to the target name "android".
                    Name = string.IsNullOrEmpty(Name) ? "android" : Name,
                    Locator = new ConnectionSurfaceLocator(),
                    Capabilities = new List<Capability> { new AndroidScreenshotCapability(this) }
                }
            };

    /// <inheritdoc />
    public override async Task InitAsync(CancellationToken ct = default)
    {
        // A second call while connected does nothing, so it never opens a second adb connection.
        // After DestroyAsync the driver is never reconnected.
        if (_agentOs is not null || _destroyed)
        {
            return;
        }

        AdbAndroidAgentOs agentOs = new(_profile.Serial);
        // If ConnectAsync throws, the half-opened agent OS is disposed before the exception is
        // rethrown. _agentOs stays null, so Targets stays empty and a later InitAsync can retry.
        try
        {
            await agentOs.ConnectAsync(ct);
        }
        catch
        {
            await TryDisposeAsync(agentOs);
            throw;
        }
        if (_destroyed)
        {
            await TryDisposeAsync(agentOs);
            return;
        }
        // The connection is stored only after ConnectAsync succeeds, so Status never reports a
        // connection that failed to open.
        _agentOs = agentOs;
        // Any leftover timer is disposed before a new one starts, so a re-init never leaves two
        // liveness polls running.
        _aliveTimer?.Dispose();
        // The first check runs 3 seconds after connecting, then every 3 seconds.
        _aliveTimer = new Timer(CheckAlive, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
        NotifyChanged();
    }

    /// <inheritdoc />
    public override async Task DestroyAsync(CancellationToken ct = default)
    {
        if (_destroyed)
        {
            return;
        }

        // The flag is set before anything is awaited, so CheckAlive and InitAsync running
        // meanwhile see it and return.
        _destroyed = true;
        _aliveTimer?.Dispose();
        _aliveTimer = null;
        AdbAndroidAgentOs? agentOs = _agentOs;
        if (agentOs is not null)
        {
            // The field is cleared before disposal so Targets and Status report the device as gone
            // while the dispose is still pending.
            _agentOs = null;
            await TryDisposeAsync(agentOs);
        }
        NotifyChanged();
    }

    /// <summary>
    /// Capture and return a fresh screenshot PNG of the device. Dispatched to the adb connection by
    /// <see cref="AndroidScreenshotCapability" />.
    /// </summary>
    internal byte[] Screenshot() => (_agentOs ?? throw new InvalidOperationException("Device is not connected.")).ScreenshotAsync().GetAwaiter().GetResult().PngBytes;

    /// <summary>
    /// Liveness poll: clears the connection (and stops the timer) when the device serial has disappeared from <c>adb devices</c>.
    /// </summary>
    private void CheckAlive(object? _)
    {
        // This is a local copy because DestroyAsync can clear the field on another thread during
        // the poll.
        AdbAndroidAgentOs? agentOs = _agentOs;
        if (agentOs is null || _destroyed)
        {
            return;
        }

        bool alive;
        try
        {
            // This blocks the timer thread on the adb query. Any failure to list devices counts as
            // the device being gone.
            alive = agentOs.GetConnectedDevicesSerialNumbersAsync().GetAwaiter().GetResult().Contains(_profile.Serial);
        }
        catch
        {
            alive = false;
        }
        if (alive || !ReferenceEquals(_agentOs, agentOs))
        {
            return;
        }

        _aliveTimer?.Dispose();
        _aliveTimer = null;
        _agentOs = null;
        // Disposal is fire-and-forget. TryDisposeAsync swallows failures, so the discarded task
        // never faults unobserved.
        _ = TryDisposeAsync(agentOs);
        NotifyChanged();
    }

    private static async Task TryDisposeAsync(AdbAndroidAgentOs agentOs)
    {
        try
        {
            await agentOs.DisposeAsync();
        }
        catch
        {
            // Disposing a dead connection is best-effort; the device state is already cleared.
        }
    }
}
