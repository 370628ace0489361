namespace BridaVan.Shared;

/// <summary>
/// Optional caps on image size, input tokens and truncation threshold; null leaves each limit
/// unset.
/// </summary>
public sealed record ModelOverrides(
    int? MaxImageEdge = null,
    int? MaxInputTokens = null,
    double? TruncationThreshold = null);
