using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// One row in a <see cref="SuggestionList"/>. Unified visual source for every command
/// and option surface — <c>askit-suggestions__item</c>.
/// </summary>
/// <remarks>
/// The control owns its own <c>tabindex</c> and arrow-key handling (the APG <c>combobox</c>
/// pattern). So items must NOT short-circuit <c>keydown</c> — the handler has to see the
/// bubbled event. The row therefore carries <c>onmousedown:preventDefault</c> only.
/// </remarks>
public class SuggestionItem : ComponentBase
{
    /// <summary>Primary text. A label or an option value — never a slash-command.</summary>
    [Parameter][EditorRequired] public string Label { get; set; } = "";

    /// <summary>Render the label in monospace. Identifier lists and paths.</summary>
    [Parameter] public bool MonoLabel { get; set; }

    /// <summary>Optional leading icon (a <c>LucideIcons.X</c> const).</summary>
    [Parameter] public string? Icon { get; set; }

    /// <summary>Secondary caption rendered under the label.</summary>
    [Parameter] public string? Note { get; set; }

    /// <summary>Marks the current option (e.g. the executable the input is parsed against).</summary>
    [Parameter] public bool Active { get; set; }

    [Parameter] public EventCallback<MouseEventArgs> OnPick { get; set; }
    [Parameter] public string? Class { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        // Unset Class or inactive state leaves empty gaps in the class string; browsers ignore the
        // extra spaces.
        __builder.AddAttribute(2, "class", $"bridavan-suggestions__item {(Active ? "is-active" : "")} {Class}");
        __builder.AddAttribute(3, "role", "option");
        __builder.AddAttribute(4, "aria-selected", Active ? "true" : "false");
        // Cancelling mousedown keeps focus in the input that owns the combobox, so picking a row
        // does not blur it; keydown is left alone so the control's arrow-key handler still sees
        // the bubbled event.
        __builder.AddEventPreventDefaultAttribute(5, "onmousedown", true);
        __builder.AddAttribute(6, "onclick", OnPick);
        // Spread after the fixed attributes, so a caller-supplied attribute with the same name
        // (e.g. role or class) wins over the built-in one.
        __builder.AddMultipleAttributes(7, AdditionalAttributes);
        // Null and empty icon names both skip the icon, so the row needs no placeholder.
        if (Icon is { Length: > 0 })
        {
            __builder.OpenComponent<LucideIcon>(8);
            __builder.AddComponentParameter(9, "Name", Icon);
            __builder.AddComponentParameter(10, "Size", 13);
            __builder.AddComponentParameter(11, "Class", "bridavan-suggestions__icon");
            __builder.CloseComponent();
        }
        __builder.OpenElement(12, "span");
        __builder.AddAttribute(13, "class", $"bridavan-suggestions__label {(MonoLabel ? "is-mono" : "")}");
        __builder.AddContent(14, Label);
        __builder.CloseElement();
        // An empty note is treated like a missing one, so no empty caption span is rendered.
        if (Note is { Length: > 0 })
        {
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "bridavan-suggestions__note");
            __builder.AddContent(17, Note);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
