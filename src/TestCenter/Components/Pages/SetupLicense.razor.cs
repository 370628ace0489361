using BridaVan.Shared.Entitlements;
using BridaVan.TestCenter.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.TestCenter.Components.Pages;

/// <summary>
/// Licensed setup: step 1 of 2. We only take the license key here and verify it;
/// the model comes next (<c>/entitlement/license/setup-model</c>).
/// </summary>
[AllowAnonymous]
[Layout(typeof(WelcomeLayout))]
[Route("/entitlement/license/setup-license")]
public partial class SetupLicense : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    private string _key = "";
    private string? _error;

    /// <summary>
    /// Resolved optionally rather than injected, so the page still renders on a host without
    /// EntitlementService; a null here turns into the error message below.
    /// </summary>
    private EntitlementService? Entitlement => Sp.GetService<EntitlementService>();
    /// <summary>
    /// Null becomes empty, so the blank-key check never sees null.
    /// </summary>
    private void SetKey(string value) => _key = value ?? "";

    /// <summary>Back to the welcome page.</summary>
    private void GoBack() => Nav.NavigateTo("/welcome", replace: false, forceLoad: false);

    /// <summary>Verifies the key and, on success, moves on to step 2.</summary>
    private async Task ApplyKeyAsync()
    {
        // Clear the last failure so a retry doesn't show a stale message.
        _error = null;
        if (Entitlement is not { } e)
        {
            _error = "Licensing isn't available on this host.";
            StateHasChanged();
            return;
        }

        if (await e.ApplyLicenseKeyAsync(_key))
            Nav.NavigateTo("/entitlement/license/setup-model", replace: false, forceLoad: false);
        else
            _error = "That license key wasn't accepted.";

        StateHasChanged();
    }
}
