using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.TestCenter.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// Shows a model configuration section, but only when the current entitlement is a hosted or
/// licensed plan. In every other case it renders nothing.
/// </summary>
public class ModelSettingCard : ComponentBase, IDisposable
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // A missing EntitlementService gives a null state, which matches neither pattern, so the
        // card stays hidden rather than throwing.
        var state = Entitlements?.Current;
        if (state is HubEntitlement || state is LicenseEntitlement)
        {
            __builder.OpenComponent<Section>(0);
            __builder.AddComponentParameter(1, "Title", Title);
            __builder.AddComponentParameter(2, "Description", Description);
            __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenComponent<ModelConfigForm>(4);
                __builder2.AddComponentParameter(5, "Slot", Slot);
                __builder2.AddComponentParameter(6, "ShowTruncation", ShowTruncation);
                // Title is also passed as the form's Name, so two cards with the same title give
                // their forms the same name.
                __builder2.AddComponentParameter(7, "Name", Title);
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }

    [Parameter, EditorRequired]
    public string Title { get; set; } = "";
    [Parameter]
    public string Icon { get; set; } = "sparkles";
    [Parameter, EditorRequired]
    public string Description { get; set; } = "";
    [Parameter, EditorRequired]
    public ModelSlot Slot { get; set; } = ModelSlot.Global;

    /// <summary>
    /// Show the truncation affordance.
    /// </summary>
    [Parameter]
    public bool ShowTruncation { get; set; }

    [Inject]
    private IServiceProvider Sp { get; set; } = null!;
    /// <summary>
    /// Resolved on every access through an optional lookup, so the card still works in hosts that
    /// don't register the service.
    /// </summary>
    private EntitlementService? Entitlements => Sp.GetService<EntitlementService>();

    protected override void OnInitialized()
    {
        if (Entitlements is { } e)
            e.OnChange += OnChanged;
    }
    /// <summary>
    /// OnChange may be raised off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Must remove the same handler added in OnInitialized, or the service keeps the disposed
    /// component alive and keeps calling it.
    /// </summary>
    public void Dispose()
    {
        if (Entitlements is { } e)
            e.OnChange -= OnChanged;
    }
}
