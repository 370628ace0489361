namespace BridaVan.Caching;

/// <summary>The visual validation configuration a trajectory was recorded with (persisted as part of its <see cref="CacheMetadata"/>): whether visual validation is enabled, which similarity method it uses, and the region size it extracts around each step's target.</summary>
public sealed record VisualValidationMetadata
{
    /// <summary>Whether visual validation is enabled for the trajectory.</summary>
    public required bool Enabled { get; init; }

    /// <summary>The similarity method to use.</summary>
    public required VisualValidationMethod Method { get; init; }

    /// <summary>The size in pixels of the screen region extracted around each validation point.</summary>
    public required int RegionSize { get; init; }
}
