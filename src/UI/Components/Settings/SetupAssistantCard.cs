using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Shared;
using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Services;
using BridaVan.UI.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Settings;

/// <summary>"Run the setup assistant again" — optional, lets the user reset the onboarding so the wizard runs again.
/// Hidden where onboarding isn't available. It closes any open project and sends the shell back to /onboarding.</summary>
public class SetupAssistantCard : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ProjectManager Project { get; set; } = default!;
    [Inject] private OnboardingJourney Journey { get; set; } = default!;
    [Inject] private OnboardingState OnboardingService { get; set; } = default!;
    [Inject] private IServiceProvider Sp { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When onboarding is unavailable the card renders nothing at all, so the section and its
        // button never appear.
        if (!OnboardingService.IsAvailable)
        {
            return;
        }

        builder.OpenComponent<BridaVan.DesignSystem.Components.Section>(0);
        builder.AddComponentParameter(1, "Title", "Setup assistant");
        builder.AddComponentParameter(2, "Description",
            "Walk the first-run setup again: sign-in, model, the permissions AgentOS needs and the demo project. The open project closes.");
        builder.AddAttribute(3, "Actions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(2, "Size", ButtonSize.Small);
        builder.AddComponentParameter(3, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, RerunOnboardingAsync));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderButtonContent);
        builder.CloseComponent();
    }

    private static void RenderButtonContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", "rotate-ccw");
        builder.AddComponentParameter(2, "Size", 13);
        builder.AddComponentParameter(3, "Class", "mr-1.5");
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n                Run setup assistant again\n            ");
    }

    private async Task RerunOnboardingAsync()
    {
        // Both resets share one try, so if the first throws, the second never runs.
        try
        {
            await OnboardingService.ResetAsync();
            await Journey.ResetAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't reset the setup assistant");
            // Returning here skips the analytics event, the project close and the navigation, so
            // the current project stays open after a failed reset.
            return;
        }

        (Sp.GetService(typeof(IDesktopAnalytics)) as IDesktopAnalytics)?.Capture(new OnboardingRestarted());
        Project.Close();
        // forceLoad is false, so this is in-app navigation without a full page reload, and
        // in-memory services keep their state.
        Nav.NavigateTo("/onboarding", forceLoad: false);
    }
}
