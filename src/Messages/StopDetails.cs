namespace BridaVan.Messages;

/// <summary>Why the provider stopped, beyond the <see cref="StopReason"/> (for example a refusal's category).</summary>
public sealed record StopDetails
{
    public string? Category { get; init; }

    public string? Explanation { get; init; }
}
