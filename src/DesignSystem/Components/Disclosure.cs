using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A collapsible region with a caret trigger — <c>askit-disclosure__trigger</c> and the
/// Code-gate region.
/// </summary>
/// <remarks>
/// Not a <c>BbCollapsible</c>: that primitive gives no caret, label cycling, or flush
/// variant, and the Code-gate region is the only disclosure this port needs.
/// </remarks>
/// <example>
/// <code>
/// &lt;Disclosure @bind-Open="_gateOpen" Label="Details" OpenLabel="Hide" Flush AriaLabel="Code execution gate"&gt;…&lt;/Disclosure&gt;
/// </code>
/// </example>
public class Disclosure : ComponentBase
{
    /// <summary>
    /// A per-instance id links the trigger's aria-controls to the body so several disclosures on
    /// one page do not collide.
    /// </summary>
    private readonly string _regionId = $"disclosure-{Guid.NewGuid():N}";

    [Parameter] public string? Label { get; set; }

    /// <summary>
    /// Text shown while <see cref="Open"/> is true, in place of <see cref="Label"/>
    /// (e.g. "Code details  /  Hide details"). <c>null</c> keeps the label fixed.
    /// </summary>
    [Parameter] public string? OpenLabel { get; set; }

    /// <summary>Full trigger content; takes precedence over <see cref="Label"/> / <see cref="OpenLabel"/>.</summary>
    [Parameter] public RenderFragment? LabelContent { get; set; }

    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }

    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>Remove the bordered card — the region sits flush with the transcript gutter.</summary>
    [Parameter] public bool Flush { get; set; }

    [Parameter] public bool Disabled { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? BodyClass { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    private Task ToggleAsync()
    {
        // Local state flips first so the component re-renders at once even when nothing is bound
        // to OpenChanged; a parent that then passes an unchanged Open value will overwrite it on
        // its next render.
        Open = !Open;
        return OpenChanged.InvokeAsync(Open);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", $"bridavan-disclosure {Class}");
        __builder.AddMultipleAttributes(2, AdditionalAttributes);

        __builder.OpenElement(3, "button");
        __builder.AddAttribute(4, "type", "button");
        __builder.AddAttribute(5, "class", $"bridavan-disclosure__trigger {(Flush ? "is-flush" : "")}");
        __builder.AddAttribute(6, "aria-expanded", Open ? "true" : "false");
        __builder.AddAttribute(7, "aria-controls", _regionId);
        __builder.AddAttribute(8, "aria-label", AriaLabel);
        __builder.AddAttribute(9, "disabled", Disabled);
        // The explicit receiver makes Blazor re-render this component after the toggle completes.
        __builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        __builder.OpenComponent<LucideIcon>(11);
        __builder.AddComponentParameter(12, "Name", "chevron-right");
        __builder.AddComponentParameter(13, "Size", 14);
        __builder.AddComponentParameter(14, "Class", $"bridavan-disclosure__chevron {(Open ? "is-open" : "")}");
        __builder.CloseComponent();
        // LabelContent wins outright; Label and OpenLabel are ignored whenever it is set.
        if (LabelContent is not null)
        {
            __builder.AddContent(15, LabelContent);
        }
        else
        {
            __builder.OpenElement(16, "span");
            // OpenLabel applies only while open and non-empty; e.g. Label "Details", OpenLabel
            // "Hide" shows "Hide" when expanded and "Details" when collapsed.
            __builder.AddContent(17, Open && OpenLabel is { Length: > 0 } open ? open : Label);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // The body is removed from the DOM when closed, so its child state is lost and
        // aria-controls points to a missing id until reopened.
        if (Open)
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "id", _regionId);
            __builder.AddAttribute(20, "class", $"bridavan-disclosure-body {(Flush ? "is-flush" : "")} {BodyClass}");
            __builder.AddAttribute(21, "role", "region");
            // Falls back to the plain Label when no AriaLabel is given; with LabelContent and
            // neither set, the region has no name.
            __builder.AddAttribute(22, "aria-label", AriaLabel ?? Label);
            __builder.AddContent(23, ChildContent);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
