using Microsoft.AspNetCore.Components;

namespace BridaVan.Desktop.Mac.Components;

/// <summary>
/// Shown in NotAuthorized slots: sends the user to the welcome page, where signing in starts.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    // replace: true drops the protected URL from history, so going back does not land here again.
    protected override void OnInitialized() =>
        Navigation.NavigateTo("/welcome", forceLoad: false, replace: true);
}
