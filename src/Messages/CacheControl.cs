namespace BridaVan.Messages;

/// <summary>A prompt-cache breakpoint.</summary>
public sealed record CacheControl
{
    /// <summary>The only kind there is: cached for a short while.</summary>
    public static CacheControl Ephemeral { get; } = new();

    public string Type { get; init; } = "ephemeral";
}
