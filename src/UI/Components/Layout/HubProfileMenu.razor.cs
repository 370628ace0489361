using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Clients;
using BridaVan.Shared.Models;
using BridaVan.TestCenter.Components;
using BridaVan.UI.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using System.Security.Claims;

namespace BridaVan.UI.Components.Layout;

/// <summary>
/// User profile dropdown menu shown in the sidebar and header.
/// Displays the authenticated user's name, email, workspace selector, navigation and logout.
/// </summary>
public partial class HubProfileMenu : ComponentBase, IDisposable
{
    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private TokenProvider TokenProvider { get; set; } = null!;

    [Inject]
    private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;

    [Inject]
    private WorkspaceState WorkspaceState { get; set; } = null!;

    [Inject]
    private WorkspaceMembershipsClient MembershipsClient { get; set; } = null!;

    [CascadingParameter]
    private ShellSidebarState? Shell { get; set; }

    private readonly LoopHandlers _loop = new();

    private ClaimsPrincipal _user = new ClaimsPrincipal(new ClaimsIdentity());

    private bool _confirmLogout;

    private View _view;

    protected override async Task OnInitializedAsync()
    {
        // Subscriptions are made before the first await so changes raised during the initial load
        // still re-render. Dispose removes each one to avoid leaking this component through the
        // services.
        WorkspaceState.OnChange += StateHasChanged;
        TokenProvider.OnChange += OnTokenChanged;
        AuthStateProvider.AuthenticationStateChanged += OnAuthStateChanged;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        _user = authState.User;

        // The load receives _user, so it must run after the auth state is read.
        await LoadWorkspacesAsync();
    }

    /// <summary>
    /// The handler is async void, so any exception left uncaught would surface on the
    /// synchronization context with no caller to catch it. Failed auth updates are therefore
    /// swallowed and the last known user is kept.
    /// </summary>
    private async void OnAuthStateChanged(Task<AuthenticationState> task)
    {
        try
        {
            var authState = await task;
            _user = authState.User;
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
            // Ignore failed authentication state updates.
        }
    }

    private async void OnTokenChanged()
    {
        // Safety net: only refetch when the memberships list is empty.
        // Avoids re-fetching on every token rotation.
        try
        {
            // Memberships is checked before the header so a token that rotates while the list is
            // already filled triggers no reload. A non-empty header is required so the load is not
            // tried before a token exists.
            if (WorkspaceState.Memberships.Count == 0 && !string.IsNullOrEmpty(TokenProvider.AuthorizationHeader))
            {
                // Token changes can be raised off the renderer's context, so the load and
                // re-render are marshalled through InvokeAsync.
                await InvokeAsync(async () =>
                {
                    await LoadWorkspacesAsync();
                    StateHasChanged();
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[HubProfileMenu] workspace reload failed: {ex.Message}");
        }
    }

    private async Task LoadWorkspacesAsync()
    {
        await WorkspaceMemberships.LoadAsync(
            MembershipsClient,
            WorkspaceState,
            TokenProvider,
            _user);
    }

    private void OpenWorkspaceView()
    {
        _view = View.Workspaces;
    }

    private void SelectWorkspace(WorkspaceDto workspace)
    {
        WorkspaceState.SetWorkspace(workspace);
        _view = View.Main;
    }

    /// <summary>
    /// Closing the menu resets to the main view, so reopening never starts on the workspace list.
    /// </summary>
    private void HandleOpenChange(bool open)
    {
        if (!open)
        {
            _view = View.Main;
        }
    }

    public void Dispose()
    {
        WorkspaceState.OnChange -= StateHasChanged;
        TokenProvider.OnChange -= OnTokenChanged;
        AuthStateProvider.AuthenticationStateChanged -= OnAuthStateChanged;
    }

    private static string GetInitials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
            return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
        return name[..Math.Min(2, name.Length)].ToUpperInvariant();
    }

    /// <summary>
    /// Null or blank names fall back to "Account".
    /// </summary>
    private static string FirstName(string? name)
        => (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Account";

    private enum View
    {
        Main,
        Workspaces
    }
}
