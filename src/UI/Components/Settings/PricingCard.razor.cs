using BridaVan.DesignSystem.Components;
using BridaVan.Shared.Entitlements;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// Shows the plan section with a pricing link, only for hosted entitlements. Licensed and unknown
/// states render nothing.
/// </summary>
public class PricingCard : ComponentBase, IDisposable
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // A null service or a null Current leaves the card empty.
        var state = EntitlementSvc?.Current;
        if (state is HubEntitlement)
        {
            __builder.OpenComponent<Section>(0);
            __builder.AddComponentParameter(1, "Title", "Plan");
            __builder.AddComponentParameter(2, "Description", "BridaVan Hub. Inference is billed to your workspace; manage your plan and limits on the Hub.");
            __builder.AddAttribute(3, "Actions", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenComponent<BbButton>(4);
                __builder2.AddComponentParameter(5, "Variant", ButtonVariant.Outline);
                __builder2.AddComponentParameter(6, "Size", ButtonSize.Small);
                __builder2.AddComponentParameter(7, "Href", "https://hub.example");
                // Opens the pricing page in a new browser tab or window, so the settings page
                // stays open.
                __builder2.AddComponentParameter(8, "Target", "_blank");
                __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
                {
                    __builder3.AddContent(10, "View pricing");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }

    [Inject]
    private IServiceProvider Sp { get; set; } = null!;
    /// <summary>
    /// An optional lookup, so hosts without entitlements get an empty card instead of a resolution
    /// error.
    /// </summary>
    private EntitlementService? EntitlementSvc => Sp.GetService<EntitlementService>();

    protected override void OnInitialized()
    {
        if (EntitlementSvc is { } e)
            e.OnChange += OnChanged;
    }
    /// <summary>
    /// Re-renders on the renderer's sync context whenever the entitlement changes, for example
    /// after an upgrade.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribes the same handler. Without this the service would hold a reference to the
    /// disposed card.
    /// </summary>
    public void Dispose()
    {
        if (EntitlementSvc is { } e)
            e.OnChange -= OnChanged;
    }
}
