using Microsoft.AspNetCore.Components;
using BridaVan.Desktop.Core.Auth;
using BridaVan.Shared;

using Timer = System.Threading.Timer;

namespace BridaVan.Desktop.Mac.Components;

/// <summary>
/// Keeps the bearer header in TokenProvider in step with the auth service, on sign-in changes and
/// on a fixed timer.
/// </summary>
public class DesktopTokenSync : ComponentBase, IDisposable
{
    [Inject]
    private TokenProvider TokenProvider { get; set; } = null!;

    [Inject]
    private DesktopAuthService AuthService { get; set; } = null!;

    private Timer? _refreshTimer;

    /// <summary>
    /// The header is copied once at start, so the first requests do not wait for a timer tick.
    /// </summary>
    protected override void OnInitialized()
    {
        SyncToken();
        AuthService.AuthStateChanged += OnAuthChanged;

        // The first tick comes after 30 seconds and then every 30 seconds. A tick can overlap a
        // slow earlier one.
        _refreshTimer = new Timer(
            async _ => await RefreshAsync(),
            null,
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(30)
        );
    }

    private async Task RefreshAsync()
    {
        try
        {
            if (!AuthService.IsAuthenticated)
                return;

            var token = await AuthService.GetValidAccessTokenAsync();
            // An unchanged token skips the assignment and the re-render.
            if (token == TokenProvider.AuthorizationHeader)
                return;

            // The timer fires on a pool thread, so the change is marshalled to the renderer's
            // context.
            await InvokeAsync(() =>
            {
                TokenProvider.AuthorizationHeader = token;
                StateHasChanged();
            });
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The next tick tries again.
        }
    }

    private void OnAuthChanged()
    {
        // The event can be raised from any thread, so the sync runs through the renderer.
        InvokeAsync(() =>
        {
            SyncToken();
            StateHasChanged();
        });
    }

    private void SyncToken()
    {
        TokenProvider.AuthorizationHeader = AuthService.AccessToken;
    }

    public void Dispose()
    {
        // Unsubscribing keeps the long-lived auth service from holding on to a disposed component.
        AuthService.AuthStateChanged -= OnAuthChanged;
        _refreshTimer?.Dispose();
    }
}
