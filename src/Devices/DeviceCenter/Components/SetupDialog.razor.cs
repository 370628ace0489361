using System.Threading;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Components;
using BridaVan.Shared;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.Devices.DeviceCenter.Components;

/// <summary>Sets up a profile's SDKs, by its <see cref="ISetup"/>s.</summary>
/// <remarks>
/// <para>
/// One dialog for every profile that ships setup, so every profile is laid with
/// exactly the same motions: the step's own buttons to install, <c>Re-check</c>
/// when something was installed by hand.
/// </para>
/// <para>
/// It never overlays the app: it takes over its parent.
/// </para>
/// </remarks>
public class SetupDialog : ComponentBase, IDisposable
{
    [Inject] private ToastService ToastService { get; set; } = default!;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public bool Open { get; set; }

    [Parameter] public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>The profile's own name — <c>Android</c> — for the title.</summary>
    [Parameter] public string ProfileName { get; set; } = "";

    /// <summary>What the header names, when it should say more than the profile's name.</summary>
    [Parameter] public string? Title { get; set; }

    private string HeaderTitle => Title ?? $"Set up {ProfileName}";

    [Parameter] public string Parent { get; set; } = "Devices";

    /// <summary>When true it fills its place instead of taking over the window — for embedding next to a header.</summary>
    [Parameter] public bool InPlace { get; set; }

    /// <summary>What to say once every step is present. Without it the dialog says to close and click Start.</summary>
    [Parameter] public string? ReadyText { get; set; }

    /// <summary>
    /// Where the SDK lives, for someone who would rather install it by hand
    /// on another computer. Null hides the link.
    /// </summary>
    [Parameter] public string? ManualUrl { get; set; }

    /// <summary>
    /// The profile's steps, in the order they are done — one for most devices,
    /// two for a cover: the Agent binary, and then what it needs.
    /// </summary>
    [Parameter] public IReadOnlyList<ISetup> Setups { get; set; } = [];

    /// <summary>
    /// False when this profile cannot lay anything down here, and the steps are
    /// only guidance.
    /// </summary>
    [Parameter] public bool CanInvoke { get; set; } = true;

    /// <summary>The step being looked at: the one that is busy, else the first one that is missing, else the last.</summary>
    private ISetup? Current => Setups.FirstOrDefault(s => s.IsBusy())
                               ?? Setups.FirstOrDefault(s => !s.IsPresent)
                               ?? Setups.LastOrDefault();

    /// <summary>
    /// An empty Setups list never counts as ready, so the success message needs at least one step.
    /// </summary>
    private bool AllPresent => Setups.Count > 0 && Setups.All(s => s.IsPresent);

    /// <summary>The operations a step offers here; removing is not one of them.</summary>
    private static IReadOnlyList<SetupOperation> Offered(ISetup setup) =>
        [.. setup.Operations.Where(o => !o.Removes)];

    /// <summary>Whether the action area has anything to show: progress, an offer, or a problem.</summary>
    private bool ShowsActions
    {
        get
        {
            // Without CanInvoke the action area is hidden entirely, including any error.
            if (!CanInvoke) return false;
            // An error keeps the area visible even when the current step offers no operations, so
            // the message isn't lost.
            if (Busy || _error != null) return true;
            return Current is { } setup && Offered(setup).Count > 0;
        }
    }

    /// <summary>The short state next to a step in the list of steps.</summary>
    private static string StateLabel(SetupStatus state) => state switch
    {
        SetupStatus.Present => "present",
        SetupStatus.Missing { LastFailure: not null } => "failed",
        SetupStatus.Missing => "missing",
        SetupStatus.Installing => "installing",
        SetupStatus.Removing => "removing",
        SetupStatus.Unsupported => "not on this computer",
        _ => "checking",
    };

    /// <summary>Why a step is not present, when its status says so.</summary>
    private static string? ReasonOf(SetupStatus state) => state switch
    {
        SetupStatus.Missing missing => missing.Reason,
        SetupStatus.Unsupported unsupported => unsupported.Reason,
        _ => null,
    };

    /// <summary>
    /// Saving is switched off (HasSave is false), so this only satisfies the editor's callback with
    /// an empty error list.
    /// </summary>
    private static Task<IReadOnlyList<EditorError>> NoSaveAsync() =>
        Task.FromResult<IReadOnlyList<EditorError>>(Array.Empty<EditorError>());

    private enum InstallPhase { Idle, Running, Stopping }

    private InstallPhase _install = InstallPhase.Idle;

    /// <summary>The running operation's token — the only handle on the work, which may be a process (device-recorder) or a call into a driver (the Inference Agent).</summary>
    private CancellationTokenSource? _installCts;

    /// <summary>The latest progress the running operation reported.</summary>
    private SetupProgress? _phase;

    /// <summary>Whether the manual steps are unfolded.</summary>
    private bool _showManual;

    private readonly LoopHandlers _loop = new();

    /// <summary>Removing and installing both flip the step to busy, so one sweep covers both.</summary>
    private bool Busy => Current?.IsBusy() == true;

    private readonly ProgressPace _pace = new();

    /// <summary>
    /// Progress reported to this dialog's own run wins. Otherwise it falls back to what a busy step
    /// publishes itself, which covers work started elsewhere.
    /// </summary>
    private SetupProgress? Shown =>
        _phase ?? (Current?.Status as SetupStatus.Busy)?.Progress;

    private string OperationLabel() =>
        (Current?.Status as SetupStatus.Busy)?.Operation is { } operation ? $"{operation.Label}…" : "Setting up…";

    /// <summary>How much is left — told once it is honest, and only then.</summary>
    private TimeSpan? Remaining() => _pace.Observe(Shown?.Percent, DateTimeOffset.UtcNow);

    /// <summary>
    /// The steps whose status is being watched, so that a change is shown
    /// right away instead of on the next render.
    /// </summary>
    private IReadOnlyList<ISetup> _listening = [];

    private void Listen()
    {
        // Compares by reference, so a re-render that passes the same list instance keeps the
        // existing subscriptions. A new list, even with the same steps, unsubscribes every old
        // step before subscribing the new ones, so no step is ever subscribed twice.
        if (_listening == Setups) return;
        foreach (var setup in _listening) setup.Changed -= OnStatusChanged;
        _listening = Setups;
        foreach (var setup in _listening) setup.Changed += OnStatusChanged;
    }

    /// <summary>A step changed its status, say so now.</summary>
    private void OnStatusChanged() => InvokeAsync(() =>
    {
        // If Cancel flipped the dialog to Stopping before the work noticed
        // (the recorder configures as it launches, so a click in that window finds
        // nothing), recheck that pass — so the page does not stay at "Stopping…"
        // forever with Cancel already spent.
        if (_install == InstallPhase.Stopping && _installCts is null && Current?.IsBusy() != true)
            _install = InstallPhase.Idle;
        StateHasChanged();
    });

    public void Dispose()
    {
        // Unsubscribes so steps that outlive the dialog stop calling back into a disposed
        // component.
        foreach (var setup in _listening) setup.Changed -= OnStatusChanged;
        _listening = [];
    }

    private bool Installing => _install is InstallPhase.Running or InstallPhase.Stopping;

    private bool Cancelling => _install == InstallPhase.Stopping;

    protected override async Task OnParametersSetAsync()
    {
        Listen();

        // Rechecks only on the transition from closed to open, not on every parameter change while
        // open. Closing resets the flag so the next opening rechecks again.
        if (Open && !_wasOpen)
        {
            _wasOpen = true;
            // A problem from a previous opening is cleared before the fresh check.
            _error = null;
            await RecheckAsync();
        }
        else if (!Open)
        {
            _wasOpen = false;
        }
    }

    private bool _wasOpen;

    /// <summary>The problem under the offer, in the words the step gave it.</summary>
    private string? _error;

    /// <summary>Whether at least one missing piece could be installed by this app — otherwise "Set up" is a button that does nothing.</summary>
    private bool Installable => Current?.Status.Unmet.Any(p => p.Installable) == true;

    /// <summary>What one piece of a profile will get, in the words it is said in.</summary>
    private string PrerequisiteNote(Prerequisite prerequisite)
    {
        if (prerequisite.IsFulfilled) return "already present";
        // A piece reads "set it up yourself" when it cannot be installed, or when no unmet piece
        // of the step can be, since then pressing the button would lay nothing down.
        if (!prerequisite.Installable || !Installable) return "set it up yourself";
        return "will be set up";
    }

    /// <summary>Nothing installing, so nothing to ask about: leave. Something installing: ask.</summary>
    private Task RequestCloseAsync()
    {
        // Closing while installing does not close. It raises the stop question, and the close only
        // happens once the stop is confirmed.
        if (!Installing) return CloseAsync();
        _stopAsked = StopAsk.StopAndClose;
        return Task.CompletedTask;
    }

    /// <summary>What the stop question leads to once it is confirmed.</summary>
    private enum StopAsk { None, Stop, StopAndClose }

    /// <summary>What the question is about doing once setup has stopped.</summary>
    private StopAsk _stopAsked = StopAsk.None;

    /// <summary>Yes, stop. Closes the dialog too when the question came from closing it.</summary>
    private async Task StopConfirmedAsync()
    {
        // Reads the pending choice and clears it before cancelling, so the question closes no
        // matter which path is taken.
        var ask = _stopAsked;
        _stopAsked = StopAsk.None;
        CancelInstall();
        if (ask == StopAsk.StopAndClose)
            await OpenChanged.InvokeAsync(false);
    }

    private bool _rechecking;

    /// <summary>Whether each step holds, as of now — after the admin has worked, or by hand.</summary>
    private async Task RecheckAsync()
    {
        try
        {
            _rechecking = true;
            // Steps are rechecked one at a time in order. A tolerated failure stops the remaining
            // ones from being rechecked and shows that failure's message.
            foreach (var setup in Setups) await setup.RecheckAsync();
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _error = e.Message;
        }
        finally { _rechecking = false; }
    }

    /// <summary>Runs one of the step's operations, with its progress shown and a token to stop it by.</summary>
    private async Task RunAsync(SetupOperation operation)
    {
        // Runs nothing when invoking isn't allowed, when there is no step, or when anything is
        // already busy or installing. This keeps a second click from starting a parallel run while
        // the first is live.
        if (!(CanInvoke && Current is { } setup && !Busy && !Installing)) return;
        _error = null;
        _install = InstallPhase.Running;
        // The source is disposed when this method returns, after the finally block has cleared
        // _installCts. A Cancel that still holds it late can meet a disposed source, and
        // CancelInstall absorbs that.
        using var cts = new CancellationTokenSource();
        try
        {
            // Publishes the token so CancelInstall stops this run by token instead of asking the
            // step to stop.
            _installCts = cts;
            // Work runs off the render path, so each report says so.
            var report = new Progress<SetupProgress>(p =>
            {
                _phase = p;
                // The Progress callback may arrive off the renderer's context, so the re-render is
                // marshalled through InvokeAsync.
                InvokeAsync(StateHasChanged);
            });

            await setup.InvokeOperationAsync(operation, report, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Our token fired — not a caller being stopped — so this is ours to clean.
            _error = "Setup stopped. What was already downloaded is kept — press the button again to carry on, or delete the SDK in Settings.";
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _error = e.Message;
        }
        finally
        {
            // Clearing the token, the phase and the progress together returns the dialog to Idle
            // whether the run succeeded, failed or was stopped. OnStatusChanged relies on
            // _installCts being null to recognise the stop as finished.
            _installCts = null;
            _install = InstallPhase.Idle;
            _phase = null;
        }
    }
    
    /// <summary>
    /// Stops the work: by its token when this dialog started it, otherwise by
    /// asking the step itself to stop.
    /// </summary>
    private void CancelInstall()
    {
        // A second Cancel while Stopping is ignored, so the token is cancelled, or Stop is sent,
        // at most once per run.
        if (Cancelling) return;
        _install = InstallPhase.Stopping;

        if (_installCts is { } cts)
        {
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        else
        {
            // There is no token when the work was not started by this dialog, for example when it
            // was already running on open. Asking the step to run Stop is then the only way to
            // halt it. The returned task is not awaited, and a failure from it is not shown here.
            _ = Current?.InvokeOperationAsync(SetupOperation.Stop, null, CancellationToken.None);
        }
    }

    /// <summary>Copy exact thing shown, for pasting into a terminal as-is.</summary>
    private async Task CopyAsync(string text)
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            ToastService.Success("Copied to clipboard.");
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // No clipboard here (insecure context, not allowed). The text is
            // selectable and can be highlighted and copied by hand.
        }
    }

    private Task CloseAsync()
    {
        // Closing through this path cancels directly, without asking the question.
        if (Installing) CancelInstall();
        return OpenChanged.InvokeAsync(false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTakeover>(0);
        builder.AddComponentParameter(1, "Open", Open);
        builder.AddComponentParameter(2, "InPlace", InPlace);
        builder.AddComponentParameter(3, "AriaLabel", HeaderTitle);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderEditor);
        builder.CloseComponent();

        RenderStopQuestion(builder);
    }

    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FullPageEditor>(5);
        builder.AddComponentParameter(6, "Parent", Parent);
        builder.AddComponentParameter(7, "Title", HeaderTitle);
        builder.AddComponentParameter(8, "HasSave", false);
        builder.AddComponentParameter(9, "CancelText", "Close");
        builder.AddComponentParameter(10, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)NoSaveAsync);
        builder.AddComponentParameter(11, "OnCancel", EventCallback.Factory.Create(this, RequestCloseAsync));
        builder.AddAttribute(12, "FooterNote", (RenderFragment)RenderFooter);
        // Sequence numbers are fixed per call site. RenderIcon uses sequence through sequence+3,
        // so each icon reserves four numbers, for example 21 to 24 before 25.
        builder.AddAttribute(39, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    /// <summary>Re-check, and Stop while something is running.</summary>
    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "flex items-center gap-2");

        builder.OpenComponent<BbButton>(15);
        builder.AddComponentParameter(16, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(17, "Size", ButtonSize.Small);
        // Rechecking is disabled while a step is busy, so a status read doesn't race the work that
        // is changing it.
        builder.AddComponentParameter(18, "Disabled", _rechecking || Busy);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecheckAsync));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
        {
            RenderIcon(content, 21, "refresh-cw", 13, "mr-1.5");
            content.AddMarkupContent(25, " ");
            content.AddContent(26, _rechecking ? "Checking…" : "Re-check");
        }));
        builder.CloseComponent();

        // Stop shows for runs started elsewhere (Busy) as well as this dialog's own (Installing).
        if (Installing || Busy)
        {
            builder.OpenComponent<BbButton>(27);
            builder.AddComponentParameter(28, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(29, "Size", ButtonSize.Small);
            // Disabled once stopping, matching the single-cancel rule in CancelInstall.
            builder.AddComponentParameter(30, "Disabled", Cancelling);
            // Only raises the question. Nothing is cancelled until it is confirmed.
            builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _stopAsked = StopAsk.Stop; }));
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(content =>
            {
                RenderIcon(content, 33, "circle-stop", 13, "mr-1.5");
                content.AddMarkupContent(37, " ");
                content.AddContent(38, Cancelling ? "Stopping…" : "Stop setup");
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "space-y-3 text-sm");

        // The step list appears only for two or more steps. A single step is already what the body
        // shows.
        if (Setups.Count > 1) RenderSteps(builder);

        // A busy step keeps the details showing, even if every step currently reports present.
        if (!Busy && AllPresent)
        {
            RenderReady(builder);
        }
        else
        {
            RenderPrerequisites(builder);
            RenderManual(builder);
        }

        builder.CloseElement();

        // Actions are rendered after the body's div closes, so they sit outside its spacing.
        if (ShowsActions) RenderActions(builder);

        if (!string.IsNullOrEmpty(ManualUrl))
        {
            builder.OpenElement(178, "p");
            builder.AddAttribute(179, "class", "text-xs text-muted-foreground");
            builder.AddMarkupContent(180, "Another computer? ");
            builder.OpenComponent<TextLink>(181);
            builder.AddComponentParameter(182, "Href", ManualUrl);
            builder.AddComponentParameter(183, "External", true);
            builder.AddComponentParameter(184, "Tone", TextLinkTone.Muted);
            builder.AddAttribute(185, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(186, "Install it there by hand ↗")));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>The list of steps, for a profile with more than one.</summary>
    private void RenderSteps(RenderTreeBuilder builder)
    {
        builder.OpenElement(42, "ol");
        builder.AddAttribute(43, "class", "flex flex-col gap-1");
        foreach (var setup in Setups)
        {
            builder.OpenElement(44, "li");
            // The current step is marked by reference identity against Current.
            builder.AddAttribute(45, "class", "flex items-center gap-2 text-xs " + (ReferenceEquals(setup, Current) ? "font-medium" : "text-muted-foreground"));
            RenderIcon(builder, 46, setup.IsPresent ? "circle-check" : "circle-dashed", 14,
                setup.IsPresent ? StatusTones.TextClass(StatusTone.Success) + " shrink-0" : "shrink-0");
            builder.OpenElement(51, "span");
            builder.AddContent(52, setup.Label);
            builder.CloseElement();
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "ml-auto shrink-0");
            builder.AddContent(56, StateLabel(setup.Status));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderReady(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbAlert>(57);
        builder.AddComponentParameter(58, "Variant", AlertVariant.Success);
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<BbAlertDescription>(60);
            alert.AddAttribute(61, "ChildContent", (RenderFragment)(description =>
            {
                if (ReadyText is { } ready)
                {
                    description.OpenElement(62, "span");
                    description.AddContent(63, ready);
                    description.CloseElement();
                    return;
                }
                description.AddMarkupContent(64, "<span>Ready — close this and click <span class=\"font-medium\">Start</span>.</span>");
            }));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>What the current step needs, or why it cannot be set up here.</summary>
    private void RenderPrerequisites(RenderTreeBuilder builder)
    {
        var prerequisites = Current?.Status.Prerequisites;
        if (prerequisites is { Count: > 0 })
        {
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "text-xs font-medium");
            builder.AddContent(67, Installable ? "When you press the button, this happens:" : "This host needs:");
            builder.CloseElement();

            builder.OpenElement(69, "ul");
            builder.AddAttribute(70, "class", "flex flex-col gap-1.5");
            foreach (var prerequisite in prerequisites)
            {
                builder.OpenElement(71, "li");
                builder.AddAttribute(72, "class", "flex items-center gap-2 text-xs");
                RenderIcon(builder, 73, prerequisite.IsFulfilled ? "circle-check" : "circle-arrow-right", 14,
                    prerequisite.IsFulfilled ? StatusTones.TextClass(StatusTone.Success) + " shrink-0" : "bridavan-info-icon shrink-0");
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "class", prerequisite.IsFulfilled ? "opacity-60" : "");
                builder.AddContent(80, prerequisite.Label);
                builder.CloseElement();
                builder.OpenElement(82, "span");
                builder.AddAttribute(83, "class", "ml-auto shrink-0 text-muted-foreground");
                builder.AddContent(84, PrerequisiteNote(prerequisite));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(85, "p");
            builder.AddAttribute(86, "class", "text-xs text-muted-foreground");
            // With no prerequisites, the step's own reason is shown when its status carries one.
            // Otherwise the text says the check is still running.
            builder.AddContent(87, (Current is { } current ? ReasonOf(current.Status) : null) ?? "Checking prerequisites…");
            builder.CloseElement();
        }
    }

    /// <summary>The manual steps, folded away until asked for.</summary>
    private void RenderManual(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Disclosure>(88);
        builder.AddComponentParameter(89, "Label", "Prefer to set it up yourself? Show the manual steps");
        builder.AddComponentParameter(90, "OpenLabel", "Hide manual steps");
        builder.AddComponentParameter(91, "Open", _showManual);
        builder.AddComponentParameter(92, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => { _showManual = value; }));
        builder.AddAttribute(93, "ChildContent", (RenderFragment)RenderManualSteps);
        builder.CloseComponent();
    }

    private void RenderManualSteps(RenderTreeBuilder builder)
    {
        var steps = Current?.Status.Prerequisites;
        // Without prerequisites the disclosure opens onto nothing.
        if (steps is not { Count: > 0 }) return;

        builder.OpenElement(94, "div");
        builder.AddMarkupContent(95, "<p class=\"text-xs font-semibold mb-3\">Manual setup</p>");
        builder.OpenElement(96, "ol");
        builder.AddAttribute(97, "class", "flex flex-col gap-4");

        var number = 0;
        foreach (var step in steps)
        {
            // Numbering counts fulfilled steps too; they show a check instead. If the first of
            // three is done, the rows show a check, then 2, then 3.
            number++;
            builder.OpenElement(98, "li");
            builder.AddAttribute(99, "class", "flex gap-3");

            builder.OpenElement(100, "span");
            builder.AddAttribute(101, "class", "mt-0.5 shrink-0 inline-flex h-5 w-5 items-center justify-center rounded-full text-xs font-semibold "
                                               + (step.IsFulfilled ? StatusTones.BadgeClass(StatusTone.Success) : "bg-primary/10 text-primary"));
            if (step.IsFulfilled)
                RenderIcon(builder, 102, "check", 12);
            else
                builder.AddContent(106, number);
            builder.CloseElement();

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "flex-1 min-w-0 flex flex-col gap-1");

            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "flex items-center gap-2");
            builder.OpenElement(111, "span");
            builder.AddAttribute(112, "class", "text-sm font-medium " + (step.IsFulfilled ? "text-muted-foreground line-through" : ""));
            builder.AddContent(113, step.Label);
            builder.CloseElement();
            if (step.IsFulfilled)
            {
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", "text-xs");
                builder.OpenComponent<StatusMarker>(116);
                builder.AddComponentParameter(117, "Tone", StatusTone.Success);
                builder.AddComponentParameter(118, "Label", "done");
                builder.CloseComponent();
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(step.Url))
            {
                builder.OpenComponent<TextLink>(119);
                builder.AddComponentParameter(120, "Href", step.Url);
                builder.AddComponentParameter(121, "External", true);
                builder.AddComponentParameter(122, "Class", "ml-auto text-xs");
                builder.AddAttribute(123, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(124, step.LinkLabel ?? "docs");
                    content.AddMarkupContent(125, " ↗");
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            if (!step.IsFulfilled && !string.IsNullOrEmpty(step.Detail))
            {
                builder.OpenElement(126, "p");
                builder.AddAttribute(127, "class", "text-xs text-muted-foreground leading-relaxed");
                builder.AddContent(128, step.Detail);
                builder.CloseElement();
            }

            if (!step.IsFulfilled && !string.IsNullOrEmpty(step.Command))
            {
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "flex items-center gap-1.5");
                builder.OpenElement(131, "pre");
                builder.AddAttribute(132, "class", "bridavan-evidence flex-1 whitespace-pre-wrap break-all");
                builder.AddContent(133, step.Command);
                builder.CloseElement();
                builder.OpenComponent<BbButton>(135);
                builder.AddComponentParameter(136, "Variant", ButtonVariant.Ghost);
                builder.AddComponentParameter(137, "Size", ButtonSize.IconSmall);
                builder.AddComponentParameter(138, "Class", "shrink-0");
                builder.AddComponentParameter(139, "title", "Copy");
                builder.AddComponentParameter(140, "AriaLabel", "Copy");
                // Each row binds its own command through _loop, so every copy button copies its
                // own row's text.
                builder.AddComponentParameter(141, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(step.Command, CopyAsync)));
                builder.AddAttribute(142, "ChildContent", (RenderFragment)(content => RenderIcon(content, 143, "copy", 13)));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Progress while busy, else the step's offered operations; and the problem, if any.</summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "flex flex-col gap-1.5");

        if (Busy)
        {
            builder.OpenElement(148, "div");
            builder.OpenComponent<ProgressLine>(149);
            builder.AddComponentParameter(150, "Label", Shown?.Phase ?? OperationLabel());
            builder.AddComponentParameter(151, "Detail", Shown?.Detail);
            builder.AddComponentParameter(152, "Percent", Shown?.Percent);
            builder.AddComponentParameter(153, "Remaining", Remaining());
            builder.AddComponentParameter(154, "RemainingScope", " for this step");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Current is { } current)
        {
            // Remove operations are filtered out by Offered, so no button here removes anything.
            foreach (var operation in Offered(current))
            {
                builder.OpenComponent<BbButton>(155);
                builder.AddComponentParameter(156, "Variant", ButtonVariant.Default);
                builder.AddComponentParameter(157, "Size", ButtonSize.Small);
                // Each button is bound to its own operation through _loop.
                builder.AddComponentParameter(158, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<SetupOperation>(operation, RunAsync)));
                builder.AddAttribute(159, "ChildContent", (RenderFragment)(content =>
                {
                    RenderIcon(content, 160, operation.Icon, 13, "mr-1.5");
                    content.AddMarkupContent(164, " ");
                    content.AddContent(165, operation.Label);
                }));
                builder.CloseComponent();

                builder.OpenElement(167, "p");
                builder.AddAttribute(168, "class", "text-xs text-muted-foreground leading-snug");
                builder.AddContent(169, operation.Blurb);
                if (operation.RequiresConsent)
                    builder.AddMarkupContent(170, "<span> Pressing it accepts the licences on your behalf.</span>");
                builder.CloseElement();
            }
        }

        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenComponent<BbAlert>(171);
            builder.AddComponentParameter(172, "Variant", AlertVariant.Destructive);
            builder.AddAttribute(173, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(174);
                alert.AddComponentParameter(175, "Class", "break-words");
                alert.AddAttribute(176, "ChildContent", (RenderFragment)(description => description.AddContent(177, _error)));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>The question before setup is stopped.</summary>
    private void RenderStopQuestion(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(188);
        // The question is open whenever a stop choice is pending, whether it came from the Stop
        // button or from closing.
        builder.AddComponentParameter(189, "Open", _stopAsked != StopAsk.None);
        builder.AddComponentParameter(190, "Title", "Stop the setup?");
        builder.AddComponentParameter(191, "Description", "The download stops. What was already downloaded is kept, so the next setup carries on.");
        builder.AddComponentParameter(192, "ConfirmText", "Stop setup");
        builder.AddComponentParameter(193, "BusyText", "Stopping…");
        builder.AddComponentParameter(194, "Destructive", true);
        builder.AddComponentParameter(195, "OnConfirm", EventCallback.Factory.Create(this, StopConfirmedAsync));
        builder.AddComponentParameter(196, "OnCancel", EventCallback.Factory.Create(this, () => { _stopAsked = StopAsk.None; }));
        builder.CloseComponent();
    }

    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size, string? cssClass = null)
    {
        builder.OpenComponent<LucideIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        if (cssClass is not null) builder.AddComponentParameter(sequence + 3, "Class", cssClass);
        builder.CloseComponent();
    }
}
