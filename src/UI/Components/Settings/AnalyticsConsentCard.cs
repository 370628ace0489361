using System.Globalization;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Shared;
using BridaVan.Shared.Analytics;
using BridaVan.Shared.Onboarding;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DesignSystem = BridaVan.DesignSystem;

namespace BridaVan.UI.Components.Settings;

/// <summary>Surfaces the analytics choice on the settings page. A configured DO_NOT_TRACK hides the switch. A failed toggle shows a toast instead of raising.</summary>
public class AnalyticsConsentCard : ComponentBase
{
    [Inject] private AnalyticsConsentStore Consent { get; set; } = null!;

    [Inject] private ToastService Toast { get; set; } = null!;

    [Inject] private OnboardingJourney Journey { get; set; } = null!;

    [Inject] private IServiceProvider Sp { get; set; } = null!;

    private AnalyticsConsent? _consent;
    private bool _doNotTrack;
    private Guid? _installationId;

    /// <summary>
    /// A grant counts only under consent text version 2; a grant given for any other version shows
    /// as not shared.
    /// </summary>
    private bool Granted => _consent?.Granted is true && _consent.ConsentTextVersion == 2;

    protected override async Task OnInitializedAsync()
    {
        // With the prompt disabled nothing is read, and the render path returns early too, so the
        // fields stay unset.
        if (!Consent.PromptEnabled)
        {
            return;
        }

        _doNotTrack = Consent.DoNotTrack;
        _consent = await Consent.GetAsync();
        await ReadInstallationIdAsync();
    }

    private async Task ReadInstallationIdAsync()
    {
        try
        {
            // The installation store is optional; a missing store and a tolerated failure both
            // leave the id unset, which hides the id line.
            _installationId = Sp.GetService(typeof(AnalyticsInstallationStore)) is AnalyticsInstallationStore store
                ? await store.GetIdAsync()
                : null;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _installationId = null;
        }
    }

    private async Task ToggleAsync(bool granted)
    {
        try
        {
            await Consent.SetAsync(granted);

            // Clearing the profile runs only after a decline has been saved; if saving throws, the
            // profile is left as it was.
            if (!granted)
            {
                await Journey.ClearProfileAsync();
            }
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save your choice");
        }

        // Re-read even after a failed save, so the switch shows the stored choice rather than the
        // one just clicked.
        _consent = await Consent.GetAsync();

        // Let the live sink re-read the choice, and record the grant when the switch turned it on.
        if (Sp.GetService(typeof(IDesktopAnalytics)) is IDesktopAnalytics analytics)
        {
            await analytics.RefreshAsync();
            if (Granted)
            {
                // Captured after RefreshAsync, so the sink already sees the grant when the event
                // is sent.
                analytics.Capture(new AnalyticsConsentGranted(ConsentSurface.SettingsPage, ConsentTrigger.Toggle));
            }
        }

        // Re-read because the id may change with the choice, and it is shown only while Granted.
        await ReadInstallationIdAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!Consent.PromptEnabled)
        {
            return;
        }

        __builder.OpenComponent<DesignSystem.Components.Section>(0);
        __builder.AddComponentParameter(1, "Title", "Usage data");
        __builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            if (_doNotTrack)
            {
                content.AddMarkupContent(3,
                    "<p id=\"analytics-do-not-track\" class=\"text-sm text-muted-foreground\">"
                    + "DO_NOT_TRACK is set on this machine, so BridaVan Desktop sends no usage data and does not ask. "
                    + "Unset it to choose here.</p>");
                return;
            }

            // A choice stored by a newer version is neither shown nor editable here, so this
            // version never overwrites it.
            if (Consent.StoredByNewerVersion)
            {
                content.AddMarkupContent(4,
                    "<p class=\"text-sm text-muted-foreground\">"
                    + "Your choice was saved by a newer version of BridaVan Desktop. Update the app to see or change it.</p>");
                return;
            }

            content.OpenElement(5, "div");
            content.AddAttribute(6, "class", "flex items-center justify-between gap-4");

            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "min-w-0");

            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "text-sm font-medium");
            content.AddContent(11, "Share usage data with BridaVan");
            content.CloseElement();

            content.OpenElement(13, "p");
            content.AddAttribute(14, "class", "text-xs text-muted-foreground mt-0.5");
            content.AddMarkupContent(15,
                "Which features you use and how many tests pass or fail, never your tests, "
                + "screenshots, files or secrets. For every project on this machine. ");
            content.OpenComponent<DesignSystem.Components.TextLink>(16);
            content.AddComponentParameter(17, "Href", "https://www.vendor.example/privacy-policy");
            content.AddComponentParameter(18, "External", true);
            content.AddComponentParameter(19, "Tone", DesignSystem.TextLinkTone.Link);
            content.AddComponentParameter(20, "ChildContent", (RenderFragment)(link => link.AddContent(21, "Privacy policy")));
            content.CloseComponent();
            content.CloseElement();

            // The answer date shows even when Granted is false because of an older text version.
            if (_consent is { } decision)
            {
                content.OpenElement(22, "p");
                content.AddAttribute(23, "class", "text-xs text-muted-foreground mt-1");
                content.AddContent(24, decision.Granted ? "Shared since" : "Declined on");
                content.AddContent(25, " ");
                // Invariant culture keeps the month name the same whatever the machine's locale.
                content.AddContent(26, decision.AnsweredAt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture));
                content.CloseElement();
            }

            if (Granted && _installationId is { } installationId)
            {
                content.OpenElement(27, "p");
                content.AddAttribute(28, "class", "text-xs text-muted-foreground mt-1");
                content.AddMarkupContent(29, "Analytics id ");
                content.OpenElement(30, "code");
                content.AddAttribute(31, "id", "analytics-installation-id");
                content.AddAttribute(32, "class", "select-all");
                content.AddContent(33, installationId.ToString("D"));
                content.CloseElement();
                content.AddMarkupContent(34, ".\n                            Quote it to have your past data deleted.\n                        ");
                content.CloseElement();
            }

            content.CloseElement();

            content.OpenComponent<BbSwitch>(36);
            content.AddComponentParameter(37, "Size", default(SwitchSize));
            content.AddComponentParameter(38, "AriaLabel", Granted ? "Stop sharing usage data" : "Share usage data");
            content.AddComponentParameter(39, "Checked", Granted);
            content.AddComponentParameter(40, "CheckedChanged", EventCallback.Factory.Create<bool>(this, ToggleAsync));
            content.CloseComponent();

            content.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
