using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Tools;
using BridaVan.Tools.BridaVanController;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Web;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// A layer brought from the <i>outside</i> rather than opened by the run.
/// </summary>
public abstract record RunDevice
{
    /// <summary>Whether the run owns the layer's connection.</summary>
    public bool OwnsConnection { get; init; }

    /// <summary>Run once the connection is open.</summary>
    public Func<CancellationToken, Task>? AfterOpen { get; init; }

    /// <summary>The secrets the run resolves within itself.</summary>
    public required IReadOnlyList<Secret> Secrets { get; init; } = Array.Empty<Secret>();
}

/// <summary>
/// A desktop, already reachable.
/// </summary>
/// <param name="Display">Which display to speak for, on a host that has more than one.</param>
public sealed record ComputerRunDevice(IAgentOs Layer, int? Display = null) : RunDevice;

/// <summary>
/// Several desktop targets, already reachable.
/// </summary>
public sealed record MultiComputerRunDevice(IReadOnlyList<ComputerTarget> Targets) : RunDevice;

/// <summary>
/// A browser, already reachable.
/// </summary>
public sealed record WebRunDevice(IWebAgentOs Layer) : RunDevice;
