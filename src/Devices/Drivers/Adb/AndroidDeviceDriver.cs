using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Tools.Android;

namespace BridaVan.Devices.Drivers.Adb;

/// <summary>
/// Drives one Android device through an adb connection. Targets names the
/// device's own display — where the device is not connected, Targets is
/// empty — and that display is the driver's whole resource: a screen target,
/// bound to the shared vision facet the run supplies, observing and acting on
/// it.
/// </summary>
public sealed class AndroidDeviceDriver : Driver
{
    private readonly AndroidClientSpec _spec;
    private AndroidAdbClient? _client;
    private bool _destroyed;

    /// <summary>
    /// Null before the first init, after destroy, and after the liveness check found the device
    /// gone.
    /// </summary>
    private System.Threading.Timer? _aliveTimer;

    /// <summary>
    /// Created lazily and kept across reconnects, so subscribers to its Changed event stay
    /// attached.
    /// </summary>
    private AndroidTarget? _target;

    /// <summary>The target class ids resolve against.</summary>
    public const string TargetClass = "android";

    public AndroidDeviceDriver(AndroidClientSpec spec, string name)
    {
        // The display's identity and state track the driver's own.
        Changed += () => _target?.NotifyChanged();
        _spec = spec;
        Name = name;
    }

    public override bool IsDestroyed => _destroyed;

    public string Serial => _spec.Serial;

    public override IDriverStatus Status => new AndroidDeviceDriverStatus(
        IsConnected: _client is not null,
        Serial: _spec.Serial
    );

    public override IReadOnlyList<BridaVan.Surface.ITarget> Targets =>
        _client is null ? [] : [Target];

    /// <summary>
    /// The device's display as a target, built on first use and tracking the
    /// driver's state, name and connection.
    /// </summary>
    internal AndroidTarget Target =>
        _target ??= new AndroidTarget(new ScreenTarget<AndroidAdbClient, AndroidScreen>(
            TargetClass,
            () => NameOr(TargetClass),
            () => ScreenTargets.StateOf(_destroyed, _client is not null),
            () => _client,
            (device, vision) => new AndroidScreen(device, vision.Coordinates, vision.ImageScaler),
            screen => screen.Projection,
            AndroidCapabilities.Default())
        {
            Unreachable = () =>
                $"The connection to the Android device '{Serial}' could not be established: "
                + "it is not connected. Connect the device in the Device Center, then start "
                + "the run again.",
        });

    /// <summary>
    /// Opens the connection to the device and starts a periodic liveness check.
    /// A no-op when the connection is already up, or once the driver was
    /// destroyed: a destroyed driver cannot be revived by a late init.
    /// </summary>
    public override async Task InitAsync(CancellationToken cancellationToken = default)
    {
        // A client already set means a second init would open a duplicate connection and a second
        // timer.
        if (_client is not null || _destroyed)
        {
            return;
        }

        // Its own connection on the spec's device serial.
        var client = new AndroidAdbClient(_spec.Serial);
        try
        {
            // On failure the client is never stored, so the driver stays disconnected and a later
            // init may retry.
            await client.ConnectAsync(cancellationToken);
        }
        catch
        {
            // A dispose that fails as well is swallowed, so the original
            // failure surfaces as the one to report.
            await TryDisposeAsync(client);
            throw;
        }

        if (_destroyed)
        {
            await TryDisposeAsync(client);
            return;
        }

        // Stored before the timer starts, so the first check never finds the client missing.
        _client = client;

        // The liveness check nulls the timer when the device drops, so this only catches a timer
        // left by some other path; disposing it stops a second check running alongside the new
        // one.
        if (_aliveTimer is not null)
        {
            await _aliveTimer.DisposeAsync();
        }

        // Checks every three seconds whether the device is still connected.
        _aliveTimer = new System.Threading.Timer(
            async _ => await CheckAliveAsync(),
            null,
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(3)
        );

        NotifyChanged();
    }

    public override async Task DestroyAsync(CancellationToken cancellationToken = default)
    {
        if (_destroyed)
        {
            return;
        }

        // Set first, so a liveness check already running returns early instead of racing this
        // teardown.
        _destroyed = true;

        if (_aliveTimer is not null)
        {
            await _aliveTimer.DisposeAsync();
        }
        _aliveTimer = null;

        var client = _client;
        if (client is not null)
        {
            // Cleared before disposal, so Targets and Status report disconnected even while the
            // dispose is still awaited.
            _client = null;
            await TryDisposeAsync(client);
        }

        NotifyChanged();
    }

    /// <summary>
    /// Looks for the device among the connections <c>adb</c> reports as up; when
    /// it is gone, stops the liveness check, drops this driver's connection and
    /// notifies the change. A device that comes back is reconnected by the next
    /// <see cref="Driver.InitAsync"/>.
    /// </summary>
    private async Task CheckAliveAsync()
    {
        // Read once into a local, so a concurrent destroy that clears the field cannot swap the
        // client mid-check.
        var client = _client;
        if (client is null || _destroyed)
        {
            return;
        }

        bool alive;
        try
        {
            alive = (await client.GetConnectedDevicesSerialNumbersAsync()).Contains(_spec.Serial);
        }
        catch (Exception exc) when (Boundary.Tolerates(exc))
        {
            // A failed query counts as a lost device: the connection is dropped rather than kept
            // on a device that cannot be reached.
            alive = false;
        }
        if (alive || !ReferenceEquals(_client, client))
        {
            return;
        }

        // Disposed synchronously because this runs on the timer's own callback; awaiting an async
        // dispose here would wait on this same callback to finish.
        _aliveTimer?.Dispose();
        _aliveTimer = null;
        // Clearing the field lets the next InitAsync reconnect, since InitAsync returns early only
        // while a client is set.
        _client = null;
        await TryDisposeAsync(client);

        NotifyChanged();
    }

    /// <summary>
    /// Disposes <paramref name="client"/>, swallowing — never propagating — a
    /// tolerated failure to do so.
    /// </summary>
    private static async Task TryDisposeAsync(AndroidAdbClient client)
    {
        try
        {
            await client.DisposeAsync();
        }
        catch (Exception exc) when (Boundary.Tolerates(exc))
        {
        }
    }
}
