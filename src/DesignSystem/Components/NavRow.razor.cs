using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A file-explorer style row: optional icon, label, optional subtitle,
/// optional trailing element, click + context menu. Meant for sidebars and
/// navigation trees, where <see cref="CategoryNavLink"/>'s small category pill
/// doesn't fit.
/// </summary>
public class NavRow : ComponentBase
{
    /// <summary>Row text.</summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>Optional rich content rendered in place of <see cref="Label"/>.</summary>
    [Parameter] public RenderFragment? LabelContent { get; set; }

    /// <summary>
    /// Render <see cref="Label"/> in the monospace app face (token strings,
    /// action identifiers) rather than the sans UI face. The inlined labels
    /// this component replaces each carried their own mono class; this is the
    /// design-system expression of that intent.
    /// </summary>
    [Parameter] public bool MonoLabel { get; set; }

    /// <summary>Optional muted secondary line under the label.</summary>
    [Parameter] public string? Subtitle { get; set; }

    /// <summary>Optional lucide icon name shown before the label, used when
    /// <see cref="Leading"/> is not set.</summary>
    [Parameter] public string? Icon { get; set; }

    /// <summary>
    /// Optional content shown before the label, in place of <see cref="Icon"/>
    /// — for coloured swatches, status dots, avatars.
    /// </summary>
    [Parameter] public RenderFragment? Leading { get; set; }

    /// <summary>Optional content shown at the end of the line (a chevron, count
    /// or action button).</summary>
    [Parameter] public RenderFragment? Trailing { get; set; }

    /// <summary>Content rendered inside the row container, below the row's
    /// line — typically child <see cref="NavRow"/>s.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Highlight this row as the current selection.</summary>
    [Parameter] public bool Active { get; set; }

    /// <summary>De-emphasise the label (for paths, secondary introspection
    /// entries) while keeping the row hoverable.</summary>
    [Parameter] public bool Muted { get; set; }

    /// <summary>Disable the row: no hover highlight, no interaction.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Invoked when the row is clicked or activated by Enter/Space
    /// (suppressed while <see cref="Disabled"/>).</summary>
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>Invoked on right-click (or the context-menu key), e.g. to open a
    /// <see cref="ContextMenu"/>. Fires even while <see cref="Disabled"/> so
    /// disabled rows can still carry context menus.</summary>
    [Parameter] public EventCallback<MouseEventArgs> OnContextMenu { get; set; }

    /// <summary>Indent in pixels, applied as the <c>--bridavan-nav-indent</c>
    /// custom property (not set when zero or less).</summary>
    [Parameter] public int Indent { get; set; }

    /// <summary>Extra CSS classes applied to the row container, alongside the
    /// built-in <c>bridavan-nav-row</c> styling.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Additional HTML attributes splatted onto the root <c>&lt;div&gt;</c>
    /// (for example <c>aria-expanded</c>), so consumers can express row-specific
    /// semantics without dropping down to raw markup.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Conditional pieces that are off leave blank segments (for example "bridavan-nav-row
    /// is-muted  "), which the class attribute tolerates. Disabled also implies is-muted, so a
    /// disabled row is always muted even when Muted is false.
    /// </summary>
    private string CssClass =>
        $"bridavan-nav-row {(Active ? "is-active" : "")} {(Muted || Disabled ? "is-muted" : "")} "
        + $"{(Disabled ? "is-disabled" : "")} {Class}";

    /// <summary>
    /// A null style makes Blazor omit the attribute entirely, so rows with Indent 0 or below carry
    /// no inline style. An Indent of 16 yields "--bridavan-nav-indent: 16px".
    /// </summary>
    private string? IndentStyle =>
        Indent > 0 ? $"--bridavan-nav-indent: {Indent}px" : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site, so Blazor's diff can match
        // conditional branches across renders. Do not compute them or reuse one for two sites.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "role", "button");
        // A disabled row gets tabindex -1, which drops it from the Tab order but still lets script
        // focus it.
        builder.AddAttribute(3, "tabindex", Disabled ? "-1" : "0");
        builder.AddAttribute(4, "style", IndentStyle);
        // Passing null removes the attribute, so aria-current and aria-disabled appear only when
        // true rather than as "false".
        builder.AddAttribute(5, "aria-current", Active ? "true" : null);
        builder.AddAttribute(6, "aria-disabled", Disabled ? "true" : null);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        // The consumer's callback is wired directly, bypassing ClickAsync, so the context menu
        // fires even when the row is disabled.
        builder.AddAttribute(9, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnContextMenu));
        // The browser's own menu is suppressed only when a handler exists; rows without
        // OnContextMenu keep the native right-click menu.
        builder.AddEventPreventDefaultAttribute(10, "oncontextmenu", OnContextMenu.HasDelegate);
        // Splatted last so consumers can add attributes such as aria-expanded alongside the
        // built-in ones.
        builder.AddMultipleAttributes(11, AdditionalAttributes);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "bridavan-nav-row__line");

        // Leading takes precedence over Icon; when both are set the icon is never rendered.
        if (Leading is not null)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "bridavan-nav-row__leading");
            builder.AddContent(16, Leading);
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(Icon))
        {
            builder.OpenComponent<LucideIcon>(17);
            builder.AddComponentParameter(18, "Name", Icon);
            builder.AddComponentParameter(19, "Size", 14);
            builder.AddComponentParameter(20, "Class", "bridavan-nav-row__icon");
            builder.CloseComponent();
        }

        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "bridavan-nav-row__title " + (MonoLabel ? "is-mono" : ""));
        // LabelContent takes precedence over Label, and MonoLabel still styles the wrapping span
        // either way.
        if (LabelContent is not null)
        {
            builder.AddContent(23, LabelContent);
        }
        else
        {
            builder.AddContent(24, Label);
        }
        builder.CloseElement();

        if (Trailing is not null)
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "bridavan-nav-row__trailing");
            builder.AddContent(27, Trailing);
            builder.CloseElement();
        }

        builder.CloseElement();

        // The subtitle sits outside the line div, so it stacks under the icon, label and trailing
        // rather than beside them.
        if (!string.IsNullOrEmpty(Subtitle))
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "bridavan-nav-row__subtitle");
            builder.AddContent(30, Subtitle);
            builder.CloseElement();
        }

        // Child rows render inside this row's container, so a click on a child also bubbles to
        // this row's onclick.
        builder.AddContent(31, ChildContent);
        builder.CloseElement();
    }

    /// <summary>
    /// Keyboard activation goes through here too, so Disabled suppresses both click and Enter/Space
    /// in one place.
    /// </summary>
    private Task ClickAsync(MouseEventArgs e)
        => Disabled ? Task.CompletedTask : OnClick.InvokeAsync(e);

    /// <summary>
    /// Keyboard activation passes an empty MouseEventArgs, so OnClick handlers must not rely on
    /// pointer coordinates or buttons.
    /// </summary>
    private Task OnKeyDownAsync(KeyboardEventArgs e)
        => e.Key switch
        {
            "Enter" or " " => ClickAsync(new MouseEventArgs()),
            _ => Task.CompletedTask,
        };
}
