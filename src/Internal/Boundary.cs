using System;

namespace BridaVan.Internal
{
    /// <summary>
    /// Classification of exceptions the library tolerates (per the error-handling
    /// convention) or lets propagate.
    /// </summary>
    internal static class Boundary
    {
        /// <summary>
        /// Whether <paramref name="ex"/> may be reported or swallowed. Cancellation
        /// and resource exhaustion must always propagate.
        /// </summary>
        internal static bool Tolerates(Exception ex) =>
            ex is not (OperationCanceledException or OutOfMemoryException);
    }
}
