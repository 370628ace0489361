using BridaVan.Shared.Entitlements;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Layout;

public partial class LicenseProfileMenu : ComponentBase
{
    /// <summary>
    /// Optional cascade; when no shell state is supplied the menu opens to the right as if the rail
    /// were collapsed.
    /// </summary>
    [CascadingParameter]
    private Services.ShellSidebarState? Shell { get; set; }
    /// <summary>
    /// Resolved lazily and optionally, so the menu still renders when no entitlement service is
    /// registered; removal then does nothing.
    /// </summary>
    private EntitlementService? Entitlement => Sp.GetService<EntitlementService>();
    private bool _confirmRemove;

    private async Task RemoveConfirmedAsync()
    {
        // Closes the dialog before awaiting removal, so a slow or failing removal does not leave
        // it open.
        _confirmRemove = false;
        await RemoveLicenseAsync();
    }

    private async Task RemoveLicenseAsync()
    {
        if (Entitlement is null) return;
        await Entitlement.RemoveLicenseKeyAsync();
    }

    [Inject] private IServiceProvider Sp { get; set; } = null!;
}
