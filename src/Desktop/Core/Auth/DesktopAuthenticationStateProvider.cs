using Microsoft.AspNetCore.Components.Authorization;

namespace BridaVan.Desktop.Core.Auth;

public sealed class DesktopAuthenticationStateProvider : AuthenticationStateProvider, IDisposable
{
    private readonly DesktopAuthService _authService;

    public DesktopAuthenticationStateProvider(DesktopAuthService authService)
    {
        _authService = authService;
        // The subscription holds this provider alive as long as the service; Dispose removes it.
        _authService.AuthStateChanged += OnAuthStateChanged;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
        Task.FromResult(new AuthenticationState(_authService.User));

    /// <summary>
    /// Every change in the service is passed on as a fresh state built from its current User.
    /// </summary>
    private void OnAuthStateChanged() =>
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());

    public void Dispose() => _authService.AuthStateChanged -= OnAuthStateChanged;
}
