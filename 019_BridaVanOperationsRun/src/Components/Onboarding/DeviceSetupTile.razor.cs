using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// The device setup as a dashboard tile. It shows up while one of the picked targets needs attention: its
/// download has been running longer than a short blink, or it failed or was interrupted. It lists every
/// target with its status, offers a retry or resume and a way to hide each troubled target, and links to
/// the machine settings. The downloads themselves run in the background (<see cref="Setup"/> owns them).
/// </summary>
public class DeviceSetupTile : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private OnboardingJourney Journey { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// Resolved on every access and may be null; with no IDeviceSetup registered the tile never
    /// subscribes and renders nothing.
    /// </summary>
    private IDeviceSetup? Setup => Services.GetService<IDeviceSetup>();
    private readonly LoopHandlers _loop = new();
    private readonly HashSet<TestTarget> _hidden = [];
    // Targets seen installing. A target's row only counts once its install has outlasted the blink
    // (_pastBlink); leaving Installing drops the target from both sets.
    private readonly HashSet<TestTarget> _installing = [];
    private readonly HashSet<TestTarget> _pastBlink = [];
    // Empty until the journey's pick has loaded.
    private IReadOnlyList<TestTarget> _picked = [];
    private bool NeedsAttention => _picked.Any(ShowsRow);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var setup = Setup;
        // The tile shows only while a picked, unhidden target is past the blink, failed or
        // interrupted; once all are installed or hidden it disappears.
        if (setup is null || !NeedsAttention)
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "rounded-lg border border-border bg-card px-5 py-4");
        builder.AddAttribute(2, "aria-labelledby", "device-setup-title");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex items-center gap-3");
        builder.OpenComponent<LucideIcon>(5);
        builder.AddComponentParameter(6, "Name", "download");
        builder.AddComponentParameter(7, "Size", 20);
        builder.AddComponentParameter(8, "Class", "text-primary shrink-0");
        builder.CloseComponent();
        builder.AddMarkupContent(10,
            "<div class=\"flex-1 min-w-0\"><h2 id=\"device-setup-title\" class=\"text-base font-semibold\">Setting up your devices</h2>"
            + "<div class=\"text-xs text-muted-foreground mt-0.5\">The downloads run in the background — keep working meanwhile.</div></div>");
        builder.OpenComponent<BbButton>(11);
        builder.AddComponentParameter(12, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(13, "Size", ButtonSize.Small);
        builder.AddComponentParameter(14, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/settings/machine")));
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(16);
            content.AddComponentParameter(17, "Name", "settings");
            content.AddComponentParameter(18, "Size", 13);
            content.AddComponentParameter(19, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddContent(20, "Open settings");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(22, "ul");
        builder.AddAttribute(23, "class", "mt-4 grid gap-4 md:grid-cols-3");
        // Every known target gets a row, picked or not, so the layout stays at three columns
        // whatever the pick.
        foreach (var target in AllTargets)
        {
            var status = setup.StatusOf(target);
            // Hidden targets render as not selected, so they lose their action buttons and status
            // line even though their download state is unchanged.
            var selected = _picked.Contains(target) && !_hidden.Contains(target);

            builder.OpenElement(24, "li");
            builder.AddAttribute(25, "class", "flex flex-col gap-1.5 min-w-0");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "flex items-center gap-2");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "text-sm font-medium flex-1 " + (selected ? "" : "text-muted-foreground"));
            builder.AddContent(30, target);
            builder.CloseElement();

            // Retry and resume are offered only for picked, unhidden targets; an unpicked target
            // that failed shows no actions.
            if (selected && status.State is DeviceSetupState.Failed or DeviceSetupState.Interrupted)
            {
                builder.OpenComponent<BbButton>(31);
                builder.AddComponentParameter(32, "Variant", ButtonVariant.Outline);
                builder.AddComponentParameter(33, "Size", ButtonSize.Small);
                builder.AddComponentParameter(34, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<TestTarget>(target, Restart)));
                builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(36, status.State == DeviceSetupState.Failed ? "Retry" : "Resume")));
                builder.CloseComponent();

                builder.OpenElement(38, "button");
                builder.AddAttribute(39, "type", "button");
                builder.AddAttribute(40, "class", "text-muted-foreground hover:text-foreground");
                builder.AddAttribute(41, "aria-label", $"Hide {target}");
                builder.AddAttribute(42, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<TestTarget>(target, HideAsync)));
                builder.OpenComponent<LucideIcon>(43);
                builder.AddComponentParameter(44, "Name", "x");
                builder.AddComponentParameter(45, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (selected)
            {
                builder.OpenComponent<DeviceSetupStatusLine>(46);
                builder.AddComponentParameter(47, "Target", target);
                builder.CloseComponent();
            }
            else if (status.State == DeviceSetupState.Installed)
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "flex items-center gap-1.5 text-xs text-muted-foreground");
                builder.OpenComponent<LucideIcon>(50);
                builder.AddComponentParameter(51, "Name", "check");
                builder.AddComponentParameter(52, "Size", 12);
                builder.CloseComponent();
                builder.AddContent(53, "Already on this computer");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(54, "<div class=\"text-xs text-muted-foreground\">Not selected — nothing is downloaded</div>");
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private bool ShowsRow(TestTarget target)
    {
        if (Setup is null || _hidden.Contains(target))
        {
            return false;
        }

        return Setup.StatusOf(target).State switch
        {
            DeviceSetupState.Installing => _pastBlink.Contains(target),
            DeviceSetupState.Failed or DeviceSetupState.Interrupted => true,
            _ => false
        };
    }

    // Loads the journey's current pick and re-reads it whenever the journey changes.
    protected override async Task OnInitializedAsync()
    {
        if (Setup is null)
        {
            return;
        }

        Setup.Changed += OnChanged;
        Journey.Changed += OnJourneyChanged;
        // Until this completes _picked is empty, so NeedsAttention is false and the tile renders
        // nothing.
        _picked = await Journey.GetTestTargetsAsync();
        NoteInstalling();
        // Runs after NoteInstalling so that installs already under way when the tile appears get
        // their blink timer before the resume check raises any change.
        await Setup.ResumeCheckAsync(_picked);
    }

    public void Dispose()
    {
        if (Setup is not null)
        {
            Setup.Changed -= OnChanged;
        }
        // Journey is unsubscribed unconditionally even though it is only subscribed when Setup was
        // present at init; removing a handler that was never added has no effect.
        Journey.Changed -= OnJourneyChanged;
    }

    /// <summary>
    /// Journey and Setup events may arrive off the render thread; InvokeAsync moves the work onto
    /// the component's dispatcher before touching state.
    /// </summary>
    private void OnJourneyChanged() => _ = InvokeAsync(async () =>
    {
        _picked = await Journey.GetTestTargetsAsync();
        NoteInstalling();
        StateHasChanged();
    });

    private void OnChanged() => _ = InvokeAsync(() =>
    {
        NoteInstalling();
        StateHasChanged();
    });

    // Starts the blink timer for targets that just began installing and forgets those that no longer are.
    private void NoteInstalling()
    {
        foreach (var target in _picked)
        {
            var installing = Setup!.StatusOf(target).State == DeviceSetupState.Installing;
            if (!installing)
            {
                // Leaving Installing clears both sets, so a later retry of the same target starts
                // a fresh 1500 ms blink instead of showing at once.
                _installing.Remove(target);
                _pastBlink.Remove(target);
            }
            else if (_installing.Add(target))
            {
                // Only the first sighting of an install starts a timer: Add returns false while
                // the target is already tracked, so repeated Changed events during one install
                // never stack timers.
                _ = ShowAfterBlinkAsync(target);
            }
        }
    }

    // A download is easily done in seconds; showing the row that fast reads as a flicker, so it appears only
    // once the blink has passed.
    private async Task ShowAfterBlinkAsync(TestTarget target)
    {
        await Task.Delay(BlinkDelay);
        await InvokeAsync(() =>
        {
            // The install may have ended during the delay; NoteInstalling has then removed the
            // target from _installing, and marking it past the blink would show a row for a
            // download that is no longer running.
            if (_installing.Contains(target))
            {
                _pastBlink.Add(target);
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// A manual start of this one target; the Changed event it triggers drives the new blink.
    /// </summary>
    private void Restart(TestTarget target) => Setup?.Start([target], DeviceSetupOrigin.Manual);

    // Hides the target on this tile and drops it from the journey's pick.
    private async Task HideAsync(TestTarget target)
    {
        // Hidden first so the next render drops the row at once, before the save completes;
        // _hidden is never cleared, so the target stays hidden for this tile's lifetime.
        _hidden.Add(target);
        // Saves the current pick without this target; any target already removed from _picked
        // stays removed.
        await Journey.SaveTestTargetsAsync(_picked.Where(t => t != target).ToList());
    }

    /// <summary>
    /// 1500 ms: a download that finishes within this time never shows a row.
    /// </summary>
    private static readonly TimeSpan BlinkDelay = TimeSpan.FromMilliseconds(1500);
    private static readonly TestTarget[] AllTargets = [TestTarget.WorkstationClient, TestTarget.AndroidClient, TestTarget.AppiumGateway];
}
