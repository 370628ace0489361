using BridaVan.Models;
using BridaVan.Tools;

namespace BridaVan.Surface;

/// <summary>
/// Whether a target can act at the moment, which gates its tools.
/// </summary>
public enum TargetState
{
    /// <summary>
    /// Being established, so its tools are not available yet.
    /// </summary>
    Connecting,

    /// <summary>
    /// Connected, so its tools are available.
    /// </summary>
    Ready,

    /// <summary>
    /// Its connection was lost, so its tools are not available any more.
    /// </summary>
    Lost,

    /// <summary>
    /// Removed, so its tools are not available.
    /// </summary>
    Removed,
}

/// <summary>
/// What the agent may act on: the targets, the tools that act on them, and the secrets to fill them.
/// </summary>
public interface ISurface
{
    /// <summary>
    /// A description of the surface for the agent.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// The targets.
    /// </summary>
    IReadOnlyList<ITarget> Targets { get; }

    /// <summary>
    /// The tools the agent may call.
    /// </summary>
    IReadOnlyList<Tool> Tools { get; }

    /// <summary>
    /// The secrets the agent may fill into its tools.
    /// </summary>
    IReadOnlyList<Secret> Secrets { get; }

    /// <summary>
    /// Attaches the hooks for the surface's notifications.
    /// </summary>
    /// <returns>The handle that detaches the hooks.</returns>
    IDisposable AddHooks(ISurfaceHooks hooks);

    /// <summary>
    /// Detaches the hooks.
    /// </summary>
    void RemoveHooks(ISurfaceHooks hooks);

    /// <summary>
    /// Makes the surface usable before every run.
    /// </summary>
    Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default);
}

/// <summary>
/// Hooks that want to know when the active target changes.
/// </summary>
public interface ITargetSwitchHooks
{
    /// <summary>
    /// The active target changed.
    /// </summary>
    void OnTargetSwitched(ITarget from, ITarget to);
}
