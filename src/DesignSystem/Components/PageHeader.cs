using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

public class PageHeader : ComponentBase
{
    /// <summary>The title — the page name the user recognizes.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>One line under the title.</summary>
    [Parameter] public string? Description { get; set; }

    /// <summary>Primary action slot (usually one BbButton).</summary>
    [Parameter] public RenderFragment? Actions { get; set; }

    /// <summary>Extra classes appended to the header element.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Secondary actions: rendered as buttons and, with the same list, as items of an
    /// ellipsis dropdown.</summary>
    [Parameter] public IReadOnlyList<PageAction> SecondaryActions { get; set; } = Array.Empty<PageAction>();

    /// <summary>Page-level aside state cascaded by PageColumn. When present, the header shows
    /// the actions area with the PageAside toggle.</summary>
    [CascadingParameter] public PageAsideState? AsideState { get; set; }

    /// <summary>
    /// The header lays out title text first, then the actions area: toggle, secondary buttons,
    /// overflow menu, and the caller's primary actions last.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", $"bridavan-page-header {Class}");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bridavan-page-header__text");
        builder.OpenElement(4, "h1");
        builder.AddAttribute(5, "class", "bridavan-page-header__title");
        builder.AddContent(6, Title);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Description))
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "bridavan-page-header__description");
            builder.AddContent(9, Description);
            builder.CloseElement();
        }
        builder.CloseElement();

        // A cascaded aside state alone opens the actions area so the toggle has a place, even with
        // no actions of its own.
        if (Actions != null || SecondaryActions.Count > 0 || AsideState != null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "bridavan-page-header__actions");
            // The toggle is always placed here; it renders nothing itself when no state cascades.
            builder.OpenComponent<PageAsideToggle>(12);
            builder.CloseComponent();

            // The same list is rendered twice, as inline buttons and as the overflow menu, so
            // styling can show either one; both carry the same Disabled and OnClick.
            if (SecondaryActions.Count > 0)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "bridavan-page-header__secondary");
                foreach (var action in SecondaryActions)
                {
                    builder.OpenComponent<BbButton>(15);
                    builder.AddComponentParameter(16, "Variant", ButtonVariant.Outline);
                    builder.AddComponentParameter(17, "Disabled", action.Disabled);
                    builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, action.OnClick));
                    builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(content =>
                    {
                        // An action without an icon renders its label only.
                        if (action.Icon != null)
                        {
                            content.OpenComponent<LucideIcon>(20);
                            content.AddComponentParameter(21, "Name", action.Icon);
                            content.AddComponentParameter(22, "Size", 16);
                            content.CloseComponent();
                        }
                        content.AddContent(23, action.Label);
                    }));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "bridavan-page-header__more");
                builder.OpenComponent<BbDropdownMenu>(26);
                // The menu content comes from a separate method so the dropdown has both its
                // trigger and its item list.
                builder.AddComponentParameter(27, "ChildContent", (RenderFragment)RenderMoreMenu);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.AddContent(28, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderMoreMenu(RenderTreeBuilder menu)
    {
        menu.OpenComponent<BbDropdownMenuTrigger>(0);
        // AsChild lets the trigger take on the button below instead of wrapping it in another
        // element.
        menu.AddComponentParameter(1, "AsChild", true);
        menu.AddComponentParameter(2, "ChildContent", (RenderFragment)(trigger =>
        {
            trigger.OpenComponent<BbButton>(3);
            trigger.AddComponentParameter(4, "Variant", ButtonVariant.Outline);
            trigger.AddComponentParameter(5, "Size", ButtonSize.Icon);
            trigger.AddComponentParameter(6, "AriaLabel", "More actions");
            trigger.AddComponentParameter(7, "ChildContent", (RenderFragment)(icon =>
            {
                icon.OpenComponent<LucideIcon>(8);
                icon.AddComponentParameter(9, "Name", "ellipsis");
                icon.AddComponentParameter(10, "Size", 16);
                icon.CloseComponent();
            }));
            trigger.CloseComponent();
        }));
        menu.CloseComponent();

        menu.OpenComponent<BbDropdownMenuContent>(11);
        menu.AddComponentParameter(12, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var action in SecondaryActions)
            {
                items.OpenComponent<BbDropdownMenuItem>(13);
                items.AddComponentParameter(14, "Disabled", action.Disabled);
                items.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, action.OnClick));
                // Menu items show the label only; icons appear on the inline buttons.
                items.AddComponentParameter(16, "ChildContent", (RenderFragment)(label => label.AddContent(17, action.Label)));
                items.CloseComponent();
            }
        }));
        menu.CloseComponent();
    }
}
