using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A path input with an optional OS-native browse button: a <see cref="CodeInput"/> wrapped
/// together with an outline button that opens the OS file/folder picker. The button only
/// appears when a <see cref="Browse"/> callback is supplied — without one the field degrades to
/// a plain text input, so it is safe to drop into non-Tauri hosts (web/Playwright, tests).
/// </summary>
public class PathField : ComponentBase
{
    /// <summary>
    /// Set while the picker is open; it disables the button so a second click cannot open another
    /// dialog before the first returns.
    /// </summary>
    private bool _browsing;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "bridavan-path-field " + Class);
        __builder.OpenComponent<CodeInput>(2);
        __builder.AddComponentParameter(3, "Id", Id);
        __builder.AddComponentParameter(4, "Value", Value);
        __builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string?>(this, ValueChanged));
        __builder.AddComponentParameter(6, "UpdateTiming", UpdateTiming);
        __builder.AddComponentParameter(7, "Placeholder", Placeholder);
        __builder.AddComponentParameter(8, "AriaLabel", AriaLabel);
        __builder.AddComponentParameter(9, "Disabled", Disabled);
        __builder.AddComponentParameter(10, "Class", "bridavan-path-field__input");
        // Unmatched attributes go to the inner input, not the wrapper div, so ids and aria
        // attributes land on the focusable element.
        __builder.AddMultipleAttributes(11, AdditionalAttributes);
        __builder.CloseComponent();
        // With no Browse callback the button is omitted entirely and the field is a plain input.
        if (Browse is not null)
        {
            __builder.OpenComponent<BbButton>(12);
            __builder.AddComponentParameter(13, "Variant", ButtonVariant.Outline);
            __builder.AddComponentParameter(14, "Size", ButtonSize.Default);
            __builder.AddComponentParameter(15, "Class", "bridavan-path-field__browse");
            // The flag takes effect only because the event callback re-renders this component when
            // BrowseAsync starts awaiting and again when it completes.
            __builder.AddComponentParameter(16, "Disabled", Disabled || _browsing);
            __builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseAsync));
            __builder.AddComponentParameter(18, "title", Kind == PathKind.Folder ? "Choose a folder" : "Choose a file");
            __builder.AddAttribute(19, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<LucideIcon>(20);
                __builder2.AddComponentParameter(21, "Name", "folder-open");
                __builder2.AddComponentParameter(22, "Size", 13);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(23, "\n            ");
                __builder2.AddContent(24, BrowseText);
            }));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }

    /// <summary>The bound path (two-way).</summary>
    [Parameter]
    public string? Value { get; set; }

    /// <summary>Notified when the path changes.</summary>
    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>
    /// Opens the OS picker seeded with the current path; returns the chosen path, or null/empty
    /// when cancelled. Omit to render a plain input with no browse button.
    /// </summary>
    [Parameter]
    public Func<string?, Task<string?>>? Browse { get; set; }

    /// <summary>File or folder — drives which native dialog the button opens and its tooltip.</summary>
    [Parameter]
    public PathKind Kind { get; set; }

    /// <summary>The element id (paired with a visible <c>&lt;CodeLabel For&gt;</c>).</summary>
    [Parameter]
    public string? Id { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>The <c>aria-label</c> when there is no visible label element.</summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>The text after the browse icon. Defaults to "Browse…".</summary>
    [Parameter]
    public string BrowseText { get; set; } = "Browse…";

    /// <summary>When the inner input pushes typed text to <see cref="ValueChanged"/>.</summary>
    [Parameter]
    public UpdateTiming UpdateTiming { get; set; } = UpdateTiming.OnChange;

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Extra classes for the wrapping element.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>Any other attributes are passed to the inner input.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object?>? AdditionalAttributes { get; set; }

    private async Task BrowseAsync()
    {
        if (Browse is null)
        {
            return;
        }
        _browsing = true;
        try
        {
            // A blank path seeds the picker with null rather than whitespace; otherwise the path
            // is trimmed first, so "  /tmp " becomes "/tmp".
            var current = string.IsNullOrWhiteSpace(Value) ? null : Value.Trim();
            var picked = await Browse(current);
            // A null or empty result counts as cancelled, so the current value is left unchanged.
            if (!string.IsNullOrEmpty(picked))
            {
                // Only the parent is notified; Value is not set here, so the field shows the
                // picked path once the parent binds it back.
                await ValueChanged.InvokeAsync(picked);
            }
        }
        finally
        {
            // Reset in finally so the button re-enables even if the picker throws.
            _browsing = false;
        }
    }
}
