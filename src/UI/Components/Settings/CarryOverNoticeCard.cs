using BridaVan.AppData.Settings;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Shared.Storage;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using DesignSystem = BridaVan.DesignSystem;

namespace BridaVan.UI.Components.Settings;

/// <summary>Lists what an update could not carry over, with the value each setting has now. Renders nothing when that list is empty.</summary>
public class CarryOverNoticeCard : ComponentBase
{
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    private IReadOnlyList<string> _findings = Array.Empty<string>();

    /// <summary>
    /// Resolved on each access; when no storage is registered the list stays empty and the card
    /// renders nothing.
    /// </summary>
    private ILocalStorage? LocalStorage => Sp.GetService<ILocalStorage>();

    protected override async Task OnInitializedAsync()
    {
        if (LocalStorage is { } store)
        {
            _findings = await UserConfigNotice.ReadAsync(store);
        }
    }

    private async Task DismissAsync()
    {
        if (LocalStorage is not { } store)
        {
            return;
        }

        try
        {
            await UserConfigNotice.DismissAsync(store);
            // The list is cleared only after a successful dismiss, so a failed one keeps the
            // notice on screen.
            _findings = Array.Empty<string>();
        }
        catch (SettingBusyException)
        {
            // The notice comes back next time settings load.
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_findings.Count > 0)
        {
            __builder.OpenComponent<DesignSystem.Components.Section>(0);
            __builder.AddComponentParameter(1, "Title", "Settings changed by the update");
            __builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(3,
                    "<p class=\"text-xs text-muted-foreground\">An earlier version's value could not be read, or this version no longer accepts it. "
                    + "Each line says which value the setting has now. Check them below.</p>");
                content.OpenElement(4, "ul");
                content.AddAttribute(5, "class", "text-xs space-y-1");
                // Each finding is added as text, not markup, so stored values are escaped;
                // font-mono and break-all keep long values readable.
                foreach (string finding in _findings)
                {
                    content.OpenElement(6, "li");
                    content.AddAttribute(7, "class", "font-mono break-all");
                    content.AddContent(8, finding);
                    content.CloseElement();
                }

                content.CloseElement();
                content.OpenElement(10, "div");
                content.AddAttribute(11, "class", "flex justify-end");
                content.OpenComponent<BbButton>(12);
                content.AddComponentParameter(13, "Variant", ButtonVariant.Outline);
                content.AddComponentParameter(14, "Size", default(ButtonSize));
                content.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
                content.AddComponentParameter(16, "ChildContent", (RenderFragment)(label => label.AddContent(17, "Dismiss")));
                content.CloseComponent();
                content.CloseElement();
            }));
            __builder.CloseComponent();
        }
    }
}
