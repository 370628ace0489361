using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Layout;

/// <summary>
/// The layout for credential-entry pages like the login screen: a full-screen content
/// area with no navigation or sidebar, plus the portal host and the toast provider.
/// </summary>
public class WelcomeLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-screen w-screen bg-background text-foreground overflow-auto");
        builder.AddContent(2, Body);
        builder.CloseElement();

        // The portal host and toast provider are siblings of the content div, not children of it.
        // That keeps overlays and toasts out of its overflow-auto scroll area.
        builder.OpenComponent<BbPortalHost>(3);
        builder.CloseComponent();

        builder.OpenComponent<BbToastProvider>(4);
        builder.CloseComponent();
    }
}
