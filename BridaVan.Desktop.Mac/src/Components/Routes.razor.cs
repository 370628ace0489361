using BridaVan.UI.Components.Pages;
using BridaVan.UI.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using System.Reflection;

namespace BridaVan.Desktop.Mac.Components;
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Router>(0);
        __builder.AddComponentParameter(1, "AppAssembly", typeof(Program).Assembly);
        // Component assemblies are not discovered automatically — the host must
        // reference them, otherwise Router can't resolve their pages.
        __builder.AddComponentParameter(2, "AdditionalAssemblies", new Assembly[]
        {
            typeof(Home).Assembly,
            typeof(DesignSystem.StatusTone).Assembly,
            typeof(TestCenter.ServiceCollectionExtensions).Assembly,
            typeof(Operations.Run.ServiceCollectionExtensions).Assembly,
            typeof(Devices.DeviceCenter.ServiceCollectionExtensions).Assembly
        });
        // Unmatched routes render NotFound instead of the default message.
        __builder.AddComponentParameter(3, "NotFoundPage", typeof(NotFound));
        __builder.AddAttribute(4, "Found", (RenderFragment<RouteData>)((RouteData routeData) => (RenderTreeBuilder __builder2) =>
        {
            // Routes needing authorization send unauthenticated users to RedirectToLogin; the
            // login pages opt out through AllowAnonymous.
            __builder2.OpenComponent<AuthorizeRouteView>(5);
            __builder2.AddComponentParameter(6, "RouteData", routeData);
            __builder2.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
            __builder2.AddAttribute(8, "NotAuthorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenComponent<RedirectToLogin>(9);
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\n        ");
            // Moves focus to the page's first h1 after each navigation.
            __builder2.OpenComponent<FocusOnNavigate>(11);
            __builder2.AddComponentParameter(12, "RouteData", routeData);
            __builder2.AddComponentParameter(13, "Selector", "h1");
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
