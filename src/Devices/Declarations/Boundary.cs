using System;

namespace BridaVan.Devices.Declarations;

/// <summary>
/// Decides which exceptions a fire-and-forget call swallows, so that a failing effect - logging, error reporting and
/// the like - never takes the work it sits next to down with it.
///
/// These are effects only: never use it to swallow any other error, which would hide a bug instead of containing a
/// failure.
/// </summary>
public static class Boundary
{
    /// <summary>
    /// Whether <paramref name="ex" /> is one a fire-and-forget call may swallow.
    ///
    /// Cancellation and out-of-memory are deliberate exceptions - swallowing one would hide a cancelled or broken
    /// process, so they are never tolerated.
    /// </summary>
    public static bool Tolerates(this Exception ex) => ex is not OperationCanceledException and not OutOfMemoryException;
}
