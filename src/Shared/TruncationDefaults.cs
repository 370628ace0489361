namespace BridaVan.Shared;

/// <summary>The defaults for truncating a model's input.</summary>
public static class TruncationDefaults
{
    /// <summary>The most input tokens a model is sent.</summary>
    public const int MaxInputTokens = 200000;

    /// <summary>The share of <see cref="MaxInputTokens"/> at which truncation starts.</summary>
    public const double Threshold = 0.56;
}
