namespace BridaVan.Models;

/// <summary>
/// Effort levels for models that support it.
/// </summary>
public enum EffortLevel
{
    /// <summary>
    /// Low effort level reduces response depth.
    /// </summary>
    Low,
    /// <summary>
    /// Medium effort level provides balanced depth.
    /// </summary>
    Medium,
    /// <summary>
    /// High effort level provides detailed reasoning.
    /// </summary>
    High,
    /// <summary>
    /// Xhigh effort level provides the deepest reasoning.
    /// </summary>
    Xhigh,
    /// <summary>
    /// Max effort level provides the maximum reasoning depth.
    /// </summary>
    Max,
}
