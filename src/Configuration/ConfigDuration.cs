namespace BridaVan.Configuration;

using System;
using System.Globalization;

/// <summary>
/// A duration a human writes in an environment variable: the standard <c>hh:mm:ss</c> form, or a number and a unit —
/// <c>90s</c>, <c>15m</c>, <c>2h</c>, <c>1d</c>. Anything else is no duration at all.
/// </summary>
internal static class ConfigDuration
{
    /// <summary>
    /// Maps a lower-cased unit letter to its span; any other letter yields null, so the text is no
    /// duration.
    /// </summary>
    private static TimeSpan? Unit(char unit, double amount)
    {
        return unit switch
        {
            's' => TimeSpan.FromSeconds(amount),
            'm' => TimeSpan.FromMinutes(amount),
            'h' => TimeSpan.FromHours(amount),
            'd' => TimeSpan.FromDays(amount),
            _ => null,
        };
    }

    public static bool TryParse(string text, out TimeSpan duration)
    {
        duration = default;
        // The invariant "c" form is tried first, so "01:30:00" never reaches the unit parser.
        if (TimeSpan.TryParseExact(text, "c", CultureInfo.InvariantCulture, out duration))
        {
            return true;
        }

        // A number and one unit — the shape a person writes.
        if (text.Length < 2 || !double.TryParse(text[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
        {
            return false;
        }

        // The unit is lower-cased, so "2H" reads as two hours; "90s" splits into 90 and 's'.
        var value = Unit(char.ToLowerInvariant(text[^1]), amount);
        // A negative amount such as "-5m" is refused rather than taken as a span.
        if (value is not { } result || result < TimeSpan.Zero)
        {
            return false;
        }

        duration = result;
        return true;
    }
}
