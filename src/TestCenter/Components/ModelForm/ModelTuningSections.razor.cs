using System.ComponentModel.DataAnnotations;
using System.Globalization;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.ModelForm;

/// <summary>
/// The "image handling" and "truncation" <see cref="Disclosure"/> sections of the model
/// form. The fields edit raw strings; the parent form owns and saves the values.
/// </summary>
public class ModelTuningSections : ComponentBase
{
    /// <summary>
    /// The cross-cutting coordinate-system picker, rendered first — it shapes every
    /// model. Null renders nothing.
    /// </summary>
    [Parameter]
    public RenderFragment? CoordinateSystem { get; set; }

    [Parameter]
    public string MaxEdge { get; set; } = "";

    [Parameter]
    public EventCallback<string> MaxEdgeChanged { get; set; }
    [Parameter]
    public bool NativeScreenshot { get; set; }

    [Parameter]
    public EventCallback<bool> NativeScreenshotChanged { get; set; }

    [Parameter]
    public bool ShowTruncation { get; set; }

    /// <summary>
    /// The default truncation percent shown as the field's placeholder ("56" for 0.56).
    /// Formatted with the invariant culture so the text never carries a decimal comma.
    /// </summary>
    public static string DefaultTruncationPercent =>
        Math.Round(BridaVanRunDescriptor.DefaultTruncationPercent * 100)
            .ToString(CultureInfo.InvariantCulture);

    [Parameter]
    public string MaxInputTokens { get; set; } = "";

    [Parameter]
    public EventCallback<string> MaxInputTokensChanged { get; set; }

    [Parameter]
    public string TruncationPercent { get; set; } = "";

    [Parameter]
    public EventCallback<string> TruncationPercentChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor can diff this tree between renders. The
        // optional Truncation block keeps its own numbers (3–5), so showing or hiding it leaves
        // the Image handling section's numbering unchanged.
        builder.OpenComponent<Disclosure>(0);
        builder.AddComponentParameter(1, "Label", "Image handling");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderImageHandling);
        builder.CloseComponent();

        // The section is left out entirely, not just collapsed. OverridesOf uses the same flag to
        // clear the truncation values, so hidden fields are never saved.
        if (ShowTruncation)
        {
            builder.OpenComponent<Disclosure>(3);
            builder.AddComponentParameter(4, "Label", "Truncation");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderTruncation);
            builder.CloseComponent();
        }
    }

    private void RenderImageHandling(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbAlert>(0);
        builder.AddComponentParameter(1, "Variant", AlertVariant.Warning);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<BbAlertDescription>(0);
            // Each nested RenderFragment has its own builder and restarts its sequence numbers at
            // 0. Its numbers only need to be unique within that fragment.
            alert.AddComponentParameter(1, "ChildContent", (RenderFragment)(text => text.AddContent(0,
                "These settings change how the model's clicks are interpreted and how large a " +
                "screenshot it is sent — wrong values make the agent click in the wrong place. " +
                "If you're not sure what they mean, leave them as they are or ask an BridaVan " +
                "solution engineer.")));
            alert.CloseComponent();
        }));
        builder.CloseComponent();

        // A null CoordinateSystem adds nothing here, so the fields below follow the alert
        // directly.
        builder.AddContent(3, CoordinateSystem);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-1");

        builder.OpenComponent<BbFieldLabel>(6);
        builder.AddComponentParameter(7, "For", "model-max-edge");
        builder.AddComponentParameter(8, "Class", "flex items-center gap-1");
        builder.AddComponentParameter(9, "ChildContent", LabelWithHint(
            "Max image edge (px)",
            "Longest side, in pixels, of the screenshot sent to the model. Larger values give the model more detail and usually more accurate clicks, but cost more tokens and run slower. Leave blank to use the default. Ignored when 'native resolution' is on."));
        builder.CloseComponent();

        builder.OpenComponent<BbInput>(10);
        builder.AddComponentParameter(11, "Id", "model-max-edge");
        builder.AddComponentParameter(12, "Type", InputType.Number);
        builder.AddComponentParameter(13, "data-field", "max-edge");
        builder.AddComponentParameter(14, "AriaLabel", "Max image edge (px)");
        // The min and step values are only hints to the browser's number input. The raw text can
        // still be blank, zero or malformed, and OverridesOf turns all of those into null.
        builder.AddComponentParameter(15, "min", "1");
        builder.AddComponentParameter(16, "step", "1");
        builder.AddComponentParameter(17, "Placeholder", "Default (1024)");
        // The edge field is disabled while native resolution is on, because that setting overrides
        // the max edge. Its text is still passed through and saved.
        builder.AddComponentParameter(18, "Disabled", NativeScreenshot);
        builder.AddComponentParameter(19, "UpdateTiming", UpdateTiming.Immediate);
        builder.AddComponentParameter(20, "Value", MaxEdge);
        builder.AddComponentParameter(21, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string v) => MaxEdgeChanged.InvokeAsync(v ?? "")));
        builder.CloseComponent();

        builder.OpenComponent<BbField>(22);
        builder.AddComponentParameter(23, "Orientation", FieldOrientation.Horizontal);
        builder.AddComponentParameter(24, "Class", "pt-1");
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbCheckbox>(0);
            field.AddComponentParameter(1, "Id", "model-native");
            field.AddComponentParameter(2, "data-field", "native-screenshot");
            field.AddComponentParameter(3, "Checked", NativeScreenshot);
            // The parent's callback is passed straight through, so a checkbox toggle reaches the
            // parent without going through this component.
            field.AddComponentParameter(4, "CheckedChanged", NativeScreenshotChanged);
            field.CloseComponent();

            field.OpenComponent<BbFieldLabel>(5);
            field.AddComponentParameter(6, "For", "model-native");
            field.AddComponentParameter(7, "Class", "flex items-center gap-1");
            field.AddComponentParameter(8, "ChildContent", LabelWithHint(
                "Send screenshots at native resolution",
                "Sends the raw screenshot with no downscaling — the model sees full detail. On large or high-DPI (Retina) displays this can be slow, cost far more tokens, or be rejected by the server for being too large; the run may fail. Use at your own risk. Overrides 'Max image edge'."));
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderTruncation(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "text-xs text-muted-foreground");
        builder.AddContent(2,
            "On a long run the conversation can outgrow the model's context window. When the " +
            "history crosses the threshold below, older turns are replaced with a summary so " +
            "the run keeps going. The defaults match the BridaVan SDK.");
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "space-y-1");

        builder.OpenComponent<BbFieldLabel>(5);
        builder.AddComponentParameter(6, "For", "model-max-input-tokens");
        builder.AddComponentParameter(7, "Class", "flex items-center gap-1");
        builder.AddComponentParameter(8, "ChildContent", LabelWithHint(
            "Max input tokens",
            "The context-window budget, in tokens, that the truncation threshold is measured against. Set it to your model's usable context size."));
        builder.CloseComponent();

        builder.OpenComponent<BbInput>(9);
        builder.AddComponentParameter(10, "Id", "model-max-input-tokens");
        builder.AddComponentParameter(11, "Type", InputType.Number);
        builder.AddComponentParameter(12, "data-field", "max-input-tokens");
        builder.AddComponentParameter(13, "AriaLabel", "Max input tokens");
        builder.AddComponentParameter(14, "min", "1");
        builder.AddComponentParameter(15, "step", "1");
        builder.AddComponentParameter(16, "Placeholder",
            BridaVanRunDescriptor.DefaultMaxInputTokens.ToString(CultureInfo.InvariantCulture));
        builder.AddComponentParameter(17, "UpdateTiming", UpdateTiming.Immediate);
        builder.AddComponentParameter(18, "Value", MaxInputTokens);
        builder.AddComponentParameter(19, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string v) => MaxInputTokensChanged.InvokeAsync(v ?? "")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "space-y-1");

        builder.OpenComponent<BbFieldLabel>(22);
        builder.AddComponentParameter(23, "For", "model-truncation-percent");
        builder.AddComponentParameter(24, "Class", "flex items-center gap-1");
        builder.AddComponentParameter(25, "ChildContent", LabelWithHint(
            "Start truncating at (%)",
            "The fraction of the max input tokens at which summarising truncation kicks in. At 56% of a 200,000-token budget, truncation starts once the history reaches ~112,000 tokens."));
        builder.CloseComponent();

        builder.OpenComponent<BbInput>(26);
        builder.AddComponentParameter(27, "Id", "model-truncation-percent");
        builder.AddComponentParameter(28, "Type", InputType.Number);
        builder.AddComponentParameter(29, "data-field", "truncation-percent");
        builder.AddComponentParameter(30, "AriaLabel", "Start truncating at (%)");
        builder.AddComponentParameter(31, "min", "1");
        builder.AddComponentParameter(32, "max", "100");
        builder.AddComponentParameter(33, "step", "1");
        builder.AddComponentParameter(34, "Placeholder", DefaultTruncationPercent);
        builder.AddComponentParameter(35, "UpdateTiming", UpdateTiming.Immediate);
        builder.AddComponentParameter(36, "Value", TruncationPercent);
        builder.AddComponentParameter(37, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string v) => TruncationPercentChanged.InvokeAsync(v ?? "")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>A field label's content: its text followed by an info hint.</summary>
    private static RenderFragment LabelWithHint(string text, string hint) => label =>
    {
        // The trailing space keeps the label text from running into the info hint icon.
        label.AddContent(0, text + " ");
        label.OpenComponent<InfoHint>(1);
        label.AddComponentParameter(2, "Text", hint);
        label.CloseComponent();
    };

    /// <summary>
    /// A max-input-token count rendered as form text, falling back to the default when
    /// none is saved.
    /// </summary>
    public static string MaxInputTokensOf(int? saved) =>
        (saved ?? BridaVanRunDescriptor.DefaultMaxInputTokens)
        .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A saved truncation fraction as form text: "56" for the saved 0.56, through the same
    /// rounding as the placeholder's default.
    /// </summary>
    public static string PercentOf(double? saved) =>
        Math.Round((saved ?? BridaVanRunDescriptor.DefaultTruncationPercent) * 100)
            .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps the form strings to the saved shape: blank max-edge → null (the default);
    /// the truncation values carry through only while the truncation section is showing,
    /// otherwise they're cleared. Malformed input and a percent above 100 drop to null
    /// like a blank.
    /// </summary>
    public static ModelOverrides OverridesOf(
        string maxEdge,
        bool showTruncation,
        string maxInputTokens,
        string truncationPercent)
    {
        // A blank, non-numeric, zero or negative max edge becomes null, which means the default is
        // used.
        var maxEditChanges = PositiveInt(maxEdge);
        // With truncation hidden, both truncation values are dropped even if their fields still
        // hold text.
        if (!showTruncation)
            return new ModelOverrides(maxEditChanges);
        // This parses the percent field, not a token count. For example, "56" gives 56, which is
        // stored as 0.56. Values above 100 become null, and so do 0 and below through PositiveInt.
        var tokens = PositiveInt(truncationPercent);
        return new ModelOverrides(
            maxEditChanges,
            PositiveInt(maxInputTokens),
            tokens is > 100 or null ? null : tokens.Value / 100.0);
    }

    /// <summary>
    /// A positive integer from form text, or null when it isn't one. The one parser for
    /// every numeric model field.
    /// </summary>
    private static int? PositiveInt(string? raw) =>
        int.TryParse(raw?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
        && n > 0 ? n : null;
}
