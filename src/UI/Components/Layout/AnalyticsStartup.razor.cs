using System;
using System.Threading;
using System.Threading.Tasks;

using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Operations.Run.Services.Onboarding;
using BridaVan.Shared;
using BridaVan.Shared.Auth;
using BridaVan.Shared.Entitlements;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Layout;

/// <summary>
/// Runs product analytics for the desktop: identifies the person, records the app opening, and
/// starts the onboarding recorder. A no-op when no analytics sink is configured.
/// </summary>
public class AnalyticsStartup : ComponentBase, IDisposable
{
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    // Static so the app-opened event fires once per process, however often this is mounted.
    private static int _appOpenedCaptured;

    private IDesktopAnalytics? _analytics;
    private IAuthSession? _auth;
    private EntitlementService? _entitlements;

    protected override void BuildRenderTree(RenderTreeBuilder __builder) { }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Subscriptions and capture run once per mount; later renders must not add duplicate
        // handlers.
        if (!firstRender) return;

        _analytics = Sp.GetService(typeof(IDesktopAnalytics)) as IDesktopAnalytics;
        // Returning here leaves _auth and _entitlements null, so Dispose has nothing to
        // unsubscribe.
        if (_analytics == null) return; // no sink → analytics are a no-op.

        _auth = Sp.GetService(typeof(IAuthSession)) as IAuthSession;
        _entitlements = Sp.GetService(typeof(EntitlementService)) as EntitlementService;

        if (_auth != null) _auth.Changed += OnIdentityChanged;
        if (_entitlements != null) _entitlements.OnChange += OnIdentityChanged;

        // Identify runs before AppOpened so the event is attributed to the current account and
        // workspace.
        Identify();

        if (Interlocked.Exchange(ref _appOpenedCaptured, 1) == 0)
        {
            _analytics.Capture(new AppOpened());
        }

        if (Sp.GetService(typeof(OnboardingRecorder)) is OnboardingRecorder recorder)
        {
            // Recorder failures that Boundary tolerates are swallowed so analytics never break
            // startup; others propagate.
            try { await recorder.StartAsync(); }
            catch (Exception ex) when (Boundary.Tolerates(ex)) { /* best-effort */ }
        }
    }

    /// <summary>
    /// Auth and entitlement events may fire on other threads; Identify is queued on the component's
    /// dispatcher and the task is discarded.
    /// </summary>
    private void OnIdentityChanged() => _ = InvokeAsync(Identify);

    private void Identify()
    {
        if (_analytics == null) return;
        // Prefers the "sub" claim, falling back to NameIdentifier; signed-out sessions identify
        // with a null account.
        var accountId = _auth is { IsAuthenticated: true }
            ? _auth.User.FindFirst("sub")?.Value
              ?? _auth.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
            : null;
        // An empty workspace id is passed on as null, so "" and missing are treated the same.
        var workspaceId = HubCredentials.Current(Sp)?.WorkspaceId;
        _analytics.Identify(accountId, string.IsNullOrEmpty(workspaceId) ? null : workspaceId,
            OnboardingAnalytics.KindOf(_entitlements?.Current));
    }

    public void Dispose()
    {
        if (_auth != null) _auth.Changed -= OnIdentityChanged;
        if (_entitlements != null) _entitlements.OnChange -= OnIdentityChanged;
    }
}
