namespace BridaVan.UI.Components.Settings;

using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared.Entitlements;

using BlazorBlueprint.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Threading.Tasks;

// The license, as one settings section: shown while the current entitlement is a license,
// with its status and the remove action. Hidden otherwise. It re-renders whenever the
// entitlement changes.
public class LicenseCard : ComponentBase, IDisposable
{
    [Inject]
    private IServiceProvider Sp { get; set; } = null!;

    private bool _confirmRemove;

    private EntitlementService? EntitlementSvc => this.Sp.GetService<EntitlementService>();

    protected override void OnInitialized()
    {
        if (this.EntitlementSvc is not null)
        {
            // Subscribes so the card appears or vanishes when the entitlement changes; Dispose
            // unsubscribes to release this component from the service.
            this.EntitlementSvc.OnChange += this.OnChanged;
        }
    }

    /// <summary>
    /// The event can fire off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => this.InvokeAsync(this.StateHasChanged);

    private async Task RemoveConfirmedAsync()
    {
        this._confirmRemove = false;
        await this.RemoveLicenseAsync();
    }

    private async Task RemoveLicenseAsync()
    {
        // The card refreshes through the OnChange event, not through any state set here.
        if (this.EntitlementSvc is not null)
        {
            await this.EntitlementSvc.RemoveLicenseKeyAsync();
        }

        // The card simply disappears once there is no license entitlement to show.
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Only a license entitlement shows the card; any other kind, or a missing service, hides
        // it.
        if (this.EntitlementSvc?.Current is LicenseEntitlement)
        {
            __builder.OpenComponent<Section>(0);
            __builder.AddComponentParameter(1, nameof(Section.Title), (object?)"License");
            __builder.AddComponentParameter(2, nameof(Section.Description), (object?)"Local license: bring your own model.");
            __builder.AddComponentParameter(3, "Actions", new RenderFragment(__builder2 =>
            {
                __builder2.OpenComponent<StatusMarker>(4);
                // The null-forgiving operator holds because the outer check already proved the
                // service non-null.
                __builder2.AddComponentParameter(5, nameof(StatusMarker.Tone), (object?)(this.EntitlementSvc!.IsEntitled ? StatusTone.Ready : StatusTone.Error));
                __builder2.AddComponentParameter(6, nameof(StatusMarker.Label), (object?)(this.EntitlementSvc!.IsEntitled ? "Active" : "Invalid"));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(7, "\n            ");
                __builder2.OpenComponent<BbButton>(8);
                __builder2.AddComponentParameter(9, nameof(BbButton.Variant), (object?)ButtonVariant.Outline);
                __builder2.AddComponentParameter(10, nameof(BbButton.Size), (object?)ButtonSize.Sm);
                __builder2.AddComponentParameter(11, nameof(BbButton.OnClick), EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this._confirmRemove = true));
                __builder2.AddComponentParameter(12, "ChildContent", new RenderFragment(__builder3 =>
                {
                    __builder3.AddContent(13, "Remove");
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        __builder.OpenComponent<ConfirmDialog>(14);
        __builder.AddComponentParameter(15, nameof(ConfirmDialog.Open), (object?)this._confirmRemove);
        __builder.AddComponentParameter(16, nameof(ConfirmDialog.Title), (object?)"Remove the license?");
        __builder.AddComponentParameter(17, nameof(ConfirmDialog.Description), (object?)"BridaVan Desktop leaves license mode and frees this computer's seat. To use it again, enter the license key.");
        __builder.AddComponentParameter(18, nameof(ConfirmDialog.ConfirmText), (object?)"Remove license");
        __builder.AddComponentParameter(19, nameof(ConfirmDialog.BusyText), (object?)"Removing…");
        __builder.AddComponentParameter(20, nameof(ConfirmDialog.Destructive), (object?)true);
        __builder.AddComponentParameter(21, nameof(ConfirmDialog.OnConfirm), EventCallback.Factory.Create(this, this.RemoveConfirmedAsync));
        __builder.AddComponentParameter(22, nameof(ConfirmDialog.OnCancel), EventCallback.Factory.Create(this, () => this._confirmRemove = false));
        __builder.CloseComponent();
    }

    public void Dispose()
    {
        // The service is resolved again here; if it resolves to a different instance, the
        // unsubscribe would not match the earlier subscription.
        if (this.EntitlementSvc is not null)
        {
            this.EntitlementSvc.OnChange -= this.OnChanged;
        }
    }
}
