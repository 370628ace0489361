using BridaVan.Devices.Drivers.Adb;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Drivers.Idb;
using BridaVan.Devices.Drivers.Playwright;
using BridaVan.Surface;

namespace BridaVan.Operations.Run.Engine.CustomTools;

/// <summary>
/// Concrete typed device values handed to a generated tool script — passed as the constructor
/// arguments of the tools it instantiates.
/// </summary>
/// <remarks>
/// Always the neutral base (<see cref="Surface"/>) for SDK tools, plus the
/// device-specific output of the target it is built for. <see cref="PerTarget"/> builds one
/// context per target, so a tool is effectively instantiated once per device and acts on it by
/// targeting <c>Surface[&lt;device&gt;]</c>.
/// </remarks>
public readonly struct ScriptDeviceContext
{
    /// <summary>Neutral surface — the base for SDK tools and the SDK's default target.</summary>
    public BridaVan.Surface.ISurface Surface { get; init; }

    /// <summary>Computer device output — null if no computer target in this run.</summary>
    public ComputerTarget? Computer { get; init; }

    /// <summary>Web device output — null if no web target in this run.</summary>
    public WebTarget? Web { get; init; }

    /// <summary>Android device output — null if no Android target in this run.</summary>
    public AndroidTarget? Android { get; init; }

    /// <summary>iOS device output — null if no iOS target in this run.</summary>
    public IosTarget? Ios { get; init; }

    /// <summary>
    /// No devices — for standalone-CLI or no-target scripts.
    /// </summary>
    public static ScriptDeviceContext None => default;

    /// <summary>
    /// Context for one designated target: the neutral <see cref="Surface"/> plus only that target
    /// cast to its concrete type — so a tool instantiated for <paramref name="target"/> carries
    /// exactly that device. A <see langword="null"/> target yields a context with only the surface.
    /// </summary>
    public static ScriptDeviceContext For(BridaVan.Surface.ISurface surface, ITarget? target) => new()
    {
        Surface = surface,
        Computer = target as ComputerTarget,
        Web = target as WebTarget,
        Android = target as AndroidTarget,
        Ios = target as IosTarget,
    };

    /// <summary>
    /// One context per target a run can act on (the neutral surface plus that target's concrete
    /// device); a single surface-only context for a surface with no targets — e.g. tests or the
    /// standalone CLI.
    /// </summary>
    public static IReadOnlyList<ScriptDeviceContext> PerTarget(BridaVan.Surface.ISurface surface) =>
        surface.Targets.Count == 0
            ? [For(surface, null)]
            : surface.Targets.Select(target => For(surface, target)).ToArray();
}
