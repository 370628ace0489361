using System.Globalization;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// The shared USD rendering for usage costs: two decimals, culture-invariant. A positive cost
/// below the cent floor shows as <c>&lt;$0.01</c>; exactly zero stays the ordinary <c>$0.00</c>.
/// </summary>
public static class CostFormat
{
    /// <summary>The smallest amount <see cref="Usd"/> renders exactly — below it (but above zero) it
    /// shows as the floor marker.</summary>
    public const decimal SmallestShownCost = 0.01m;

    /// <summary>
    /// A negative cost goes to the ordinary branch and renders like "$-0.50". Rounding is to even,
    /// so 0.005 renders as "$0.00" only when the cost is exactly zero or negative; positive values
    /// below one cent take the floor marker.
    /// </summary>
    public static string Usd(decimal cost) =>
        cost > decimal.Zero && cost < SmallestShownCost
            ? "<$" + SmallestShownCost.ToString("0.00", CultureInfo.InvariantCulture)
            : "$" + cost.ToString("0.00", CultureInfo.InvariantCulture);
}
