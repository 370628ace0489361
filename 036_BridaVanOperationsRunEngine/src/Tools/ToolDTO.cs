using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Where a bundled tool runs (B-04). v1 ships Computer only (the common-plumbing proof);
/// the other devices are added in later slices (Android accessibility etc.).
/// </summary>
public enum ToolDevice
{
    /// <summary>
    /// Universal is zero, so an unset device reads as Universal rather than Computer, although only
    /// Computer ships.
    /// </summary>
    Universal,
    Computer,
    Android,
    Ios,
    Web
}

/// <summary>
/// Whether the tool is green (Default, usable out of the box with no knobs) or yellow
/// (Optional: only with config). Click is the sample yellow; 2FA is the default green.
/// </summary>
public enum ToolKind
{
    /// <summary>
    /// Default is zero, so an unset kind reads as green, usable without config.
    /// </summary>
    Default,

    /// <summary>Optional — only with config.</summary>
    Optional
}
