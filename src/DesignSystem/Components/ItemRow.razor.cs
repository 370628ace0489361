using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// An item row for <see cref="ItemList"/>: a line with an optional leading
/// mark or icon, the title and subtitle, an optional status and trailing
/// actions, and optional extra content below the line.
/// <para>
/// Wiring <see cref="OnSelect"/> makes the row selectable: a click anywhere
/// on the row, or Enter or Space on its focusable line, fires OnSelect
/// unless the row is disabled.
/// </para>
/// <para>
/// The title renders as an anchor when <see cref="Href"/> is set; otherwise,
/// for a row that is not selectable, as a button calling
/// <see cref="OnClick"/> when that is set; otherwise as plain text.
/// </para>
/// </summary>
public class ItemRow : ComponentBase
{
    /// <summary>The row's own text — a name, a phrase, a display line. The one required parameter.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    /// <summary>Secondary text beneath the title, rendered in its own span. Null or empty suppresses it.</summary>
    [Parameter]
    public string? Subtitle { get; set; }

    /// <summary>Renders the subtitle with the is-mono class — character counts, raw keys, log-line previews. Defaults to false.</summary>
    [Parameter]
    public bool MonoSubtitle { get; set; }

    /// <summary>
    /// Lucide icon name, rendered at 16px with the bridavan-item-row__icon
    /// class. Null or empty renders none.
    /// </summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>
    /// A leading mark rendered before the icon — a colour dot, a page glyph,
    /// or any other identifying mark. Clicks here do not bubble to the row.
    /// </summary>
    [Parameter]
    public RenderFragment? Leading { get; set; }

    /// <summary>
    /// An optional status rendered after the text, such as a search-result
    /// pill. Clicks and key presses here do not bubble to the row.
    /// </summary>
    [Parameter]
    public RenderFragment? Status { get; set; }

    /// <summary>Trailing actions; clicks and key presses here do not bubble to the row.</summary>
    [Parameter]
    public RenderFragment? Actions { get; set; }

    /// <summary>
    /// When set, the title renders as an anchor to this URL. Wins over
    /// <see cref="OnClick"/>.
    /// </summary>
    [Parameter]
    public string? Href { get; set; }

    /// <summary>
    /// Click handler for the title. When set, Href is absent and the row is
    /// not selectable, the title renders a button type="button" calling
    /// OnClick.
    /// </summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>
    /// Fired when the row is chosen by click, Enter or Space; wiring it makes
    /// the row selectable.
    /// </summary>
    [Parameter]
    public EventCallback OnSelect { get; set; }

    /// <summary>Renders a selectable row disabled — OnSelect never fires.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Marks the row active — renders the is-selected class.
    /// </summary>
    [Parameter]
    public bool Selected { get; set; }

    /// <summary>
    /// Renders the row muted — the is-muted class.
    /// </summary>
    [Parameter]
    public bool Muted { get; set; }

    /// <summary>The drag-over edge this row shows, rendered as its drop class.</summary>
    [Parameter]
    public DropPosition Drop { get; set; }

    /// <summary>
    /// Extra content rendered under the row's line.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Extra classes the row renders after the base set, the emphasis
    /// classes and the drop class.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Parameters this component does not declare — forwarded onto the
    /// row's root div after its class, role and click handler.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <inheritdoc cref="ComponentBase.BuildRenderTree"/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", CssClass);
        __builder.AddAttribute(2, "role", "listitem");
        // Clicks anywhere in the row reach SelectAsync, which ignores them unless the row is
        // selectable and enabled; areas marked with stop-propagation never reach it.
        __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAsync));
        // Added after onclick, so a caller's own onclick among these attributes is applied after
        // the row's handler.
        __builder.AddMultipleAttributes(4, AdditionalAttributes);

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "bridavan-item-row__line");
        // The button role and the key handler sit on the inner line so the focusable element is
        // what Enter or Space act on; a null role drops the attribute.
        __builder.AddAttribute(7, "role", Selectable ? "button" : null);
        __builder.AddAttribute(8, "tabindex", TabIndex);
        // aria-disabled is given only to selectable rows, so a plain row never announces itself
        // disabled.
        __builder.AddAttribute(9, "aria-disabled", Selectable && Disabled ? "true" : null);
        __builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));

        if (Leading is not null)
        {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "bridavan-item-row__leading");
            // Leading stops clicks only; its key presses still reach the line's key handler.
            __builder.AddEventStopPropagationAttribute(13, "onclick", true);
            __builder.AddContent(14, Leading);
            __builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(Icon))
        {
            __builder.OpenComponent<LucideIcon>(15);
            __builder.AddComponentParameter(16, "Name", Icon);
            __builder.AddComponentParameter(17, "Size", 16);
            __builder.AddComponentParameter(18, "Class", "bridavan-item-row__icon");
            __builder.CloseComponent();
        }

        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "bridavan-item-row__text");
        if (!string.IsNullOrEmpty(Href))
        {
            __builder.OpenElement(21, "a");
            __builder.AddAttribute(22, "class", "bridavan-item-row__title");
            __builder.AddAttribute(23, "href", Href);
            __builder.AddContent(24, Title);
            __builder.CloseElement();
        }
        else if (OnClick.HasDelegate && !Selectable)
        {
            __builder.OpenElement(25, "button");
            __builder.AddAttribute(26, "type", "button");
            __builder.AddAttribute(27, "class", "bridavan-item-row__title");
            __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            __builder.AddContent(29, Title);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(30, "span");
            __builder.AddAttribute(31, "class", "bridavan-item-row__title");
            __builder.AddContent(32, Title);
            __builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Subtitle))
        {
            __builder.OpenElement(33, "span");
            // With MonoSubtitle false the class string keeps a trailing space, which is harmless
            // in the browser.
            __builder.AddAttribute(34, "class", $"bridavan-item-row__subtitle {(MonoSubtitle ? "is-mono" : "")}");
            __builder.AddContent(35, Subtitle);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        if (Status is not null)
        {
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "bridavan-item-row__status");
            // Status and Actions stop both clicks and key presses, so Enter or Space on controls
            // inside them does not also select the row.
            __builder.AddEventStopPropagationAttribute(38, "onclick", true);
            __builder.AddEventStopPropagationAttribute(39, "onkeydown", true);
            __builder.AddContent(40, Status);
            __builder.CloseElement();
        }

        if (Actions is not null)
        {
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "bridavan-item-row__actions");
            __builder.AddEventStopPropagationAttribute(43, "onclick", true);
            __builder.AddEventStopPropagationAttribute(44, "onkeydown", true);
            __builder.AddContent(45, Actions);
            __builder.CloseElement();
        }

        __builder.CloseElement();

        if (ChildContent is not null)
        {
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "bridavan-item-row__extra");
            __builder.AddContent(48, ChildContent);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>Whether the row is selectable — OnSelect is wired; gates the row's semantics and handlers.</summary>
    private bool Selectable => OnSelect.HasDelegate;

    /// <summary>The row's tabindex — 0 when selectable and not disabled; -1 when selectable but disabled;
    /// null when not selectable.</summary>
    private string? TabIndex
    {
        get
        {
            // Non-selectable rows get no tabindex and stay out of the tab order unless their own
            // content is focusable.
            if (!Selectable)
            {
                return null;
            }
            // A disabled selectable row stays focusable by script but leaves the tab order.
            return Disabled ? "-1" : "0";
        }
    }

    /// <summary>The row's outer CSS class — the base bridavan-item-row classes, the flag-driven emphasis and drop classes, and the caller's appended classes.</summary>
    private string CssClass => $"bridavan-item-row {(Selected ? "is-selected" : "")} {(Muted ? "is-muted" : "")} {(Selectable ? "is-selectable" : "")} {(Selectable && Disabled ? "is-disabled" : "")} {DropPositions.CssClass(Drop)} {Class}";

    /// <summary>Fires OnSelect unless the row isn't selectable or is disabled.</summary>
    private Task SelectAsync()
    {
        // Every selection path goes through this check, so Disabled blocks click and keyboard
        // alike.
        if (!Selectable || Disabled)
        {
            return Task.CompletedTask;
        }
        return OnSelect.InvokeAsync();
    }

    /// <summary>Fires SelectAsync for Enter or Space — keyboard parity with the row's click handler.</summary>
    private Task OnKeyDownAsync(KeyboardEventArgs e) => e.Key is "Enter" or " " ? SelectAsync() : Task.CompletedTask;
}
