using BridaVan.TestCenter.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
namespace BridaVan.TestCenter.Components.Pages;

/// <summary>
/// Licensed setup: step 2 of 2 (model). It reuses the shared <c>ModelProviderForm</c> with a Back action
/// and the truncation notice; once the model is saved, the app opens.
/// </summary>
[AllowAnonymous]
[Layout(typeof(WelcomeLayout))]
[Route("/entitlement/license/setup-model")]
public partial class SetupModel : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Wired to the form's OnSaved, so the app opens only after the model is saved.
    /// </summary>
    private void GoToApp() => Nav.NavigateTo("/", replace: false, forceLoad: false);
    /// <summary>
    /// Returns to step 1; replace: false keeps this page in the history.
    /// </summary>
    private void GoBack() => Nav.NavigateTo("/entitlement/license/setup-license", replace: false, forceLoad: false);
}
