namespace BridaVan.Shared;

/// <summary>
/// Models the BridaVan inference proxy exposes when <c>provider = ModelProvider.BridaVan</c>.
/// </summary>
public static class BridaVanModels
{
    /// <summary>Reasonable default for most users. <c>claude-sonnet-5</c>.</summary>
    public static readonly BridaVanModel Sonnet5 = new(
        "claude-sonnet-5",
        "Claude Sonnet 5",
        "Anthropic's balanced default — strong general UI grounding.");

    /// <summary>Highest capability tier; slower and more expensive. <c>claude-opus-5</c>.</summary>
    public static readonly BridaVanModel Opus = new(
        "claude-opus-5",
        "Claude Opus 5",
        "Anthropic's most capable model — best for the hardest flows, higher cost.");

    /// <summary>Fast, low-cost Gemini tier for high-volume runs.</summary>
    public static readonly BridaVanModel Gemini35 = new(
        "gemini-3.5-flash",
        "Gemini 3.5 Flash",
        "Google's fast, low-cost model — good for high-volume runs.");

    /// <summary>All models users can pick from, in UI order.</summary>
    public static IReadOnlyList<BridaVanModel> All { get; } = [Sonnet5, Opus, Gemini35];

    /// <summary>The default selection (<see cref="Sonnet5"/>).</summary>
    public static BridaVanModel Default => Sonnet5;

    /// <summary>
    /// Resolve a model by ID; falls back to <see cref="Default"/> when the
    /// ID is null or not one of the curated models.
    /// </summary>
    public static BridaVanModel ResolveOrDefault(string? id)
        => All.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.Ordinal)) ?? Default;
}
