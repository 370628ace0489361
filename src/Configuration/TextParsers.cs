namespace BridaVan.Configuration;

using System;
using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>
/// The parsers a <see cref="ConfigFieldType" /> promises a variable's text speaks. The string itself needs none — the
/// text is a JSON string already; these are the other scalars, written in the culture no machine's locale changes.
/// </summary>
internal static class TextParsers
{
    public static JsonNode? Bool(string t)
    {
        return bool.TryParse(t, out var value) ? JsonValue.Create(value) : null;
    }

    public static JsonNode? Int(string t)
    {
        // Whole numbers pass through double, so "1e3" gives 1000; "1.5" is no integer and fails,
        // as does anything out of int's range.
        if (Whole(t) is not { } value || value < int.MinValue || value > int.MaxValue)
        {
            return null;
        }

        return JsonValue.Create((int)value);
    }

    public static JsonNode? Long(string t)
    {
        if (Whole(t) is not { } value || value < long.MinValue || value > long.MaxValue)
        {
            return null;
        }

        return JsonValue.Create((long)value);
    }

    /// <summary>
    /// Accepts only integral doubles; large values past 2^53 lose exact digits in the double.
    /// </summary>
    private static double? Whole(string t)
    {
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
               double.IsInteger(value)
            ? value
            : null;
    }

    public static JsonNode? Double(string t)
    {
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? JsonValue.Create(value)
            : null;
    }

    public static JsonNode? Decimal(string t)
    {
        // NumberStyles.Number allows thousands separators but no exponent, unlike the Float style
        // the other parsers use.
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? JsonValue.Create(value)
            : null;
    }

    public static JsonNode? Duration(string t)
    {
        // The duration is stored in the invariant "c" form, so "90s" becomes "00:01:30".
        return ConfigDuration.TryParse(t, out var duration)
            ? JsonValue.Create(duration.ToString("c", CultureInfo.InvariantCulture))
            : null;
    }

    public static JsonNode? Time(string t)
    {
        // RoundtripKind keeps the offset or kind the text states instead of converting to local
        // time.
        return DateTimeOffset.TryParse(
            t,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var value)
            ? JsonValue.Create(value)
            : null;
    }

    public static JsonNode? Guid(string t)
    {
        return System.Guid.TryParse(t, out var value) ? JsonValue.Create(value) : null;
    }

    public static JsonNode? Uri(string t)
    {
        // Only absolute URIs pass; the text is kept as written, not in normalized form.
        return System.Uri.TryCreate(t, UriKind.Absolute, out var value)
            ? JsonValue.Create(value.OriginalString)
            : null;
    }
}
