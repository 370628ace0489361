using BridaVan.Desktop.Core.Auth;
using BridaVan.Desktop.Windows.Auth;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;

namespace BridaVan.Desktop.Windows.Components.Pages;

[AllowAnonymous]
[Route("/Logout")]
[Layout(typeof(BridaVan.TestCenter.Components.Layout.WelcomeLayout))]
public class LogoutPage : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private DesktopAuthService AuthService { get; set; } = default!;

    /// <summary>
    /// Runs on every visit to /Logout, with no prompt; navigating here is the logout action.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await AuthService.LogoutAsync();
        // Logout involves the browser, so the app window is raised again afterwards.
        WindowHelper.BringToFront();
        Navigation.NavigateTo("/", forceLoad: false);
    }
}
