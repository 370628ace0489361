using BridaVan.Desktop.Core.Auth;
using BridaVan.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Desktop.Windows.Components;

/// <summary>
/// Bridges <see cref="DesktopAuthService"/> (OIDC) with <see cref="TokenProvider"/>.
/// Syncs the Bearer token on auth state change and on a periodic timer so
/// short-lived access tokens are refreshed before they expire.
/// </summary>
public class DesktopTokenSync : ComponentBase, IDisposable
{
    [Inject]
    private TokenProvider TokenProvider { get; set; } = default!;

    [Inject]
    private DesktopAuthService AuthService { get; set; } = default!;

    private System.Threading.Timer? _refreshTimer;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }

    protected override void OnInitialized()
    {
        // Copies whatever token is already held, so the header is set before the first timer tick
        // 30 seconds later.
        SyncToken();
        AuthService.AuthStateChanged += OnAuthChanged;

        // Proactively refresh the token every 30s so it never sits stale.
        _refreshTimer = new System.Threading.Timer(async _ => await RefreshAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private async Task RefreshAsync()
    {
        try
        {
            // A signed-out session has no token to refresh; the header is left for OnAuthChanged
            // to clear.
            if (!AuthService.IsAuthenticated) return;

            var token = await AuthService.GetValidAccessTokenAsync();
            // Skipping an unchanged token avoids a render every 30 seconds when nothing changed.
            if (token == TokenProvider.AuthorizationHeader) return;

            // The timer runs off the renderer's sync context, so the header write and
            // StateHasChanged go through InvokeAsync.
            await InvokeAsync(() =>
            {
                TokenProvider.AuthorizationHeader = token;
                StateHasChanged();
            });
        }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { }
    }

    /// <summary>
    /// AuthStateChanged may be raised from any thread, so the sync is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnAuthChanged() => InvokeAsync(() =>
    {
        SyncToken();
        StateHasChanged();
    });

    private void SyncToken() => TokenProvider.AuthorizationHeader = AuthService.AccessToken;

    /// <summary>
    /// Unsubscribing keeps the long-lived auth service from holding this component and calling into
    /// it after disposal.
    /// </summary>
    public void Dispose()
    {
        AuthService.AuthStateChanged -= OnAuthChanged;
        _refreshTimer?.Dispose();
    }
}
