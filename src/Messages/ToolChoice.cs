namespace BridaVan.Messages;

/// <summary>Which tool the model must call: "auto", "any", "none", or "tool" with <see cref="Name"/>.</summary>
public sealed record ToolChoice
{
    public required string Type { get; init; }

    public string? Name { get; init; }
}
