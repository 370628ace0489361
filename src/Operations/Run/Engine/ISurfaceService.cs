using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Devices.Services;
using BridaVan.Surface;

namespace BridaVan.Operations.Run.Engine;

using BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Builds the <see cref="BaseSurface"/> a <see cref="Run"/> acts through - the
/// connection, then everything it is given.
/// </summary>
public interface ISurfaceService
{
    /// <summary>
    /// Connects the run's surface and equips it, reporting every connect stage
    /// to the user's <paramref name="hooks"/> - and to <paramref name="progress"/>,
    /// when the caller gives one.
    /// </summary>
    /// <remarks>
    /// Throws a <see cref="SurfaceBuildException"/> when the device did not get
    /// ready or when gathering the extensions failed.
    /// </remarks>
    Task<BaseSurface> BuildAsync(
        Run               run,
        RunnerContext     project,
        IReadOnlyList<Secret> secrets,
        IRunHooks         hooks,
        IProgress<ConnectProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
