using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// The auto-growing multi-line code field. BlazorBlueprint's textarea is presentational
/// primitives only (shadcn only wrapped <c>input</c> in BbInput), so this reproduces the
/// shadcn textarea classes on the raw element, binding <c>Value</c> on <c>input</c> like
/// <see cref="CodeInput"/> does, with the shared <see cref="CodeInput.Merge"/> attribute merge.
/// </summary>
public class CodeTextarea : ComponentBase
{
    /// <summary>
    /// The same class list is inlined in the render call below with "font-mono" appended; a change
    /// here has to be made there too, or the two drift apart.
    /// </summary>
    private const string BbTextareaClasses =
        "flex field-sizing-content min-h-16 w-full rounded-md border border-input bg-transparent px-3 py-2 "
        + "text-sm shadow-xs placeholder:text-muted-foreground focus-visible:outline-none focus-visible:ring-2 "
        + "focus-visible:ring-ring aria-[invalid=true]:border-destructive disabled:cursor-not-allowed disabled:opacity-50";

    /// <summary>
    /// Attribute sequence numbers must stay constant across renders so the diff can match
    /// attributes; when inserting one, add a new number rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "textarea");
        __builder.AddAttribute(1, "id", Id);
        // Class is appended after a space, so a null Class leaves only a trailing space, which the
        // browser ignores.
        __builder.AddAttribute(2, "class", "flex field-sizing-content min-h-16 w-full rounded-md border border-input bg-transparent px-3 py-2 text-sm shadow-xs placeholder:text-muted-foreground focus-visible:outline-none focus-visible:ring-2 focus-visible:ring-ring aria-[invalid=true]:border-destructive disabled:cursor-not-allowed disabled:opacity-50 font-mono " + Class);
        __builder.AddAttribute(3, "placeholder", Placeholder);
        __builder.AddAttribute(4, "aria-label", AriaLabel);
        __builder.AddAttribute(5, "disabled", Disabled);
        // The value is written on every render, so a parent that rewrites Value overwrites what
        // the user has typed in the element.
        __builder.AddAttribute(6, "value", Value);
        __builder.AddAttribute<ChangeEventArgs>(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputAsync));
        // Merged attributes come last, so any key they carry that matches an earlier attribute
        // takes precedence over it.
        __builder.AddMultipleAttributes(8, Attributes);
        __builder.CloseElement();
    }

    /// <summary>The target setting's value (two-way).</summary>
    [Parameter]
    public string? Value { get; set; }

    /// <summary>Notified on input.</summary>
    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>The expression identifying <see cref="Value"/>, for the form error summary.</summary>
    [Parameter]
    public System.Linq.Expressions.Expression<Func<string?>>? ValueExpression { get; set; }

    /// <summary>The element id that the label's <c>For</c> points at.</summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>Placeholder text for the empty field.</summary>
    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>The <c>aria-label</c> when there is no visible label element.</summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>Whether the textarea is disabled.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Extra CSS classes for this textarea.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>Any other attributes are passed to the textarea element.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object?>? AdditionalAttributes { get; set; }

    /// <summary>
    /// The merge is recomputed on every access, so each render builds a fresh dictionary from the
    /// current AdditionalAttributes.
    /// </summary>
    private Dictionary<string, object?> Attributes => CodeInput.Merge(AdditionalAttributes);

    private Task OnInputAsync(ChangeEventArgs e)
    {
        // Value is set locally before notifying, so the field keeps the typed text even when no
        // ValueChanged handler is bound; a null event value becomes a null Value.
        Value = e.Value?.ToString();
        return ValueChanged.InvokeAsync(Value);
    }
}
