using BridaVan.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DesignSystem = BridaVan.DesignSystem;

namespace BridaVan.UI.Components.Settings;

/// <summary>The side-panel choice on General. The menu keeps its side.</summary>
public class AppearanceCard : ComponentBase
{
    [CascadingParameter] private ShellSidebarState? Shell { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Shell is not null)
        {
            __builder.OpenComponent<DesignSystem.Components.Section>(0);
            __builder.AddComponentParameter(1, "Title", "Side panel");
            __builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(3,
                    "<p class=\"text-xs text-muted-foreground\">The panel next to the menu with the file tree and the run list. The menu always stays on the left.</p>");
                content.OpenElement(4, "div");
                content.AddAttribute(5, "role", "radiogroup");
                content.AddAttribute(6, "aria-label", "Side panel");
                content.AddAttribute(7, "class", "flex gap-2");
                // Sequence numbers skip 9 because each fragment renders in its own frame range
                // starting at 11.
                content.AddContent(8, SideButton(PaneSide.Left, "panel-left", "Left"));
                content.AddContent(10, SideButton(PaneSide.Right, "panel-right", "Right"));
                content.CloseElement();
            }));
            __builder.CloseComponent();
        }
    }

    private RenderFragment SideButton(PaneSide side, string icon, string label) =>
        button =>
        {
            button.OpenComponent<DesignSystem.Components.ChoiceCard>(11);
            // The enum name forms the id, e.g. "pane-side-Left", so both cards get distinct ids
            // within the shared group "pane-side".
            button.AddComponentParameter(12, "Id", $"pane-side-{side}");
            button.AddComponentParameter(13, "Name", "pane-side");
            button.AddComponentParameter(14, "Icon", icon);
            button.AddComponentParameter(15, "Title", label);
            button.AddComponentParameter(16, "Class", "flex-1 min-w-0");
            // The null-forgiving access holds because the fragment only renders inside the Shell
            // null check above.
            button.AddComponentParameter(17, "Checked", Shell!.PaneSide == side);
            button.AddComponentParameter(18, "data-side", side);
            // The handler ignores the bool and sets this card's side, so selecting a card always
            // applies its own side.
            button.AddComponentParameter(19, "OnChange", EventCallback.Factory.Create<bool>(this, _ => { Shell!.SetPaneSide(side); }));
            button.CloseComponent();
        };
}
