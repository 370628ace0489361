namespace BridaVan.DesignSystem;

/// <summary>
/// One part of a stacked bar: a share of the whole, and the tone that colors it.
/// Render these through <see cref="StatusBar"/> so the bar, its bucket chips and its
/// hover all read the same numbers.
/// </summary>
public sealed record BarSegment(StatusTone Tone, int Count, string Label);
