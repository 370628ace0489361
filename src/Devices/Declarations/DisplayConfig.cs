namespace BridaVan.Devices.Declarations;

/// <summary>Display configuration for an Android device.</summary>
public sealed class DisplayConfig
{
    /// <summary>Virtual display ID (0-15), defaults to 0 for primary display</summary>
    public int? Id { get; init; }

    /// <summary>Display resolution settings (optional)</summary>
    public ResolutionConfig? Resolution { get; init; }
}

/// <summary>Resolution configuration for a display.</summary>
public sealed record ResolutionConfig(int Width, int Height);
