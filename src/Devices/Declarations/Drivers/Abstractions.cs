using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// The base of a connection to a device.
/// </summary>
public abstract class Client : IAsyncDisposable
{
    /// <summary>
    /// Whether the connection is currently up, as reported by the derived client.
    /// </summary>
    public abstract bool IsConnected { get; }

    /// <summary>The status of the device this client is connected to.</summary>
    public abstract DeviceStatus Host { get; }

    /// <summary>
    /// Opens the connection. The token lets a caller abandon a connect that is taking too long.
    /// </summary>
    public abstract Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes the connection. DisposeAsync calls this with the default token, so an implementation
    /// must tolerate being reached through disposal.
    /// </summary>
    public abstract Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether the client is idle right now. Defaults to <c>true</c>; a client
    /// that may be busy overrides this.
    /// </summary>
    public virtual bool IsIdle => true;

    /// <summary>
    /// The endpoint a consumer should connect to, or <see langword="null"/>
    /// for clients with nothing to connect to.
    /// </summary>
    public virtual string? Endpoint => null;

    /// <summary>
    /// Raised when the client's state changed.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Raises <see cref="Changed"/>.
    /// </summary>
    protected void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// Disposal disconnects and wraps that task, so awaiting DisposeAsync awaits the disconnect,
    /// and any exception DisconnectAsync throws surfaces at the await. No cancellation token is
    /// passed, so the disconnect cannot be cancelled through disposal.
    /// </summary>
    public virtual ValueTask DisposeAsync() => new(DisconnectAsync());
}

/// <summary>
/// Identifies a display by an optional id and an optional resolution.
/// </summary>
public sealed record DisplayLocator(int? Id = null, Resolution? Resolution = null);

/// <summary>
/// A display resolution in pixels.
/// </summary>
public sealed record Resolution(int Width, int Height);

/// <summary>
/// A device's connection state together with its companions and drivers.
/// </summary>
public sealed class DeviceStatus
{
    /// <summary>
    /// The device's name. It must be supplied at construction because the property is required.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// Defaults to false when the initializer does not set it.
    /// </summary>
    public bool IsConnected { get; init; }

    /// <summary>This device's companions. Always an array (never null,
    /// matching <see cref="Drivers"/>).
    /// </summary>
    public IReadOnlyList<Companion> Companions { get; init; } = [];

    /// <summary>
    /// This device's drivers. Always an array (never null).
    /// </summary>
    public IReadOnlyList<IDriverStatus> Drivers { get; init; } = [];
}

/// <summary>
/// One entry of a device's companion namespace.
/// </summary>
public sealed class Companion
{
    /// <summary>The companion's key in the device namespace.</summary>
    public required string Name { get; init; }

    /// <summary>The device behind the companion.</summary>
    public required CompanionDeviceStatus Device { get; init; }
}

/// <summary>
/// A companion's device.
/// </summary>
public sealed class CompanionDeviceStatus
{
    /// <summary>
    /// The companion device's name. It is required, so every companion entry carries a name for its
    /// device.
    /// </summary>
    public required string Name { get; init; }
}
