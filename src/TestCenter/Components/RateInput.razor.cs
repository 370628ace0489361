using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Decimal number input for euro rates. Digits with a <c>.</c> as decimal
/// separator — nothing else. The browser's <c>type="number"</c> was not: in
/// a German locale it offers and accepts the comma as well, which then parses
/// to 0.
/// No spinner arrows — amounts are typed, with hundreds of non-zero digits;
/// ↑/↓ arrows are a hazard there. Mobile gets the numeric keypad via
/// inputmode=decimal.
/// Bind keeps its own text buffer across keystrokes, so a half-typed "0."
/// survives. A rejected character (second dot, letter) is dropped and the
/// input's DOM value reset to the last accepted text — see OnTextChangedAsync.
/// </summary>
public class RateInput : ComponentBase
{
    private const string FieldLook =
        "block w-full h-9 px-3 text-sm border border-input rounded-md bg-background outline-none focus:border-ring focus:ring-2 focus:ring-ring/20";

    [Parameter] public decimal Value { get; set; }
    [Parameter] public EventCallback<decimal> ValueChanged { get; set; }
    [Parameter] public string Class { get; set; } = FieldLook;
    [Parameter] public string? Id { get; set; }

    private string _text = "0";
    private decimal _lastValue;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "type", "text");
        builder.AddAttribute(3, "inputmode", "decimal");
        builder.AddAttribute(4, "autocomplete", "off");
        builder.AddAttribute(5, "autocapitalize", "off");
        builder.AddAttribute(6, "autocorrect", "off");
        builder.AddAttribute(7, "spellcheck", "false");
        builder.AddAttribute(8, "pattern", "[0-9]*\\.?[0-9]*");
        builder.AddAttribute(9, "title", "Digits with a dot as decimal separator, e.g. 1.25");
        builder.AddAttribute(10, "class", Class);
        builder.AddAttribute(11, "value", BindConverter.FormatValue(_text));
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, OnTextChangedAsync, _text));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The text is rebuilt only when the parent's value differs from the last one seen.
        // Otherwise a half-typed "0." would be reformatted to "0" on every re-render.
        if (Value == _lastValue) return;
        _lastValue = Value;
        // For example, 1.2500m formats as "1.25", and 0.00001m rounds to "0" under the four-digit
        // pattern.
        _text = Format(Value);
    }

    private async Task OnTextChangedAsync(string? text)
    {
        text ??= "";
        // Returning without updating _text makes the SetUpdatesAttributeName binding render the
        // previous text back into the input.
        if (!IsAccepted(text)) return; // a second dot, a letter, a comma — that char doesn't land, nothing shifts

        _text = text;
        var parsed = Parse(text);
        // "1." and "1" parse to the same value, so a dot being typed doesn't raise ValueChanged.
        if (parsed == _lastValue) return;

        // _lastValue is set before notifying the parent, so the value echoed back through
        // OnParametersSet doesn't overwrite the buffer.
        _lastValue = parsed;
        await ValueChanged.InvokeAsync(parsed);
    }

    /// <summary>A buffer is a decimal number: digits, at most one dot.</summary>
    public static bool IsAccepted(string text)
    {
        var dots = 0;
        foreach (var ch in text)
        {
            if (ch == '.')
            {
                if (++dots > 1) return false;
            }
            else if (!char.IsAsciiDigit(ch))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only the invariant dot is allowed, with no sign, grouping or exponent. Anything unparsable,
    /// including "" and ".", becomes 0, and so does an overflowing digit string.
    /// </summary>
    public static decimal Parse(string text)
        => decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var result)
            ? result
            : 0;

    private static string Format(decimal value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);
}
