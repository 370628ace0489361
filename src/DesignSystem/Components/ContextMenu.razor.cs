using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A generic context/kebab menu: the consumer owns state (typically a
/// right-click handler feeding screen coordinates in) and menu contents. The
/// panel renders at <see cref="X"/>/<see cref="Y"/> (for example a row's
/// <c>@oncontextmenu</c> <c>ClientX</c>/<c>ClientY</c>) and clamps itself into
/// the viewport on open — it never opens off-screen.
/// <para>
/// On open the menu takes focus; Escape or a press on the backdrop outside
/// the panel asks the consumer to close it.
/// </para>
/// </summary>
public class ContextMenu : ComponentBase
{
    /// <summary>
    /// Used only for the best-effort clamp module import.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private ElementReference _menu;
    /// <summary>
    /// Set on the closed-to-open transition and consumed after the next render, so clamp and focus
    /// run once per opening rather than on every re-render.
    /// </summary>
    private bool _focusPending;
    private bool _wasOpen;

    /// <summary>Whether the menu is visible.</summary>
    [Parameter] public bool Open { get; set; } = true;

    /// <summary>Viewport X of the menu's top-left corner, in CSS pixels.</summary>
    [Parameter] public double X { get; set; }

    /// <summary>Viewport Y of the menu's top-left corner, in CSS pixels.</summary>
    [Parameter] public double Y { get; set; }

    /// <summary>Optional small header above the items — typically the
    /// right-clicked entity's name.</summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>Render <see cref="Label"/> in the monospace app face (entity
    /// names such as <c>dialog://Edit</c>) rather than the sans UI face.</summary>
    [Parameter] public bool MonoLabel { get; set; }

    /// <summary>Accessible name for the menu, used when <see cref="Label"/> is
    /// absent (or as a fallback to it).</summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>Opt into a wider panel; the default is a compact menu.</summary>
    [Parameter] public bool Wide { get; set; }

    /// <summary>Invoked when the menu should close: Escape, or a click or
    /// right-click outside the panel. For inside clicks that should dismiss,
    /// wire OnClick on each menu item.
    /// The consumer is expected to set <see cref="Open"/> to false in response.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Menu items.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Additional HTML attributes splatted onto the menu container,
    /// e.g. to tag panels for tests (<c>data-testid</c>, <c>data-x</c>, …).</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot; under a comma-decimal culture 12.5 would
    /// become "12,5px", which CSS rejects.
    /// </summary>
    private string Position => string.Create(
        CultureInfo.InvariantCulture,
        $"left:{X}px; top:{Y}px");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When closed nothing renders, so _menu holds no live element and OnAfterRenderAsync must
        // not touch it.
        if (!Open)
        {
            return;
        }

        // The backdrop renders before the panel so the panel paints over it; only presses outside
        // the panel land on the backdrop and close.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-context-menu__backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(3, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        // Prevents the browser's own menu so a right-click outside just closes this one.
        builder.AddEventPreventDefaultAttribute(4, "oncontextmenu", true);
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bridavan-context-menu " + (Wide ? "is-wide" : ""));
        builder.AddAttribute(7, "style", Position);
        builder.AddAttribute(8, "role", "menu");
        builder.AddAttribute(9, "tabindex", "-1");
        // Label wins when both are set; AriaLabel is used only when Label is null. An empty Label
        // string still wins here.
        builder.AddAttribute(10, "aria-label", Label ?? AriaLabel);
        builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddMultipleAttributes(12, AdditionalAttributes);
        // The captured reference is needed by both the clamp call and FocusAsync after render.
        builder.AddElementReferenceCapture(13, value => _menu = value);

        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "bridavan-context-menu__title " + (MonoLabel ? "is-mono" : ""));
            builder.AddContent(16, Label);
            builder.CloseElement();
        }

        builder.AddContent(17, ChildContent);
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Opening is detected by comparing against the previous Open value; staying open keeps the
        // flag clear, so parameter updates do not move focus back to the panel.
        if (Open && _wasOpen == false)
        {
            _focusPending = true;
        }

        _wasOpen = Open;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Also checks Open, because the consumer may have closed the menu before the pending focus
        // ran.
        if (!_focusPending || !Open)
        {
            return;
        }

        // Cleared before awaiting, so a render triggered during the interop calls does not clamp
        // or focus a second time.
        _focusPending = false;
        // Clamps before focusing, so focus lands on the panel at its final on-screen position.
        await ClampAsync();
        // The consumer may have closed the menu while the clamp call was pending.
        if (!Open)
        {
            return;
        }

        await _menu.FocusAsync();
    }

    /// <summary>
    /// Shift the panel so it opens fully inside the viewport (so the right/bottom
    /// items stay reachable at small window sizes / high zoom). The panel is
    /// already painted, so this is a sub-frame correction; JS is optional — if
    /// it fails the panel simply keeps its exact invoking coordinates.
    /// </summary>
    private async Task ClampAsync()
    {
        try
        {
            var module = await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/BridaVan.DesignSystem/js/context-menu.js");
            // Guards the import call itself, which could yield no object reference.
            if (module is not null)
            {
                await module.InvokeVoidAsync("clampIntoView", _menu);
            }
        }
        catch (Exception ex) when (ex is JSException
                                   or JSDisconnectedException
                                   or InvalidOperationException
                                   or TaskCanceledException)
        {
            // Clamping is best-effort — a missing module or a torn-down circuit
            // (JSDisconnectedException, or the equivalent InvalidOperationException
            // when the runtime is already gone on a fast navigation) must not crash
            // the menu. TaskCanceledException can surface from the awaited
            // JS.InvokeAsync<IJSObjectReference>("import", …) when the interop call
            // is cancelled (e.g. circuit/page teardown).
        }
    }

    /// <summary>
    /// Only raises the request; the panel stays visible until the consumer sets Open to false.
    /// </summary>
    private Task CloseAsync() => OnClose.InvokeAsync();

    private Task OnKeyDownAsync(KeyboardEventArgs e)
        => e.Key switch
        {
            "Escape" => CloseAsync(),
            _ => Task.CompletedTask,
        };
}
