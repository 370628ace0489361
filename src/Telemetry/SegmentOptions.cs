namespace BridaVan.Telemetry;

/// <summary>Where and how <see cref="SegmentProcessor"/> sends its batches.</summary>
public sealed class SegmentOptions
{
    /// <summary>The Segment source's write key, sent as the Basic-auth user.</summary>
    public string WriteKey { get; init; } = "";

    /// <summary>The API host; batches go to its <c>/v1/batch</c>.</summary>
    public Uri ApiUrl { get; init; } = new("https://api.segment.io");

    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Retries of a failed batch after the first attempt.</summary>
    public int MaxRetries { get; init; } = 3;
}
