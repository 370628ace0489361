using System.Threading.Tasks;

using BridaVan.Shared.Entitlements;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Layout;

/// <summary>
/// Route-level dispatch: the license view, the Hub view, the plain entitled view, or a
/// plain gate message, chosen from who is signed in and what that sign-in grants.
/// </summary>
public class EntitlementView : ComponentBase, System.IDisposable
{
    [Inject] private System.IServiceProvider Sp { get; set; } = null!;

    private EntitlementService? _entitlement;
    private bool _entitled;
    private bool _isHub;
    private bool _isLicense;

    override protected void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!_entitled)
        {
            // A null NotEntitled fragment renders nothing rather than redirecting.
            __builder.AddContent(0, NotEntitled);
            return;
        }
        // License and Hub fall through to Entitled when their fragment is not supplied.
        if (_isLicense && License != null)
        {
            __builder.AddContent(1, License);
            return;
        }
        if (_isHub && Hub != null)
        {
            __builder.AddContent(2, Hub);
            return;
        }
        __builder.AddContent(3, Entitled);
    }

    /// <summary>Rendered when the signed-in session is a Hub sign-in.</summary>
    [Parameter] public RenderFragment? Hub { get; set; }

    /// <summary>Rendered when the signed-in session is a license sign-in.</summary>
    [Parameter] public RenderFragment? License { get; set; }

    /// <summary>Rendered when a session is active and the gate is open.</summary>
    [Parameter] public RenderFragment? Entitled { get; set; }

    /// <summary>Rendered when not entitled — a plain message, not a redirect.</summary>
    [Parameter] public RenderFragment? NotEntitled { get; set; }

    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    protected override void OnInitialized()
    {
        _entitlement = Sp.GetService<EntitlementService>();
        if (_entitlement != null) _entitlement.OnChange += OnEntitlementChanged;
    }

    /// <summary>
    /// Re-evaluated on each parameter set so a new cascading AuthState is picked up.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await EvaluateAsync();

    private async Task EvaluateAsync()
    {
        // When the entitlement service exists it alone decides; the auth state is ignored.
        if (_entitlement != null)
        {
            _entitled = _entitlement.IsEntitled;
            _isHub = _entitlement.Current is HubEntitlement;
            _isLicense = _entitlement.Current is LicenseEntitlement;
            return;
        }

        // Fallback without the service: any authenticated user counts as entitled and gets the Hub
        // view.
        _entitled = AuthState != null && (await AuthState).User.Identity?.IsAuthenticated == true;
        _isHub = _entitled;
        _isLicense = false;
    }

    /// <summary>
    /// OnChange may fire off the renderer's thread, so evaluation and rerender run through
    /// InvokeAsync.
    /// </summary>
    private void OnEntitlementChanged() => InvokeAsync(async () =>
    {
        await EvaluateAsync();
        StateHasChanged();
    });

    public void Dispose()
    {
        if (_entitlement != null) _entitlement.OnChange -= OnEntitlementChanged;
    }
}
