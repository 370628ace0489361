namespace BridaVan.Shared;

/// <summary>What a run on BridaVan's own model assumes when the model settings leave it open.</summary>
public static class BridaVanRunDescriptor
{
    /// <summary>The input tokens a run's model takes, before truncation.</summary>
    public const int DefaultMaxInputTokens = TruncationDefaults.MaxInputTokens;

    /// <summary>The share of <see cref="DefaultMaxInputTokens"/> from which the conversation is truncated.</summary>
    public const double DefaultTruncationPercent = TruncationDefaults.Threshold;
}
