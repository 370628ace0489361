namespace BridaVan.Drivers.AgentOS.Profiles;

/// <summary>
/// Display target of an AgentOS session: which display to capture from and address pointer events to,
/// and the resolution to capture at.
/// Either field may be omitted.
/// </summary>
public sealed class DisplayConfig
{
    /// <summary>
    /// Display index, or <see langword="null"/> for the remote default.
    /// </summary>
    public int? Id { get; init; }

    /// <summary>
    /// Capture resolution, or <see langword="null"/> to not specify one.
    /// </summary>
    public ResolutionConfig? Resolution { get; init; }
}

/// <summary>
/// Width and height in physical pixels.
/// </summary>
/// <param name="Width">Width in physical pixels.</param>
/// <param name="Height">Height in physical pixels.</param>
public sealed record ResolutionConfig(int Width, int Height);
