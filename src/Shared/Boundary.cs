using System;

namespace BridaVan.Shared;

/// <summary>
/// Decides which exceptions a best-effort call may swallow: every one but cancellation and
/// out-of-memory, which must always propagate.
/// </summary>
public static class Boundary
{
    /// <summary>Whether <paramref name="ex"/> may be reported or swallowed.</summary>
    public static bool Tolerates(Exception ex) => ex is not (OperationCanceledException or OutOfMemoryException);
}
