namespace BridaVan.Configuration;

/// <summary>
/// Reasons for rejecting a configuration value.
/// </summary>
public static class ConfigMessages
{
    /// <summary>An integer count, such as a maximum step count: at least 1.</summary>
    public const string PositiveWholeNumber = "must be a whole number of at least 1";

    /// <summary>
    /// A ratio, such as a similarity threshold: zero through one.
    /// </summary>
    public const string Fraction = "must be a number between 0 and 1";

    /// <summary>A URL with scheme, host and port.</summary>
    public const string Url = "must be a URL such as https://host:443";
}
