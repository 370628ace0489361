using System.Globalization;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Render dollars for an operator. An estimate rendered to three places is false
/// PRECISION - on a cheap test every cell read `$0.000`, which looks like a value - so
/// the sub-cent presentation lives in exactly ONE place for every figure.
/// </summary>
public static class CostFormat
{
    /// <summary>Below this a dollar figure is not distinguished from zero.</summary>
    public const decimal SmallestShownCost = 0.001m;

    /// <summary>
    /// A figure cell: a positive sub-cent cost reads `&lt;$0.001` instead of a meaningless zero.
    /// </summary>
    public static string Usd(decimal cost) =>
        cost > 0m && cost < SmallestShownCost ? Less() :
        $"${Decimals(cost)}";

    /// <summary>Nullable spelling of <see cref="Usd(decimal)" />: unknown stays absent.</summary>
    public static string? Usd(decimal? cost) => cost is { } present ? Usd(present) : null;

    /// <summary>
    /// A summing roll-up: the figure is an estimate, `~` flags as much,
    /// and sub-cent reads `&lt;$0.001`.
    /// </summary>
    public static string Approx(decimal cost) =>
        cost <= 0m ? $"${Decimals(0m)}" :
        cost < SmallestShownCost ? Less() :
        $"~${Decimals(cost)}";

    /// <summary>Nullable spelling of <see cref="Approx(decimal)" />: unknown stays absent.</summary>
    public static string? Approx(decimal? cost) => cost is { } present ? Approx(present) : null;

    /// <summary>
    /// Example: this renders "&lt;$0.001".
    /// </summary>
    private static string Less() => $"<${Decimals(SmallestShownCost)}";

    // Locale-stable in every spelling: a currency rendering leaks the host
    // computer's `$` placement and sign convention into reports another operator reads.
    private static string Decimals(decimal cost) => cost.ToString("0.000", CultureInfo.InvariantCulture);
}
