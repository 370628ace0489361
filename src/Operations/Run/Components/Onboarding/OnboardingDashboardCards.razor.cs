using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Services.Onboarding;
using BridaVan.Shared.Onboarding;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// Dashboard onboarding area: the getting-started card while the journey is active, a celebration
/// card after the first pass, and the quick-start video dialog, which is always rendered so it can
/// open from either card.
/// </summary>
public class OnboardingDashboardCards : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private GettingStartedService GettingStarted { get; set; } = null!;
    [Inject] private OnboardingJourney Journey { get; set; } = null!;
    private bool _loaded;
    private bool _videoOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders until the first refresh finishes, so the cards never flash with stale or
        // default progress.
        if (!_loaded)
            return;

        if (GettingStarted.IsActive)
        {
            builder.OpenComponent<GettingStartedCard>(0);
            builder.AddComponentParameter(1, "Progress", GettingStarted.Progress);
            builder.AddComponentParameter(2, "IsRunning", GettingStarted.IsRunning);
            // The open-test button is only enabled when a first test path exists;
            // OpenFirstTestAsync checks again because the path can change between render and
            // click.
            builder.AddComponentParameter(3, "CanOpenTest", GettingStarted.FirstTestPath is not null);
            builder.AddComponentParameter(4, "OnOpenTest", EventCallback.Factory.Create(this, OpenFirstTestAsync));
            builder.AddComponentParameter(5, "OnWatchVideo", EventCallback.Factory.Create(this, OpenVideo));
            builder.AddComponentParameter(6, "OnWatchRun", EventCallback.Factory.Create(this, WatchRun));
            builder.AddComponentParameter(7, "OnOpenLatestReport", EventCallback.Factory.Create(this, OpenLatestReport));
            builder.AddComponentParameter(8, "OnViewResults", EventCallback.Factory.Create(this, ViewResults));
            // Dismiss goes straight to the service; its Changed event then triggers the re-render
            // that hides the card.
            builder.AddComponentParameter(9, "OnDismiss", EventCallback.Factory.Create(this, GettingStarted.DismissAsync));
            builder.CloseComponent();
        }

        // Not an else branch: the active and celebrating cards are checked independently, so both
        // can render if the service reports both.
        if (GettingStarted.IsCelebrating)
        {
            builder.OpenComponent<Tile>(10);
            builder.AddComponentParameter(11, "aria-labelledby", "first-pass-title");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(13, "div");
                card.AddAttribute(14, "class", "flex items-start gap-3");

                card.OpenComponent<LucideIcon>(15);
                card.AddComponentParameter(16, "Name", "party-popper");
                card.AddComponentParameter(17, "Size", 20);
                card.AddComponentParameter(18, "Class", "text-primary shrink-0 mt-0.5");
                card.CloseComponent();

                card.OpenComponent<CardTitle>(20);
                card.AddComponentParameter(21, "Class", "flex-1");
                card.AddComponentParameter(22, "Id", "first-pass-title");
                card.AddComponentParameter(23, "Text", "Amazing! You're ready to test with BridaVan.");
                card.AddComponentParameter(24, "Sentence",
                    "You ran a test, read its reports and know where everything is. Next, bundle tests into a test plan to run them together, or add another device to test on.");
                card.CloseComponent();

                card.OpenElement(26, "div");
                card.AddAttribute(27, "class", "flex items-center gap-2 shrink-0");

                card.OpenComponent<BbButton>(28);
                card.AddComponentParameter(29, "Variant", ButtonVariant.Ghost);
                card.AddComponentParameter(30, "Size", ButtonSize.Small);
                card.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissFirstPassAsync));
                card.AddAttribute(32, "ChildContent", (RenderFragment)(button => button.AddContent(33, "Dismiss")));
                card.CloseComponent();

                card.OpenComponent<BbButton>(35);
                card.AddComponentParameter(36, "Variant", ButtonVariant.Outline);
                card.AddComponentParameter(37, "Size", ButtonSize.Small);
                card.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDevice));
                card.AddAttribute(39, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<LucideIcon>(40);
                    button.AddComponentParameter(41, "Name", "monitor-smartphone");
                    button.AddComponentParameter(42, "Size", 13);
                    button.AddComponentParameter(43, "Class", "mr-1.5");
                    button.CloseComponent();
                    button.AddContent(44, "Add another device");
                }));
                card.CloseComponent();

                card.OpenComponent<BbButton>(46);
                card.AddComponentParameter(47, "Variant", ButtonVariant.Default);
                card.AddComponentParameter(48, "Size", ButtonSize.Small);
                card.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateTestPlan));
                card.AddAttribute(50, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<LucideIcon>(51);
                    button.AddComponentParameter(52, "Name", "list-checks");
                    button.AddComponentParameter(53, "Size", 13);
                    button.AddComponentParameter(54, "Class", "mr-1.5");
                    button.CloseComponent();
                    button.AddContent(55, "Create a test plan");
                }));
                card.CloseComponent();

                card.CloseElement();
                card.CloseElement();
            }));
            builder.CloseComponent();
        }

        // The dialog stays in the tree with Open toggled rather than being added and removed,
        // which keeps its sequence numbers stable and lets the takeover handle its own open and
        // close.
        builder.OpenComponent<WelcomeVideoDialog>(56);
        builder.AddComponentParameter(57, "Open", _videoOpen);
        builder.AddComponentParameter(58, "OnClose", EventCallback.Factory.Create(this, CloseVideo));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribe before the refresh so a change raised during the refresh is not missed.
        GettingStarted.Changed += OnProgressChanged;
        await GettingStarted.RefreshAsync();
        _loaded = true;
    }

    /// <summary>
    /// Unsubscribing matters because the service outlives this component; otherwise it would keep
    /// calling StateHasChanged on a disposed instance.
    /// </summary>
    public void Dispose() => GettingStarted.Changed -= OnProgressChanged;

    /// <summary>
    /// The event may be raised off the renderer's sync context, so the re-render is marshalled
    /// through InvokeAsync; the task is discarded on purpose.
    /// </summary>
    private void OnProgressChanged() => _ = InvokeAsync(StateHasChanged);

    private async Task OpenFirstTestAsync()
    {
        var testPath = GettingStarted.FirstTestPath;
        if (testPath is null) return;
        // The step is recorded before navigating so the progress is saved even though the page is
        // left straight after.
        await GettingStarted.MarkTestOpenedAsync();
        // The path is escaped because it can contain slashes, spaces or ampersands that would
        // break the query string.
        Nav.NavigateTo("/tests?open=" + Uri.EscapeDataString(testPath));
    }

    private void WatchRun() => Nav.NavigateTo("/runs");

    private void OpenLatestReport()
        => Nav.NavigateTo(GettingStartedService.ReportUrl(GettingStarted.LatestRunFolder));

    private void ViewResults()
        => Nav.NavigateTo(GettingStartedService.ReportUrl(GettingStarted.LatestPassedRunFolder));

    private void OpenVideo() => _videoOpen = true;

    private void CloseVideo() => _videoOpen = false;

    /// <summary>
    /// Dismissing the celebration goes through the journey, not the getting-started service, so it
    /// has its own persisted flag.
    /// </summary>
    private Task DismissFirstPassAsync() => Journey.DismissFirstPassCardAsync();

    private void CreateTestPlan() => Nav.NavigateTo("/plans?new=true");

    private void AddDevice() => Nav.NavigateTo("/devices?new=true");
}
