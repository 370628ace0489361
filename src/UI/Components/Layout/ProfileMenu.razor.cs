using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide;
using Microsoft.AspNetCore.Components;

namespace BridaVan.UI.Components.Layout;

/// <summary>
/// Lets EntitlementView pick the menu: HubProfileMenu for hub accounts, LicenseProfileMenu for
/// licences.
/// </summary>
public class ProfileMenu : ComponentBase
{
    protected override void BuildRenderTree(
        Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder
    )
    {
        // Sequence numbers must stay constant and unique so Blazor's diff can match frames between
        // renders.
        __builder.OpenComponent<EntitlementView>(0);
        __builder.AddAttribute(1, "Hub", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<HubProfileMenu>(2);
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(3, "License", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<LicenseProfileMenu>(4);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
