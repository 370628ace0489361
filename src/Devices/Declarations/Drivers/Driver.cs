namespace BridaVan.Devices.Declarations.Drivers;

using BridaVan.Surface;

/// <summary>
/// A device-facing driver for one device, with an Init/Destroy lifecycle.
/// </summary>
public abstract class Driver : IAsyncDisposable
{
    /// <summary>The user-chosen <see cref="Name"/>, else <paramref name="fallback"/>.</summary>
    protected string NameOr(string fallback) => !string.IsNullOrEmpty(Name) ? Name : fallback;

    /// <summary>The device status the driver observed; null by default.</summary>
    public virtual DeviceStatus? Host => null;

    /// <summary>The Client the driver acquired.</summary>
    public virtual Client? Client => null;

    /// <summary>True when <see cref="Host"/> is known.</summary>
    public bool IsConnected => Host != null;

    /// <summary>True once the driver has been destroyed.</summary>
    public virtual bool IsDestroyed => false;

    /// <summary>The classified Surface Targets the driver exposes.</summary>
    public virtual IReadOnlyList<ITarget> Targets => [];

    /// <summary>Acquires this driver's main Target. Overridden by targeted Drivers; otherwise a no-op.</summary>
    public virtual Task LeaseTargetAsync() => Task.CompletedTask;

    /// <summary>Releases the held Target. Overridden by targeted Drivers; otherwise a no-op.</summary>
    public virtual Task ReleaseTargetAsync() => Task.CompletedTask;

    /// <summary>Raised when the driver's observed status may have changed, so its owner can push it down.</summary>
    public event Action? Changed;

    /// <summary>Raises <see cref="Changed"/>.</summary>
    protected void NotifyChanged() => Changed?.Invoke();

    /// <summary>Defaults to <see cref="DestroyAsync"/>.</summary>
    public virtual ValueTask DisposeAsync() => new(DestroyAsync());

    /// <summary>A friendly user-chosen name; optional, empty by default.</summary>
    public string Name { get; set; } = "";

    /// <summary>The driver's status.</summary>
    public abstract IDriverStatus Status { get; }

    /// <summary>Acquires the Client and the device-facing state.</summary>
    public abstract Task InitAsync(CancellationToken cancellationToken = default);

    /// <summary>Releases everything. Also the disposal path.</summary>
    public abstract Task DestroyAsync(CancellationToken cancellationToken = default);
}
