using BridaVan.Desktop.Core.Auth;
using BridaVan.Desktop.Mac.Auth;
using BridaVan.TestCenter.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Desktop.Mac.Components.Pages;

/// <summary>
/// Logout page: performs the sign-out, brings the window to the front,
/// then returns to home.
/// </summary>
[Route("/Logout")]
[AllowAnonymous]
[Layout(typeof(WelcomeLayout))]
public class LogoutPage : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DesktopAuthService AuthService { get; set; } = default!;

    /// <summary>
    /// Signs out as soon as the page initialises; visiting the route is the whole action. The
    /// window is raised because the sign-out may have taken focus elsewhere.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await AuthService.LogoutAsync();
        MacWindowHelper.BringToFront();
        Navigation.NavigateTo("/", forceLoad: false);
    }
}
