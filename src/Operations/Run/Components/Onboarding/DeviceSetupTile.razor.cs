using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.DesignSystem.Components;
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
/// The device setup tile. It lists every device, offers Retry or Resume for a failed or locked
/// setup and lets the user drop a device from the selection.
/// The truthful state lives in `IDeviceSetup`; this component subscribes to it and re-reads it
/// on any change.
/// </summary>
/// <remarks>
/// Renders nothing when it has nothing to say: no setup is registered, or no picked device
/// needs attention.
/// </remarks>
public class DeviceSetupTile : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Inject] private OnboardingJourney Journey { get; set; } = null!;

    [Inject] private IServiceProvider Services { get; set; } = null!;

    private readonly LoopHandlers _loop = new();

    private readonly HashSet<TestTarget> _hidden = [];

    /// <summary>
    /// Targets currently Downloading. A Downloading state is typically sub-second locally, and
    /// Windows apps report their HTTP probe as "installing", so a tile is only shown once the
    /// 1.5 s blink has elapsed; otherwise both would flash a tile that disappears on its own.
    /// </summary>
    private readonly HashSet<TestTarget> _installing = [];

    private readonly HashSet<TestTarget> _pastBlink = [];

    private IReadOnlyList<TestTarget> _picked = Array.Empty<TestTarget>();

    private static readonly TimeSpan BlinkDelay = TimeSpan.FromMilliseconds(1500);

    private static readonly TestTarget[] AllTargets = [TestTarget.Desktop, TestTarget.Web, TestTarget.Android];

    private IDeviceSetup? Setup => Services.GetService<IDeviceSetup>();

    private bool NeedsAttention => _picked.Any(ShowsRow);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both the attention check and the rows re-read live status on every render, so the tile
        // appears and vanishes purely from current state.
        if (Setup is not { } setup || !NeedsAttention)
            return;

        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "aria-labelledby", "device-setup-title");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => BuildTileContent(content, setup)));
        builder.CloseComponent();
    }

    private void BuildTileContent(RenderTreeBuilder builder, IDeviceSetup setup)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex items-center gap-3");

        builder.OpenComponent<LucideIcon>(5);
        builder.AddComponentParameter(6, "Name", "download");
        builder.AddComponentParameter(7, "Size", 20);
        builder.AddComponentParameter(8, "Class", "text-primary shrink-0");
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n            ");

        builder.OpenComponent<CardTitle>(10);
        builder.AddComponentParameter(11, "Class", "flex-1");
        builder.AddComponentParameter(12, "Id", "device-setup-title");
        builder.AddComponentParameter(13, "Text", "Setting up your devices");
        builder.AddComponentParameter(14, "Sentence", "The downloads run in the background — keep working meanwhile.");
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n            ");

        builder.OpenComponent<BbButton>(16);
        builder.AddComponentParameter(17, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(18, "Size", ButtonSize.Small);
        builder.AddComponentParameter(19, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/settings/machine")));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(label =>
        {
            label.OpenComponent<LucideIcon>(21);
            label.AddComponentParameter(22, "Name", "settings");
            label.AddComponentParameter(23, "Size", 13);
            label.AddComponentParameter(24, "Class", "mr-1.5");
            label.CloseComponent();
            label.AddMarkupContent(25, "\n                Open settings\n            ");
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.AddMarkupContent(26, "\n        ");

        builder.OpenElement(27, "ul");
        builder.AddAttribute(28, "class", "mt-4 grid gap-4 md:grid-cols-3");
        // Every known target gets a row, picked or not, so the grid always has three columns of
        // context; only picked targets decide whether the tile shows at all.
        foreach (var target in AllTargets)
            BuildTargetRow(builder, setup, target);
        builder.CloseElement();
    }

    private void BuildTargetRow(RenderTreeBuilder builder, IDeviceSetup setup, TestTarget target)
    {
        var status = setup.StatusOf(target);
        // A target counts as selected only when it is picked and not hidden, so a hidden row shows
        // the Ready or not-selected line until a render without it.
        var selected = _picked.Contains(target) && !_hidden.Contains(target);

        builder.OpenElement(29, "li");
        builder.AddAttribute(30, "class", "flex flex-col gap-1.5 min-w-0");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "flex items-center gap-2");

        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "text-sm font-medium flex-1 " + (selected ? "" : "text-muted-foreground"));
        builder.AddContent(35, target);
        builder.CloseElement();

        // Retry and Resume share one handler; only the label tells Failed from DeviceLocked apart.
        if (selected && status.State is DeviceSetupState.Failed or DeviceSetupState.Interrupted)
        {
            builder.OpenComponent<BbButton>(36);
            builder.AddComponentParameter(37, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(38, "Size", ButtonSize.Small);
            builder.AddComponentParameter(39, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<TestTarget>(target, Restart)));
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(label =>
                label.AddContent(41, status.State == DeviceSetupState.Failed ? "Retry" : "Resume")));
            builder.CloseComponent();
            builder.AddMarkupContent(42, "\n                            ");

            builder.OpenComponent<BbButton>(43);
            builder.AddComponentParameter(44, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(45, "Size", ButtonSize.IconSmall);
            builder.AddComponentParameter(46, "AriaLabel", $"Hide {target}");
            builder.AddComponentParameter(47, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<TestTarget>(target, HideAsync)));
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenComponent<LucideIcon>(49);
                label.AddComponentParameter(50, "Name", "x");
                label.AddComponentParameter(51, "Size", 14);
                label.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();

        if (selected)
        {
            builder.OpenComponent<DeviceSetupStatusLine>(52);
            builder.AddComponentParameter(53, "Target", target);
            builder.CloseComponent();
        }
        else if (status.State == DeviceSetupState.Ready)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "flex items-center gap-1.5 text-xs text-muted-foreground");
            builder.OpenComponent<LucideIcon>(56);
            builder.AddComponentParameter(57, "Name", "check");
            builder.AddComponentParameter(58, "Size", 12);
            builder.CloseComponent();
            builder.AddMarkupContent(59, "\n                            Already on this computer\n                        ");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(60, "<div class=\"text-xs text-muted-foreground\">Not selected — nothing is downloaded</div>");
        }

        builder.CloseElement();
    }

    private bool ShowsRow(TestTarget target)
    {
        // Hidden targets never count towards attention, so hiding the last failing device makes
        // the whole tile render nothing.
        if (Setup is null || _hidden.Contains(target))
            return false;

        return Setup.StatusOf(target).State switch
        {
            DeviceSetupState.Installing => _pastBlink.Contains(target),
            DeviceSetupState.Failed or DeviceSetupState.Interrupted => true,
            _ => false,
        };
    }

    protected override async Task OnInitializedAsync()
    {
        // Without a registered setup the component neither subscribes nor loads the selection, and
        // BuildRenderTree renders nothing for the same reason.
        if (Setup is not { } setup)
            return;

        // Handlers are attached before the awaits, so changes raised while the selection loads
        // still reach the component; _picked stays empty until then, which keeps the tile hidden.
        setup.Changed += OnChanged;
        Journey.Changed += OnJourneyChanged;
        _picked = await Journey.GetTestTargetsAsync();
        // Targets already Downloading at start must begin their blink here, since no Changed event
        // may follow.
        NoteInstalling();

        // The check runs only for the picked targets and after _picked is set, so resulting
        // Changed events see the current selection.
        await setup.ResumeCheckAsync(_picked);
    }

    public void Dispose()
    {
        // Setup is resolved again here; when none is registered nothing was subscribed, so only
        // the journey handler needs removing.
        if (Setup is { } setup)
            setup.Changed -= OnChanged;

        Journey.Changed -= OnJourneyChanged;
    }

    private void OnJourneyChanged() =>
        _ = InvokeAsync(async () =>
        {
            _picked = await Journey.GetTestTargetsAsync();
            NoteInstalling();
            StateHasChanged();
        });

    private void OnChanged() =>
        _ = InvokeAsync(() =>
        {
            NoteInstalling();
            StateHasChanged();
        });

    /// <summary>
    /// Tracks Downloading targets and drops the ones that left it. A target gets a tile only once
    /// its blink has elapsed; a state that moves on inside the blink cancels that tile.
    /// </summary>
    private void NoteInstalling()
    {
        foreach (var target in _picked)
        {
            if (Setup!.StatusOf(target).State is not DeviceSetupState.Installing)
            {
                _installing.Remove(target);
                // Clearing the blink mark together with the in-flight mark means a target that
                // leaves Downloading and later re-enters it waits a full blink again instead of
                // showing at once.
                _pastBlink.Remove(target);
            }
            else if (_installing.Add(target))
            {
                _ = ShowAfterBlinkAsync(target);
            }
        }
    }

    private async Task ShowAfterBlinkAsync(TestTarget target)
    {
        // The delay runs outside the renderer's sync context; the set mutation and render below go
        // through InvokeAsync so they never race the handlers.
        await Task.Delay(BlinkDelay);
        await InvokeAsync(() =>
        {
            // The delay cannot be cancelled, so this check does the cancelling: if the target left
            // Downloading within 1.5 s, NoteInstalling has already removed it and no tile appears.
            if (_installing.Contains(target))
                _pastBlink.Add(target);

            StateHasChanged();
        });
    }

    private void Restart(TestTarget target) =>
        Setup?.Start([target], DeviceSetupOrigin.Dashboard);

    /// <summary>
    /// Removes the target from the saved selection and collapses the row.
    /// </summary>
    private async Task HideAsync(TestTarget target)
    {
        // Hiding locally first collapses the row at once, before the save finishes and the journey
        // change comes back.
        _hidden.Add(target);

        // The saved list is built from the current _picked minus this target; a duplicate click
        // saves the same list again.
        await Journey.SaveTestTargetsAsync([.. _picked.Where(t => t != target)]);
    }
}
