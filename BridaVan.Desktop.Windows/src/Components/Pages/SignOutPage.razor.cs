using BridaVan.Desktop.Core.Auth;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;

namespace BridaVan.Desktop.Windows.Components.Pages;

[AllowAnonymous]
[Route("/SignOut")]
[Layout(typeof(BridaVan.TestCenter.Components.Layout.WelcomeLayout))]
public class SignOutPage : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private DesktopAuthService AuthService { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Unlike LogoutPage, the window is not brought to the front after this call.
        await AuthService.SignOutAsync();
        Navigation.NavigateTo("/", forceLoad: false);
    }
}
