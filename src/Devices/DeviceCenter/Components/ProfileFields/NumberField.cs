using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileFields;

/// An integer input for the profile editor (the timeouts). Backed by a STRING
/// so a half-typed value ("3" mid-way to "30", "") survives while focused; the
/// number is pushed on `change` (commit).
internal static class NumberField
{
    public static string Format(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null value gives an empty draft, so an optional field renders blank rather than 0.
    /// </summary>
    public static string Format(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// An unparsable draft, such as an empty field, "abc" or a value past int range, fires nothing
    /// and leaves the bound number unchanged.
    /// </summary>
    public static Task ChangedAsync(string text, EventCallback<int> changed) =>
        TryRead(text, out var n) ? changed.InvokeAsync(n) : Task.CompletedTask;

    /// Parse a draft; false for anything but an integer (empty included).
    public static bool TryRead(string text, out int value) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
}
