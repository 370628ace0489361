using Microsoft.AspNetCore.Components;

namespace BridaVan.Desktop.Windows.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The token sync is rendered ahead of the Router, so it is live on every page, including
        // anonymous ones.
        __builder.OpenComponent<global::BridaVan.Desktop.Windows.Components.DesktopTokenSync>(0);
        __builder.CloseComponent();
        __builder.AddMarkupContent(1, "\n\n\n");
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(2);
        __builder.AddComponentParameter(3, "AppAssembly", typeof(Program).Assembly);
        // Routable pages are found in these assemblies as well as this one; a page in any other
        // assembly gets the NotFound page.
        __builder.AddComponentParameter(4, "AdditionalAssemblies", new global::System.Reflection.Assembly[] {
            typeof(global::BridaVan.UI.Components.Pages.Home).Assembly,
            typeof(global::BridaVan.DesignSystem.StatusTone).Assembly,
            typeof(global::BridaVan.Operations.Run.ServiceCollectionExtensions).Assembly,
            typeof(global::BridaVan.TestCenter.ServiceCollectionExtensions).Assembly,
            typeof(global::BridaVan.Devices.DeviceCenter.ServiceCollectionExtensions).Assembly
        });

        __builder.AddComponentParameter(5, "NotFoundPage", typeof(global::BridaVan.UI.Components.Pages.NotFound));
        __builder.AddAttribute(6, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) => {
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(7);
            __builder2.AddComponentParameter(8, "RouteData", routeData);
            __builder2.AddComponentParameter(9, "DefaultLayout", typeof(global::BridaVan.UI.Components.Layout.MainLayout));
            // Any route that fails authorization renders RedirectToLogin, which sends the user to
            // /welcome.
            __builder2.AddAttribute(10, "NotAuthorized", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder3) => {
                __builder3.OpenComponent<global::BridaVan.Desktop.Windows.Components.RedirectToLogin>(11);
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(12, "\n        ");
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(13);
            __builder2.AddComponentParameter(14, "RouteData", routeData);
            // After each navigation focus moves to the page's first h1, if it has one.
            __builder2.AddComponentParameter(15, "Selector", "h1");
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
