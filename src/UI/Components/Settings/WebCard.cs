using BridaVan.Shared.Storage;
using BridaVan.Tools.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using DesignSystem = BridaVan.DesignSystem;

namespace BridaVan.UI.Components.Settings;

/// <summary>Browser setups on the General page: what this device has, set up on demand.</summary>
public class WebCard : ComponentBase
{
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    /// <summary>
    /// One id per WebBrowserType value, computed once per process and shared by the summary and the
    /// rows so both list the same engines.
    /// </summary>
    private static readonly IReadOnlyList<string> Engines =
        System.Enum.GetValues<WebBrowserType>().Select(BridaVan.Devices.Setup.Browser.BrowserSetup.IdOf).ToList();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The card renders only when local storage is registered; without it the whole section is
        // absent.
        if (Sp.GetService<ILocalStorage>() is not null)
        {
            __builder.OpenComponent<DesignSystem.Components.Section>(0);
            __builder.AddComponentParameter(1, "Title", "Browsers");
            // The summary sits in the section's actions slot, so the header shows the combined
            // state next to the title.
            __builder.AddComponentParameter(2, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<SetupSummary>(3);
                actions.AddComponentParameter(4, "Ids", Engines);
                actions.CloseComponent();
            }));
            __builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "space-y-3");
                content.AddMarkupContent(8,
                    "<p class=\"text-xs text-muted-foreground\">Web tests run in a browser that BridaVan Desktop downloads once, about 170 MB for "
                    + "Chromium, and keeps for every project on this computer. A device's browser "
                    + "setting picks the engine.</p>");
                content.OpenComponent<SetupRows>(9);
                content.AddComponentParameter(10, "Ids", Engines);
                content.CloseComponent();
                content.CloseElement();
            }));
            __builder.CloseComponent();
        }
    }
}
