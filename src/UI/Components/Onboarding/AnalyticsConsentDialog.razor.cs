using System;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Shared;
using BridaVan.Shared.Analytics;
using BridaVan.Shared.Onboarding;
using Microsoft.AspNetCore.Components;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>Asks for analytics consent when no choice has been stored yet, using the same
/// consent step as onboarding, and applies the answer.</summary>
public partial class AnalyticsConsentDialog : ComponentBase
{
    [Inject] private IServiceProvider Sp { get; set; } = null!;
    [Inject] private BlazorBlueprint.Components.ToastService Toast { get; set; } = null!;
    [Inject] private OnboardingJourney Journey { get; set; } = null!;
    [Inject] private AnalyticsConsentStore Consent { get; set; } = null!;

    private bool _open;
    private bool? _choice;

    protected override async System.Threading.Tasks.Task OnInitializedAsync()
    {
        if (!Consent.MayAsk)
            return;
        // Opens only when nothing is stored and the stored data wasn't written by a newer version,
        // so a newer choice is never overwritten.
        try { _open = await Consent.GetAsync() is null && !Consent.StoredByNewerVersion; }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { }
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        if (_choice is not { } granted) return;
        try
        {
            await Consent.SetAsync(granted);
            // Declining also clears the onboarding profile, so no survey answers stay behind.
            if (!granted)
                await Journey.ClearProfileAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { Toast.Error(ex.Message, "Couldn't save your choice"); return; }
        // Analytics is optional here, so it is resolved at run time instead of injected.
        if (Sp.GetService(typeof(IDesktopAnalytics)) is IDesktopAnalytics analytics)
        {
            // Refreshed before capturing, so the grant event is sent under the just-stored
            // consent.
            await analytics.RefreshAsync();
            if (granted)
                analytics.Capture(new AnalyticsConsentGranted(
                    ConsentSurface.EvaluationConversation,
                    ConsentTrigger.AnalyticsConversationContinue));
        }
        _open = false;
        StateHasChanged();
    }
}
