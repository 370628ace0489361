namespace BridaVan.Shared;

/// <summary>
/// The dialect’s truncation defaults — target-agnostic, like <see cref="CoordinateGrid"/>: 200,000
/// input tokens and a 0.56 threshold.
/// </summary>
public static class TruncationDefaults
{
    /// <summary>
    /// With the 0.56 threshold, truncation applies from 112,000 input tokens.
    /// </summary>
    public const int MaxInputTokens = 200000;
    public const double Threshold = 0.56;
}
