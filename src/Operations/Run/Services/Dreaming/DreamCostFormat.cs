using System.Globalization;

namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// How a dream's cost reads wherever the user is shown one.
/// </summary>
public static class DreamCostFormat
{
    /// <summary>
    /// The smallest amount written as a figure; a positive cost below it reads "&lt;$0.01".
    /// </summary>
    private const decimal SmallestShownCost = 0.01m;

    /// <summary>
    /// A cost figure: <c>null</c> without a cost, "$0.00" for a zero cost, "&lt;$0.01" below the smallest
    /// shown amount, and an approximate dollar amount otherwise.
    /// </summary>
    public static string? Approx(decimal? cost)
        => cost switch
        {
            null => null,
            <= 0m => "$0.00",
            < SmallestShownCost => "<$0.01",
            _ => "~$" + cost.Value.ToString("0.00", CultureInfo.InvariantCulture),
        };
}
