using BridaVan.Desktop.Core.Auth;
using BridaVan.TestCenter.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Desktop.Mac.Components.Pages;

/// <summary>
/// Sign-out page: signs out through the shared <see cref="DesktopAuthService"/>, then returns to home.
/// </summary>
[AllowAnonymous]
[Layout(typeof(WelcomeLayout))]
[Route("/SignOut")]
public class SignOutPage : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DesktopAuthService AuthService { get; set; } = default!;

    /// <summary>
    /// Uses SignOutAsync, unlike LogoutPage, which calls LogoutAsync and also raises the window.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await AuthService.SignOutAsync();
        Navigation.NavigateTo("/", forceLoad: false);
    }
}
