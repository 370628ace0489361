using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools;
using BridaVan.Tools.Drivers.Base;

namespace BridaVan.Devices.Drivers;

/// <summary>
/// A target whose connection and screen are both derived on demand, so a lost link
/// clears the projection. The target owns the vision and the state follows the
/// connection; the device and screen arrive through the factories.
/// </summary>
internal sealed class ScreenTarget<TDevice, TScreen>(
    string @class,
    Func<string> name,
    Func<TargetState> state,
    Func<TDevice?> device,
    Func<TDevice, ModelVision, TScreen> screenOf,
    Func<TScreen, ScreenProjection> projection,
    IReadOnlyList<Capability> capabilities) : ITarget, IScreenTarget<TScreen>
    where TDevice : class
    where TScreen : class
{
    /// <summary>
    /// Guards _vision, _screen and _screenFor together, so a screen is never paired with a stale
    /// key or vision.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Func<string> _name = name;
    private readonly Func<TargetState> _state = state;
    private readonly Func<TDevice?> _device = device;
    private readonly Func<TDevice, ModelVision, TScreen> _screenOf = screenOf;
    private readonly Func<TScreen, ScreenProjection> _projection = projection;
    private readonly IReadOnlyList<Capability> _capabilities = capabilities;
    private ModelVision? _vision;
    private object? _screenFor;
    private TScreen? _screen;

    /// <summary>
    /// Id and Name come from the same delegate, so they are always equal and evaluated on each
    /// read.
    /// </summary>
    public string Id => _name();

    public string Name => _name();

    public string Class { get; } = @class;

    public TargetState State => _state();

    public ScreenProjection? Projection
    {
        get
        {
            TScreen? screen = Screen;
            // Built afresh from the current screen on every read. It is null when nothing is bound
            // or the device is gone.
            return screen is null ? null : _projection(screen);
        }
    }

    /// <summary>
    /// When supplied, CapabilitiesNow overrides the captured set on every read. A null result falls
    /// back to the captured set.
    /// </summary>
    public IReadOnlyList<Capability> Capabilities => CapabilitiesNow?.Invoke() ?? _capabilities;

    /// <summary>
    /// The capability set as it stands, consulted at every read when supplied;
    /// otherwise the captured set is used.
    /// </summary>
    public Func<IReadOnlyList<Capability>>? CapabilitiesNow { get; init; }

    /// <summary>
    /// The key the screen is cached under, where the device is not the whole of what
    /// the screen depends on. Null when it is.
    /// </summary>
    public Func<object?>? ScreenKey { get; init; }

    public event Action<ITarget>? Changed;

    /// <summary>
    /// Raises <see cref="Changed"/> for this target.
    /// </summary>
    public void NotifyChanged() => Changed?.Invoke(this);

    /// <summary>
    /// The device as it stands, or null when it cannot be reached.
    /// </summary>
    public TDevice? DeviceNow => _device();

    /// <summary>
    /// The device behind the target, or the refusal it is reached through: the link
    /// was lost after the dispatch and before the device could be used.
    /// </summary>
    public TDevice Device() =>
        _device() ?? throw new DeviceUnreachableException(Unreachable(), null);

    public TScreen? Screen
    {
        get
        {
            // Resolved before the gate, so the cache responds to whatever the
            // device reference says now rather than to a key captured earlier.
            TDevice? device = _device();
            // The key is compared by reference, so only the same instance reuses the cached
            // screen.
            object? key = ScreenKey is not null ? ScreenKey() : device;
            lock (_gate)
            {
                // Returns null without clearing the cache, so a device that comes back under the
                // same key gets its old screen.
                if (_vision is not { } vision || device is null) return null;
                if (_screen is null || key != _screenFor)
                {
                    // Built under the lock, so concurrent reads build at most one screen per key.
                    _screen = _screenOf(device, vision);
                    _screenFor = key;
                }

                return _screen;
            }
        }
    }

    /// <summary>
    /// The refusal a reach on an unreachable target surfaces as.
    /// </summary>
    public Func<string> Unreachable { get; set; } = DefaultUnreachable;

    /// <summary>
    /// Selects the screen to work with, without connecting to anything: a screen that
    /// cannot be reached simply yields none.
    /// </summary>
    public Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default)
    {
        // Cancellation is only checked before binding. Nothing after it can be cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            _vision = vision;
            // Clearing the screen forces the next read to rebuild it with the new vision, even
            // under the same key.
            _screen = null;
            // The key survives: bound to the same device it still names the same
            // screen, and one bound to a different vision is rebuilt regardless.
        }

        return Task.CompletedTask;
    }

    private static string DefaultUnreachable() =>
        "The device could not be reached: it is not connected. Connect it in the Device Center, "
        + "then start the run again.";
}

/// <summary>
/// Helpers shared by the screen targets.
/// </summary>
internal static class ScreenTargets
{
    /// <summary>
    /// Whether the dispatched device can be reached at all. A destroyed device is
    /// 'offline' rather than merely unavailable: it is not recoverable.
    /// </summary>
    public static TargetState StateOf(bool destroyed, bool connected) =>
        destroyed ? TargetState.Removed :
            connected ? TargetState.Ready : TargetState.Lost;
}
