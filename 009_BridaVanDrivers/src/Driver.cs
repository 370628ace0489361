namespace BridaVan.Drivers;

public abstract class Driver
{
    public event Action? Changed;

    protected void NotifyChanged() => Changed?.Invoke();

    public string Name { get; set; } = "";
    public abstract DriverStatus Status { get; }

    public abstract Task InitAsync(CancellationToken ct = default);
    public abstract Task DestroyAsync(CancellationToken ct = default);

    public virtual DeviceStatus? Host => null;
    /// <summary>
    /// Derived from Host, so a driver that doesn't override Host always reports disconnected.
    /// </summary>
    public bool IsConnected => Host is not null;
    public virtual IReadOnlyList<Target> Targets => [];
}
