using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// The choice-card control — a radio or a checkbox rendered as a selectable card. For radios, the
/// whole card is a label whose click picks the card, and the indicator slot shows a check mark
/// (<see cref="MarkIcon"/>) when chosen. For checkboxes, the card holds the native box next to a
/// label with the title and hint.
/// <para>
/// Markup:
/// <code>
/// &lt;ChoiceCard Kind="ChoiceKind.Radio" Id="opt-1" Name="priority" Title="High" OnChange="Select"/&gt;
/// &lt;ChoiceCard Kind="ChoiceKind.Checkbox" Id="nh-1" Title="Needs help" Checked="Draft.NeedsHelp"
///              OnChange="b =&gt; Draft.NeedsHelp = b"/&gt;
/// </code>
/// </para>
/// </summary>
public class ChoiceCard : ComponentBase
{
    /// <summary>Which input kind the card renders.</summary>
    [Parameter]
    public ChoiceKind Kind { get; set; }

    /// <summary>The input's name — the shared group name for radios.</summary>
    [Parameter]
    public string? Name { get; set; }

    /// <summary>Card title (ignored when <see cref="TitleContent"/> is set).</summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>Rich title content, overriding <see cref="Title"/> (e.g. a <c>&lt;code&gt;</c> tag name).</summary>
    [Parameter]
    public RenderFragment? TitleContent { get; set; }

    /// <summary>Optional card hint rendered under the title.</summary>
    [Parameter]
    public string? Hint { get; set; }

    /// <summary>Lucide icon name rendered as the card's leading visual.</summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>The card's unique id — the input's id and the label target; must be distinct per card.</summary>
    [Parameter, EditorRequired]
    public string Id { get; set; } = "";

    /// <summary>Whether the card is checked (radio: is this the chosen one).</summary>
    [Parameter]
    public bool Checked { get; set; }

    /// <summary>Whether the card is disabled (no picks, no changes).</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Lucide name of the checkmark shown when a radio card is <see cref="Checked"/> — overridable (e.g. a star for a "default" pick, so it doesn't read as the selection).</summary>
    [Parameter]
    public string MarkIcon { get; set; } = "circle-check";

    /// <summary>Invoked with the new state (radio: <see langword="true"/> when picked; checkbox: the toggled value).</summary>
    [Parameter]
    public EventCallback<bool> OnChange { get; set; }

    /// <summary>Optional addon markup rendered after the title and hint (e.g. an expanded editor).</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>Caller styling hooks, appended to the card class.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>Tooltip shown when hovering the card.</summary>
    [Parameter]
    public string? Tooltip { get; set; }

    /// <summary>Unmatched parameters (e.g. form bindings), applied to the outer element — a <c>div</c> for a checkbox, a <c>label</c> for a radio, whose <c>for</c> targets the inner input.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (this.Kind == ChoiceKind.Radio)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "for", this.Id);
            // The label's for targets the inner radio, so a click anywhere on the card would
            // normally also check the native input.
            builder.AddAttribute(2, "class", this.CardClass);
            builder.AddAttribute(3, "title", this.Tooltip);
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.PickAsync));
            // Preventing the click default stops the label from checking the native radio itself;
            // the checked state comes only from the Checked parameter.
            builder.AddEventPreventDefaultAttribute(5, "onclick", true);
            // Added after the card's own attributes, so a caller attribute with the same name
            // replaces the class, title or for set above.
            builder.AddMultipleAttributes(6, this.AdditionalAttributes);
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "id", this.Id);
            builder.AddAttribute(9, "type", "radio");
            builder.AddAttribute(10, "name", this.Name);
            // The radio is visually hidden but stays in the DOM, so keyboard focus and arrow-key
            // moves within the group still work.
            builder.AddAttribute(11, "class", "sr-only");
            builder.AddAttribute(12, "checked", this.Checked);
            builder.AddAttribute(13, "disabled", this.Disabled);
            // Keyboard choices reach the radio's change event, not the label click; both call
            // PickAsync.
            builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.PickAsync));
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n        ");
            builder.AddContent(16, this.Leading);
            builder.AddMarkupContent(17, "\n        ");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "bridavan-choice__text");
            builder.AddContent(20, this.Heading);
            builder.AddMarkupContent(21, "\n            ");
            builder.AddContent(22, this.ChildContent);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n        ");
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "bridavan-choice__mark");
            builder.AddAttribute(26, "aria-hidden", "true");
            // The check mark is rendered only when chosen; the empty mark span keeps the layout
            // steady either way.
            if (this.Checked)
            {
                builder.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(27);
                builder.AddComponentParameter(28, nameof(BlazorBlueprint.Icons.Lucide.Components.LucideIcon.Name), this.MarkIcon);
                builder.AddComponentParameter(29, nameof(BlazorBlueprint.Icons.Lucide.Components.LucideIcon.Size), 18);
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", this.CardClass);
        builder.AddAttribute(32, "title", this.Tooltip);
        // In checkbox mode the caller's attributes land on the wrapper div, not on the input.
        builder.AddMultipleAttributes(33, this.AdditionalAttributes);
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "id", this.Id);
        builder.AddAttribute(36, "type", "checkbox");
        builder.AddAttribute(37, "name", this.Name);
        builder.AddAttribute(38, "class", "bridavan-choice__box");
        builder.AddAttribute(39, "checked", this.Checked);
        builder.AddAttribute(40, "disabled", this.Disabled);
        // Disabled here relies on the native disabled attribute; ToggleAsync itself does not check
        // Disabled.
        builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.ToggleAsync));
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n        ");
        builder.AddContent(43, this.Leading);
        builder.AddMarkupContent(44, "\n        ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "bridavan-choice__text");
        builder.OpenElement(47, "label");
        builder.AddAttribute(48, "for", this.Id);
        builder.AddAttribute(49, "class", "bridavan-choice__label");
        builder.AddContent(50, this.Heading);
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n            ");
        builder.AddContent(52, this.ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Example: a checked, enabled radio with Class "wide" gives "bridavan-choice
    /// bridavan-choice--radio is-checked wide".
    /// </summary>
    private string CardClass =>
        $"bridavan-choice bridavan-choice--{(this.Kind == ChoiceKind.Radio ? "radio" : "checkbox")}{(this.Checked ? " is-checked" : "")}{(this.Disabled ? " is-disabled" : "")} {this.Class}";

    /// <summary>
    /// With no Icon the fragment is null, so no icon span is rendered at all.
    /// </summary>
    private RenderFragment? Leading => this.Icon is { } icon
        ? builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "bridavan-choice__icon");
            builder.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(2);
            builder.AddComponentParameter(3, nameof(BlazorBlueprint.Icons.Lucide.Components.LucideIcon.Name), icon);
            builder.AddComponentParameter(4, nameof(BlazorBlueprint.Icons.Lucide.Components.LucideIcon.Size), 16);
            builder.CloseComponent();
            builder.CloseElement();
        }
        : null;

    private RenderFragment Heading => builder =>
    {
        if (this.TitleContent is { } titleContent)
        {
            builder.AddContent(1, titleContent);
        }
        else
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "bridavan-choice__title");
            builder.AddContent(4, this.Title);
            builder.CloseElement();
        }

        if (this.Hint is { Length: > 0 })
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "bridavan-choice__hint");
            builder.AddContent(7, this.Hint);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Picking always reports true: a radio card never reports being unpicked, so the caller must
    /// clear the other cards.
    /// </summary>
    private Task PickAsync() => this.Disabled ? Task.CompletedTask : this.OnChange.InvokeAsync(true);

    private Task ToggleAsync(ChangeEventArgs e) => this.OnChange.InvokeAsync(
        e.Value is true || (e.Value is string text && bool.TryParse(text, out bool parsed) && parsed));
}
