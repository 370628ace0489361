namespace BridaVan.Drivers;

public abstract class Client : IAsyncDisposable
{
    public event Action? Changed;

    protected void NotifyChanged() => Changed?.Invoke();

    public abstract bool IsConnected { get; }

    public abstract DeviceStatus Host { get; }

    public abstract Task ConnectAsync(CancellationToken ct = default);
    public abstract Task DisconnectAsync(CancellationToken ct = default);

    /// <summary>
    /// Disposal only runs DisconnectAsync with no cancellation token and does nothing else.
    /// </summary>
    public virtual ValueTask DisposeAsync() => new(DisconnectAsync());
}
