using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// The chrome of an in-terminal sheet of selectable rows — a command list, a slash
/// completion list, a ranked-candidates list. Replaces three separately-painted ad-hoc
/// stacks with one <c>askit-suggestions</c> element.
/// </summary>
/// <remarks>
/// Rows keep a compact density. This component names the <em>surface</em> (the
/// accent-ringed sheet holding raw rows), not a new control — rows stay
/// <see cref="SuggestionItem"/>s.
/// </remarks>
public class SuggestionList : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Render "no match" instead of the rows — active whenever the filter matches nothing.</summary>
    [Parameter] public bool Empty { get; set; }

    /// <summary>The miss row's text.</summary>
    [Parameter] public string EmptyText { get; set; } = "No match";

    /// <summary>Accessible name for the <c>listbox</c>.</summary>
    [Parameter][EditorRequired] public string AriaLabel { get; set; } = "";

    [Parameter] public string? Class { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// The rendered <c>listbox</c> element, captured on render.
    /// </summary>
    public ElementReference Element { get; private set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // A null Class leaves a trailing space in the class list, which is harmless.
        __builder.AddAttribute(1, "class", $"bridavan-suggestions {Class}");
        __builder.AddAttribute(2, "role", "listbox");
        __builder.AddAttribute(3, "aria-label", AriaLabel);
        // Extra attributes come after role and aria-label, so callers can override either one.
        __builder.AddMultipleAttributes(4, AdditionalAttributes);
        // Element is only valid after the first render; reading it earlier gives a default
        // reference.
        __builder.AddElementReferenceCapture(5, __value => Element = __value);

        // Empty replaces ChildContent rather than adding to it, so rows passed while Empty is true
        // are not rendered.
        if (Empty)
        {
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "bridavan-suggestions__empty");
            __builder.AddContent(8, EmptyText);
            __builder.CloseElement();
        }
        else
        {
            __builder.AddContent(9, ChildContent);
        }

        __builder.CloseElement();
    }
}
