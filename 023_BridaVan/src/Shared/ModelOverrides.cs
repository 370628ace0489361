namespace BridaVan.Shared;

/// <summary>
/// The numeric sub-section of a model section (image-resize cap, input-token budget,
/// truncation threshold).
/// </summary>
public sealed record ModelOverrides(int? MaxImageEdge = null, int? MaxInputTokens = null, double? TruncationThreshold = null);
