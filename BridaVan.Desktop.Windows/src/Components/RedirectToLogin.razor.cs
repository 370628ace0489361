using Microsoft.AspNetCore.Components;

namespace BridaVan.Desktop.Windows.Components;

/// <summary>
/// Small component shown in NotAuthorized slots — navigates to the welcome page.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    protected override void OnInitialized()
    {
        // replace: true drops the protected URL from history, so going back does not bounce
        // straight into this redirect again.
        Navigation.NavigateTo("/welcome", forceLoad: false, replace: true);
    }
}
