using System;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Building the run's surface failed. These are what <see cref="SurfaceService.BuildAsync"/>
/// raises when the surface could not come up or could not be equipped.
/// </summary>
/// <remarks>
/// <b>Match on the concrete type</b>, not on <see cref="Exception.Message"/>: each
/// subclass says something different about what happened and what to do about it.
/// </remarks>
public abstract class SurfaceBuildException : Exception
{
    /// <inheritdoc/>
    protected SurfaceBuildException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
