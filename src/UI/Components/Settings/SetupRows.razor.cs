using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.DeviceCenter.Components;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Services;
using BridaVan.Projects.Devices;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// The setups of the computer's registry named by <see cref="Ids"/>, as one 
/// list: an icon and the label, a badge for the state, the install behind the 
/// setup dialog a device's profile uses, and the removal behind a confirm.
/// </summary>
public class SetupRows : ComponentBase, IDisposable
{
    [Parameter] public IReadOnlyList<string> Ids { get; set; } = Array.Empty<string>();

    [Inject] private ToastService ToastService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    /// <summary>
    /// Spread each setup into a row per prerequisite, marks and links where 
    /// the badge and the action sit, for the settings page where that 
    /// checklist is the headline; off, the one-line summary below the label.
    /// </summary>
    [Parameter] public bool Steps { get; set; }

    private SetupService? _setups;
    private bool _open;
    private ISetup? _shown;
    private IReadOnlyList<ISetup> _shownList = Array.Empty<ISetup>();
    private ISetup? _confirming;
    private string? _error;
    private readonly LoopHandlers _loop = new LoopHandlers();

    /// <summary>
    /// Removes a setup. Defaults to running its uninstall operation where the 
    /// registry lives, on this backend; an app whose registry lives elsewhere 
    /// hands this its own route to that backend.
    /// </summary>
    [Parameter] public Func<ISetup, Task>? Remove { get; set; }

    /// <summary>
    /// SetupService is looked up once and may be absent; every caller treats null as "no setups",
    /// and the same instance is used to unsubscribe in Dispose.
    /// </summary>
    private SetupService? Setups => _setups ??= Sp.GetService<SetupService>();

    /// <summary>
    /// Rebuilt on each read: ids that Find does not resolve are dropped, order follows Ids, and
    /// duplicate ids give duplicate rows. BuildRenderTree and RowCount each read it several times
    /// per render.
    /// </summary>
    private IReadOnlyList<ISetup> Shown
    {
        get
        {
            var s = Setups;
            if (s is null)
            {
                return [];
            }

            var found = new List<ISetup>();
            found.AddRange(Ids.Select(s.Find).OfType<ISetup>());
            return found;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Shown.Count == 0)
        {
            return;
        }

        // Rendering nothing while no listed id resolves to a setup, or while no SetupService is
        // registered, also hides the error alert and both dialogs, so a removal failure reported
        // on the last row disappears with it.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", Framed ? "bridavan-item-list" : "");
        foreach (var setup in Shown)
        {
            if (Steps)
            {
                var steps = StepsOf(setup);
                // Every step of a setup is its own row; the actions are appended inside the last
                // step's row only, so a setup whose checklist is empty after filtering gets no row
                // and no buttons.
                for (var n = 0; n < steps.Count; n++)
                {
                    var step = steps[n];
                    b.OpenElement(2, "div");
                    b.AddAttribute(3, "class", "flex items-start gap-3 " + RowPadding);
                    b.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(4);
                    b.AddComponentParameter(5, "Name", StepIcon(setup, step));
                    b.AddComponentParameter(6, "Size", 15);
                    b.AddComponentParameter(7, "Class", "mt-0.5 shrink-0 " + StepColor(setup, step));
                    b.CloseComponent();
                    b.OpenElement(9, "div");
                    b.AddAttribute(10, "class", "min-w-0 flex-1");
                    b.OpenElement(11, "div");
                    b.AddAttribute(12, "class", "flex items-baseline gap-2 flex-wrap");
                    b.OpenElement(13, "span");
                    b.AddAttribute(14, "class", "text-sm font-medium");
                    b.AddContent(15, step.Label);
                    b.CloseElement();
                    var stepBadge = StepBadge(setup, step);
                    if (stepBadge is not null)
                    {
                        b.OpenElement(16, "span");
                        b.AddAttribute(17, "class", "text-xs");
                        b.OpenComponent<StatusMarker>(18);
                        b.AddComponentParameter(19, "Tone", BadgeTone(setup.Status));
                        b.AddComponentParameter(20, "Label", SentenceCase(stepBadge));
                        b.CloseComponent();
                        b.CloseElement();
                    }

                    if (!string.IsNullOrEmpty(step.Url))
                    {
                        b.OpenComponent<TextLink>(21);
                        b.AddComponentParameter(22, "Href", step.Url);
                        b.AddComponentParameter(23, "External", true);
                        b.AddComponentParameter(24, "Icon", "external-link");
                        b.AddComponentParameter(25, "Class", "ml-auto text-xs");
                        b.AddAttribute(26, "ChildContent", (RenderFragment)(__ => __.AddContent(27, step.LinkLabel ?? "docs")));
                        b.CloseComponent();
                    }

                    b.CloseElement();
                    if (!string.IsNullOrEmpty(step.Detail))
                    {
                        b.OpenElement(28, "p");
                        b.AddAttribute(29, "class", "text-xs text-muted-foreground mt-0.5 leading-relaxed");
                        b.AddContent(30, AsSentence(step.Detail));
                        b.CloseElement();
                    }

                    // A command is offered for copying only where it can still help: the step is
                    // unmet and the setup is usable on this computer.
                    if (setup.Status is not SetupStatus.Unsupported && !step.IsFulfilled && !string.IsNullOrEmpty(step.Command))
                    {
                        b.OpenElement(31, "div");
                        b.AddAttribute(32, "class", "mt-1 flex items-center gap-1.5");
                        b.OpenElement(33, "code");
                        b.AddAttribute(34, "class", "bridavan-codeblock flex-1 break-all");
                        b.AddContent(35, step.Command);
                        b.CloseElement();
                        b.OpenComponent<BbButton>(37);
                        b.AddComponentParameter(38, "Variant", ButtonVariant.Ghost);
                        b.AddComponentParameter(39, "Size", ButtonSize.IconSmall);
                        b.AddComponentParameter(40, "Class", "shrink-0");
                        b.AddComponentParameter(41, "title", "Copy");
                        b.AddComponentParameter(42, "AriaLabel", "Copy");
                        // The handler comes from the shared LoopHandlers, keyed by the command,
                        // which gives each row's button a callback bound to its own step.
                        b.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(step.Command, CopyAsync)));
                        b.AddAttribute(44, "ChildContent", (RenderFragment)(__ =>
                        {
                            __.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(45);
                            __.AddComponentParameter(46, "Name", "copy");
                            __.AddComponentParameter(47, "Size", 13);
                            __.CloseComponent();
                        }));
                        b.CloseComponent();
                        b.CloseElement();
                    }

                    b.CloseElement();
                    // The row is closed after the actions are added, so the buttons sit to the
                    // right of the last step's text in the same flex row.
                    if (n == steps.Count - 1)
                    {
                        b.AddContent(48, ActionsOf(setup));
                    }

                    b.CloseElement();
                }
            }
            else
            {
                b.OpenElement(49, "div");
                b.AddAttribute(50, "class", "flex items-start gap-3 " + RowPadding);
                // Unchecked shows the spinner as well as Busy, so a setup whose state is still
                // being read looks like one that is working.
                if (setup.Status is SetupStatus.Busy or SetupStatus.Unchecked)
                {
                    b.OpenComponent<BbSpinner>(51);
                    b.AddComponentParameter(52, "Size", SpinnerSize.Small);
                    b.AddComponentParameter(53, "Class", "mt-0.5 shrink-0");
                    b.CloseComponent();
                }
                else
                {
                    b.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(54);
                    b.AddComponentParameter(55, "Name", Icon(setup.Status));
                    b.AddComponentParameter(56, "Size", 15);
                    b.AddComponentParameter(57, "Class", "mt-0.5 shrink-0 " + IconClass(setup.Status));
                    b.CloseComponent();
                }

                b.OpenElement(58, "div");
                b.AddAttribute(59, "class", "min-w-0 flex-1");
                b.OpenElement(60, "div");
                b.AddAttribute(61, "class", "flex items-baseline gap-2 flex-wrap");
                b.OpenElement(62, "span");
                b.AddAttribute(63, "class", "text-sm font-medium");
                b.AddContent(64, setup.Label);
                b.CloseElement();
                var badge = Badge(setup.Status);
                if (badge is not null)
                {
                    b.OpenElement(65, "span");
                    b.AddAttribute(66, "class", "text-xs");
                    b.OpenComponent<StatusMarker>(67);
                    b.AddComponentParameter(68, "Tone", BadgeTone(setup.Status));
                    b.AddComponentParameter(69, "Label", SentenceCase(badge));
                    b.CloseComponent();
                    b.CloseElement();
                }

                b.CloseElement();
                if (setup.Purpose.Length > 0)
                {
                    b.OpenElement(70, "p");
                    b.AddAttribute(71, "class", "text-xs text-muted-foreground mt-0.5");
                    b.AddContent(72, setup.Purpose);
                    b.CloseElement();
                }

                var description = Describe(setup);
                if (description is not null)
                {
                    b.OpenElement(73, "p");
                    b.AddAttribute(74, "class", "text-xs text-muted-foreground mt-0.5 break-words");
                    b.AddContent(75, description);
                    b.CloseElement();
                }

                b.CloseElement();
                b.AddContent(77, ActionsOf(setup));
                b.CloseElement();
            }
        }

        b.CloseElement();

        // Captured into a local so the child-content lambda renders the message that was current
        // when the tree was built.
        var error = _error;
        if (error is not null)
        {
            b.OpenComponent<BbAlert>(78);
            b.AddComponentParameter(79, "Variant", AlertVariant.Danger);
            b.AddAttribute(80, "ChildContent", (RenderFragment)(__ =>
            {
                __.OpenComponent<BbAlertDescription>(81);
                __.AddComponentParameter(82, "Class", "break-words");
                __.AddAttribute(83, "ChildContent", (RenderFragment)(___ => ___.AddContent(84, error)));
                __.CloseComponent();
            }));
            b.CloseComponent();
        }

        var confirming = _confirming;
        // The dialog opens only while the setup still has an uninstall operation; if that
        // operation disappears, the pending confirmation shows nothing.
        if (confirming is not null && RemoveOf(confirming) is { } removal)
        {
            b.OpenComponent<ConfirmDialog>(85);
            b.AddComponentParameter(86, "Open", true);
            b.AddComponentParameter(87, "Title", "Remove " + confirming.Label + "?");
            b.AddComponentParameter(88, "Description", removal.Blurb);
            b.AddComponentParameter(89, "ConfirmText", "Remove");
            b.AddComponentParameter(90, "BusyText", "Removing…");
            b.AddComponentParameter(91, "Destructive", true);
            b.AddComponentParameter(92, "Irreversible", true);
            // ConfirmDialog is kept Open=true; it is closed by clearing _confirming, which happens
            // at the start of RemoveAsync and in CancelRemove.
            b.AddComponentParameter(93, "OnConfirm", EventCallback.Factory.Create(this, _loop.For<ISetup>(confirming, RemoveAsync)));
            b.AddComponentParameter(94, "OnCancel", EventCallback.Factory.Create(this, CancelRemove));
            b.CloseComponent();
        }

        // The install dialog is always in the tree and only toggled by _open, so its own state is
        // kept between openings.
        b.OpenComponent<SetupDialog>(95);
        b.AddComponentParameter(96, "Open", _open);
        b.AddComponentParameter(97, "OpenChanged", EventCallback.Factory.Create<bool>(this, OnOpenChanged));
        b.AddComponentParameter(98, "ProfileName", _shown?.Label ?? "");
        // With nothing chosen yet, _shown is null and the title ends after "Set up ".
        b.AddComponentParameter(99, "Title", "Set up " + _shown?.Label);
        b.AddComponentParameter(100, "Setups", _shownList);
        b.AddComponentParameter(101, "Parent", "AgentOS");
        b.CloseComponent();
    }

    /// <summary>
    /// The subscription is made before the first read so that changes raised during ReadEachAsync
    /// still re-render this list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var s = Setups;
        if (s is null)
        {
            return;
        }

        s.Changed += OnChanged;
        // Only the setups shown at start are read; ids added to Ids later are not read here.
        await SetupService.ReadEachAsync(Shown);
    }

    public void Dispose()
    {
        var s = Setups;
        if (s is not null)
        {
            s.Changed -= OnChanged;
        }
    }

    /// <summary>
    /// Changed may be raised off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync and not awaited.
    /// </summary>
    private void OnChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The dialog receives a one-element list, so it always installs exactly the setup whose button
    /// was pressed.
    /// </summary>
    private void Open(ISetup setup)
    {
        _shown = setup;
        _shownList = new[] { setup };
        _open = true;
    }

    private void OnOpenChanged(bool open)
    {
        _open = open;
    }

    private RenderFragment ActionsOf(ISetup setup) => b =>
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "shrink-0 flex items-center gap-2");
        // An unsupported setup still shows a disabled "Set up" so the row has the same shape; its
        // tooltip gives the first unmet requirement's detail, else the general reason.
        if (setup.Status is SetupStatus.Unsupported unsupported)
        {
            b.OpenComponent<BbButton>(2);
            b.AddComponentParameter(3, "Variant", ButtonVariant.Outline);
            b.AddComponentParameter(4, "Size", ButtonSize.Small);
            b.AddComponentParameter(5, "Disabled", true);
            b.AddComponentParameter(6, "title", unsupported.Unmet.FirstOrDefault()?.Detail ?? unsupported.Reason);
            b.AddAttribute(7, "ChildContent", (RenderFragment)(__ =>
            {
                __.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(0);
                __.AddComponentParameter(1, "Name", "download");
                __.AddComponentParameter(2, "Size", 13);
                __.AddComponentParameter(3, "Class", "mr-1.5");
                __.CloseComponent();
                __.AddMarkupContent(4, "\n                    Set up\n                ");
            }));
            b.CloseComponent();
        }
        else if (setup.Status is SetupStatus.Missing && !setup.IsBusy() && setup.Operations.Count > 0)
        {
            b.OpenComponent<BbButton>(8);
            b.AddComponentParameter(9, "Variant", ButtonVariant.Outline);
            b.AddComponentParameter(10, "Size", ButtonSize.Small);
            b.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<ISetup>(setup, Open)));
            b.AddAttribute(12, "ChildContent", (RenderFragment)(__ =>
            {
                __.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(0);
                __.AddComponentParameter(1, "Name", "download");
                __.AddComponentParameter(2, "Size", 13);
                __.AddComponentParameter(3, "Class", "mr-1.5");
                __.CloseComponent();
                __.AddMarkupContent(4, "\n                    Set up\n                ");
            }));
            b.CloseComponent();
        }
        else if (RemoveOf(setup) is not null && _confirming != setup)
        {
            b.OpenComponent<BbButton>(13);
            b.AddComponentParameter(14, "Variant", ButtonVariant.Outline);
            b.AddComponentParameter(15, "Size", ButtonSize.Small);
            b.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<ISetup>(setup, Confirm)));
            b.AddAttribute(17, "ChildContent", (RenderFragment)(__ =>
            {
                __.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(0);
                __.AddComponentParameter(1, "Name", "trash-2");
                __.AddComponentParameter(2, "Size", 13);
                __.AddComponentParameter(3, "Class", "mr-1.5");
                __.CloseComponent();
                __.AddMarkupContent(4, "\n                    Remove\n                ");
            }));
            b.CloseComponent();
        }
        b.CloseElement();
    };

    /// <summary>
    /// Removal is keyed on the operation id "uninstall"; a setup without that operation never shows
    /// Remove.
    /// </summary>
    private static SetupOperation? RemoveOf(ISetup setup) =>
        setup.Operations.FirstOrDefault(o => o.Id == "uninstall");

    private void Confirm(ISetup setup)
    {
        // A new confirmation clears the previous failure so an old message does not stay beside a
        // fresh attempt.
        _error = null;
        _confirming = setup;
        StateHasChanged();
    }

    private void CancelRemove()
    {
        _confirming = null;
    }

    private async Task RemoveAsync(ISetup setup)
    {
        // The confirmation is cleared before the await, which closes the dialog while the removal
        // is still running.
        _confirming = null;
        var operation = RemoveOf(setup);
        if (operation is null)
        {
            return;
        }

        try
        {
            // A supplied Remove replaces the local DeviceSetups call completely; the uninstall
            // operation is still required first, so both routes need it.
            if (Remove is { } remove)
            {
                await remove(setup);
            }
            else
            {
                await Sp.GetRequiredService<DeviceSetups>().RunAsync(setup.SetupId, operation.Id);
            }
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _error = $"{setup.Label}: {e.Message}";
        }
    }

    private async Task CopyAsync(string text)
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            ToastService.Success("Copied to clipboard.");
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // No clipboard here (no https, no permission); the command is on 
            // the screen to select and copy by hand.
        }
    }

    /// <summary>
    /// For example "Run this:" becomes "Run this."; a detail not ending in a colon is left
    /// unchanged.
    /// </summary>
    private static string AsSentence(string detail) =>
        // A detail that ends in a colon wants its full stop back.
        detail.EndsWith(':') ? detail[..^1] + "." : detail;

    /// <summary>
    /// The checklist the status keeps, without the prerequisites that are 
    /// about building from source.
    /// </summary>
    private static IReadOnlyList<Prerequisite> StepsOf(ISetup setup) =>
        setup.Status.Prerequisites.Where(p => p.Kind != PrerequisiteKind.BuiltFromSource).ToList();

    private static string StepIcon(ISetup setup, Prerequisite step)
    {
        if (setup.Status is SetupStatus.Unsupported)
        {
            return "circle-dashed";
        }

        return step.IsFulfilled ? "circle-check" : "circle-dashed";
    }

    /// <summary>
    /// A fulfilled step is green; a step that is not fulfilled, or any step of 
    /// a setup this computer cannot use, stays in the muted tone.
    /// </summary>
    private static string StepColor(ISetup setup, Prerequisite step)
    {
        // Unsupported overrides fulfilment, so a step met on a computer that cannot use the setup
        // is not shown green.
        if (step.IsFulfilled && setup.Status is not SetupStatus.Unsupported)
        {
            return StatusTones.TextClass(StatusTone.Ok);
        }

        return "text-muted-foreground";
    }

    /// <summary>
    /// Every step of a setup this computer cannot use is marked as not 
    /// supported; otherwise only a step that is not fulfilled gets a badge.
    /// </summary>
    private static string? StepBadge(ISetup setup, Prerequisite step)
    {
        if (setup.Status is SetupStatus.Unsupported)
        {
            return "not supported";
        }

        return step.IsFulfilled ? null : "not installed";
    }

    /// <summary>
    /// Busy gives its progress text; Unsupported wraps its reason into a sentence; Missing shows
    /// its reason as given; any other state has no line.
    /// </summary>
    private static string? Describe(ISetup setup) => setup.Status switch
    {
        SetupStatus.Busy busy => RunningText(busy),
        SetupStatus.Unsupported unsupported => "Not on this computer: it needs " + unsupported.Reason + ".",
        SetupStatus.Missing missing => missing.Reason,
        _ => null,
    };

    /// <summary>
    /// With a percent: "Downloading 40%". Without one: the phase alone, or with no progress at all,
    /// the operation label followed by an ellipsis.
    /// </summary>
    private static string RunningText(SetupStatus.Busy busy) =>
        busy.Progress is { Percent: { } percent } ? $"{busy.Progress.Phase} {percent}%" :
        busy.Progress?.Phase ?? busy.Operation.Label + "…";

    /// <summary>
    /// The failed pattern must come before plain Missing; switch arms match in order, so swapping
    /// them would label every missing setup "not installed".
    /// </summary>
    private static string? Badge(SetupStatus state) => state switch
    {
        SetupStatus.Missing { LastFailure: not null } => "failed",
        SetupStatus.Missing => "not installed",
        SetupStatus.Unsupported => "not supported",
        SetupStatus.Installing => "installing",
        SetupStatus.Removing => "removing",
        SetupStatus.Unchecked => "checking",
        _ => null,
    };

    /// <summary>
    /// Step badges use the setup's overall tone too, so an unmet step of a failed setup shows in
    /// the error tone.
    /// </summary>
    private static StatusTone BadgeTone(SetupStatus state) => state switch
    {
        SetupStatus.Missing { LastFailure: not null } => StatusTone.Error,
        SetupStatus.Missing => StatusTone.Notice,
        SetupStatus.Unsupported => StatusTone.Running,
        _ => StatusTone.Active,
    };

    /// <summary>
    /// Only the first character is raised, for example "not installed" becomes "Not installed"; an
    /// empty string is returned as is.
    /// </summary>
    private static string SentenceCase(string word) =>
        word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];

    /// <summary>
    /// In step mode this counts steps, not setups, so a single setup with two steps is already
    /// framed as a list.
    /// </summary>
    private int RowCount => Steps ? Shown.Sum(s => StepsOf(s).Count) : Shown.Count;

    private bool Framed => RowCount > 1;

    /// <summary>
    /// Framed rows get their own padding inside the list border; a lone unframed row only keeps a
    /// small vertical gap.
    /// </summary>
    private string RowPadding => Framed ? "px-4 py-2.5" : "py-1";

    private static string Icon(SetupStatus state) => state switch
    {
        SetupStatus.Present => "circle-check",
        SetupStatus.Missing { LastFailure: not null } => "circle-alert",
        SetupStatus.Busy or SetupStatus.Unchecked => "loader-circle",
        _ => "circle-dashed",
    };

    private static string IconClass(SetupStatus state) => state switch
    {
        SetupStatus.Present => StatusTones.TextClass(StatusTone.Ok),
        SetupStatus.Missing { LastFailure: not null } => StatusTones.TextClass(StatusTone.Error),
        _ => "text-muted-foreground",
    };
}
