using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A tappable card-like action — <c>askit-work__tile</c> / the Onboarding menu row.
/// The <i>command tile</i> is the <c>Primary</c> one; the rest are
/// secondary. Renders a <c>button</c>, or an anchor when <see cref="Href"/> is set (e.g.
/// "open a docs site" — the row IS the affordance).
/// </summary>
/// <example>
/// <code>
/// &lt;ActionTile Icon="@LucideIcons.ListTodo" Title="Let AskCode work" Description="Runs your backlog to done." Primary /&gt;
/// &lt;ActionTile Icon="@LucideIcons.History" Title="Resume last session" Description="2m ago · … · 3 files" /&gt;
/// &lt;ActionTile Icon="@LucideIcons.BookOpen" Title="Open the docs site" Href="https://…" External /&gt;
/// </code>
/// </example>
public class ActionTile : ComponentBase
{
    /// <summary>The tile's title.</summary>
    [Parameter][EditorRequired] public string Title { get; set; } = "";

    /// <summary>One muted secondary line.</summary>
    [Parameter] public string? Description { get; set; }

    /// <summary>Leading icon (a <c>LucideIcons.X</c> const).</summary>
    [Parameter] public string? Icon { get; set; }

    /// <summary>Trailing badge content (keys, "soon", …) — an <c>bridaVan-Kbd</c>, not invented CSS.</summary>
    [Parameter] public RenderFragment? Badge { get; set; }

    /// <summary>The command tile — accent icon and title.</summary>
    [Parameter] public bool Primary { get; set; }

    /// <summary>Work in flight — swaps the icon for a spinner.</summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>Disable interaction.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Invoked when the tile is activated. Ignored when <see cref="Href"/> is set.</summary>
    [Parameter] public EventCallback OnClick { get; set; }

    /// <summary>Render as a link. The tile is then an anchor, not a button.</summary>
    [Parameter] public string? Href { get; set; }

    /// <summary>Open the link in a new tab. Always pairs with a leading "open" cue.</summary>
    [Parameter] public bool External { get; set; }

    /// <summary>Stacked layout with a larger icon — used in the Onboarding menu's two-column row.</summary>
    [Parameter] public bool Stacked { get; set; }

    [Parameter] public string? Class { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    private string CssClass =>
        $"bridavan-action-tile {(Primary ? "is-primary" : "")} {(Stacked ? "is-stacked" : "")} {(Disabled ? "is-disabled" : "")} {Class}";

    /// <summary>
    /// Shared by the anchor and button branches, so both render identical inner markup; its
    /// sequence numbers start at 15 to stay clear of those used in BuildRenderTree.
    /// </summary>
    private RenderFragment Content => __builder =>
    {
        __builder.OpenElement(15, "span");
        __builder.AddAttribute(16, "class", "bridavan-action-tile__icon");
        __builder.AddAttribute(17, "aria-hidden", "true");
        // Busy takes precedence over Icon, so a spinner shows even when an icon is set; with
        // neither, the icon span stays empty to keep the layout aligned.
        if (Busy)
        {
            __builder.OpenComponent<BbSpinner>(18);
            __builder.AddComponentParameter(19, "Size", default(SpinnerSize));
            __builder.CloseComponent();
        }
        else if (Icon is { Length: > 0 } icon)
        {
            __builder.OpenComponent<LucideIcon>(20);
            __builder.AddComponentParameter(21, "Name", icon);
            // Stacked tiles use the larger 20px icon; the inline row uses 16px.
            __builder.AddComponentParameter(22, "Size", Stacked ? 20 : 16);
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n        ");
        __builder.OpenElement(24, "span");
        __builder.AddAttribute(25, "class", "bridavan-action-tile__text");
        __builder.OpenElement(26, "span");
        __builder.AddAttribute(27, "class", "bridavan-action-tile__head");
        __builder.OpenElement(28, "span");
        __builder.AddAttribute(29, "class", "bridavan-action-tile__title");
        __builder.AddContent(30, Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\n                ");
        __builder.AddContent(32, Badge);
        __builder.CloseElement();
        if (Description is { Length: > 0 })
        {
            __builder.OpenElement(33, "span");
            __builder.AddAttribute(34, "class", "bridavan-action-tile__description");
            __builder.AddContent(35, Description);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Any non-empty Href turns the tile into a link; OnClick is then never wired, and an empty
        // string falls back to the button.
        if (Href is { Length: > 0 })
        {
            __builder.OpenElement(0, "a");
            __builder.AddAttribute(1, "class", CssClass);
            __builder.AddAttribute(2, "href", Href);
            // Null drops the attribute entirely, so internal links open in the same tab with no
            // target or rel.
            __builder.AddAttribute(3, "target", External ? "_blank" : null);
            __builder.AddAttribute(4, "rel", External ? "noreferrer" : null);
            // Anchors have no disabled attribute; aria-disabled only announces the state and the
            // href stays followable.
            __builder.AddAttribute(5, "aria-disabled", Disabled ? "true" : null);
            __builder.AddMultipleAttributes(6, AdditionalAttributes);
            __builder.AddContent(7, Content);
            __builder.CloseElement();
            return;
        }

        // Sequence numbers differ from the anchor branch so the diff treats a switch between link
        // and button as a different element.
        __builder.OpenElement(8, "button");
        __builder.AddAttribute(9, "type", "button");
        __builder.AddAttribute(10, "class", CssClass);
        // A false boolean makes Blazor omit the attribute, so the button is enabled unless
        // Disabled is true.
        __builder.AddAttribute(11, "disabled", Disabled);
        __builder.AddAttribute(12, "onclick", OnClick);
        __builder.AddMultipleAttributes(13, AdditionalAttributes);
        __builder.AddContent(14, Content);
        __builder.CloseElement();
    }
}
