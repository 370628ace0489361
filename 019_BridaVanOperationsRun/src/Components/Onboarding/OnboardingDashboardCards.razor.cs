using BridaVan.Operations.Run.Services.Onboarding;
using BridaVan.Shared.Onboarding;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// Host for the dashboard's state-driven entry surface: the getting-started card, the
/// first-pass celebration, and the welcome-video modal. Nothing renders until the progress
/// has loaded, so an already-initialized user never sees a card built from a guessed default.
/// </summary>
public class OnboardingDashboardCards : ComponentBase, IDisposable
{
    /// <summary>
    /// Nothing renders until RefreshAsync has completed, so an already-initialized user never sees
    /// a card built from default progress.
    /// </summary>
    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private GettingStartedService GettingStarted { get; set; } = default!;

    [Inject]
    private OnboardingJourney Journey { get; set; } = default!;

    private bool _loaded;
    private bool _videoOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_loaded)
        {
            return;
        }

        // The getting-started card and the celebration are checked separately, so both can render
        // at once when both flags are true.
        if (GettingStarted.IsActive)
        {
            builder.OpenComponent<GettingStartedCard>(0);
            builder.AddComponentParameter(1, "Progress", GettingStarted.Progress);
            builder.AddComponentParameter(2, "IsRunning", GettingStarted.IsRunning);
            // This mirrors the null check in OpenFirstTestAsync, so the card never offers an
            // action that would do nothing.
            builder.AddComponentParameter(3, "CanOpenTest", GettingStarted.FirstTestPath is not null);
            builder.AddComponentParameter(4, "OnOpenTest", EventCallback.Factory.Create(this, OpenFirstTestAsync));
            builder.AddComponentParameter(5, "OnWatchVideo", EventCallback.Factory.Create(this, OpenVideo));
            builder.AddComponentParameter(6, "OnWatchRun", EventCallback.Factory.Create(this, WatchRun));
            builder.AddComponentParameter(7, "OnOpenLatestReport", EventCallback.Factory.Create(this, OpenLatestReport));
            builder.AddComponentParameter(8, "OnViewResults", EventCallback.Factory.Create(this, ViewResults));
            // The method group is wrapped in Func<Task> so the factory picks the async overload
            // and the dismissal is awaited.
            builder.AddComponentParameter(9, "OnDismiss", EventCallback.Factory.Create(this, new Func<Task>(GettingStarted.DismissAsync)));
            builder.CloseComponent();
        }

        if (GettingStarted.IsCelebrating)
        {
            builder.OpenElement(10, "section");
            builder.AddAttribute(11, "class", "rounded-lg border border-border bg-card px-5 py-4");
            builder.AddAttribute(12, "aria-labelledby", "first-pass-title");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "flex items-start gap-3");

            builder.OpenComponent<LucideIcon>(15);
            builder.AddComponentParameter(16, "Name", "party-popper");
            builder.AddComponentParameter(17, "Size", 20);
            builder.AddComponentParameter(18, "Class", "text-primary shrink-0 mt-0.5");
            builder.CloseComponent();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "flex-1 min-w-0");

            builder.OpenElement(21, "h2");
            builder.AddAttribute(22, "id", "first-pass-title");
            builder.AddAttribute(23, "class", "text-base font-semibold");
            builder.AddContent(24, "Amazing! You're ready to test with BridaVan.");
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "text-xs text-muted-foreground mt-1");
            builder.AddContent(27, "You ran a test, read its reports and know where everything is.");
            builder.AddContent(28, " Next, bundle tests into a test plan to run them together, or add another device to test on.");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "flex items-center gap-2 shrink-0");

            builder.OpenComponent<BbButton>(31);
            builder.AddComponentParameter(32, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(33, "Size", ButtonSize.Default);
            builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissFirstPassAsync));
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddContent(36, "Dismiss")));
            builder.CloseComponent();

            builder.OpenComponent<BbButton>(37);
            builder.AddComponentParameter(38, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(39, "Size", ButtonSize.Default);
            builder.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDevice));
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(42);
                content.AddComponentParameter(43, "Name", "monitor-smartphone");
                content.AddComponentParameter(44, "Size", 13);
                content.AddComponentParameter(45, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddContent(46, "Add another device");
            }));
            builder.CloseComponent();

            builder.OpenComponent<BbButton>(47);
            builder.AddComponentParameter(48, "Variant", ButtonVariant.Default);
            builder.AddComponentParameter(49, "Size", ButtonSize.Default);
            builder.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateTestPlan));
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(52);
                content.AddComponentParameter(53, "Name", "list-checks");
                content.AddComponentParameter(54, "Size", 13);
                content.AddComponentParameter(55, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddContent(56, "Create a test plan");
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The dialog is always added at the same sequence number and renders nothing while closed.
        // Opening it therefore adds no new slot to the tree.
        builder.OpenComponent<WelcomeVideoDialog>(57);
        builder.AddComponentParameter(58, "Open", _videoOpen);
        builder.AddComponentParameter(59, "OnClose", EventCallback.Factory.Create(this, CloseVideo));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The handler is subscribed before the refresh so that a change raised during loading
        // still triggers a render.
        GettingStarted.Changed += OnProgressChanged;
        await GettingStarted.RefreshAsync();
        // Setting the flag after the await means the automatic render that follows initialization
        // is the first one to show content.
        _loaded = true;
    }

    /// <summary>
    /// Removing the handler stops the service's event from holding this component or calling it
    /// after disposal.
    /// </summary>
    public void Dispose() => GettingStarted.Changed -= OnProgressChanged;

    /// <summary>
    /// The event may be raised off the renderer's context, so the render is marshalled through
    /// InvokeAsync. The task is discarded because the event handler returns void.
    /// </summary>
    private void OnProgressChanged() => _ = InvokeAsync(StateHasChanged);

    private async Task OpenFirstTestAsync()
    {
        var path = GettingStarted.FirstTestPath;
        if (path is null)
        {
            return;
        }

        // The test is marked as opened before navigating, so the progress is recorded before this
        // page is left.
        await GettingStarted.MarkTestOpenedAsync();
        // The path is escaped so it stays one query value. For example, "a b&c" becomes
        // "a%20b%26c".
        Nav.NavigateTo("/tests?open=" + Uri.EscapeDataString(path));
    }

    private void WatchRun() => Nav.NavigateTo("/runs");

    private void OpenLatestReport() =>
        Nav.NavigateTo(GettingStartedService.ReportUrl(GettingStarted.LatestRunFolder));

    private void ViewResults() =>
        Nav.NavigateTo(GettingStartedService.ReportUrl(GettingStarted.LatestPassedRunFolder));

    private void OpenVideo() => _videoOpen = true;

    private void CloseVideo() => _videoOpen = false;

    private Task DismissFirstPassAsync() => Journey.DismissFirstPassCardAsync();

    private void CreateTestPlan() => Nav.NavigateTo("/plans?new=true");

    private void AddDevice() => Nav.NavigateTo("/devices?new=true");
}
