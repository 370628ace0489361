namespace BridaVan.Messages;

/// <summary>
/// How the model thinks before answering: "enabled" with a token budget, "adaptive" (the model
/// decides), or "disabled".
/// </summary>
public sealed record ThinkingConfig
{
    public static ThinkingConfig Adaptive { get; } = new() { Type = "adaptive" };

    public static ThinkingConfig Disabled { get; } = new() { Type = "disabled" };

    public static ThinkingConfig Enabled(long budgetTokens) => new() { Type = "enabled", BudgetTokens = budgetTokens };

    public required string Type { get; init; }

    public long? BudgetTokens { get; init; }

    /// <summary>How the thinking is shown, e.g. "summarized".</summary>
    public string? Display { get; init; }
}
