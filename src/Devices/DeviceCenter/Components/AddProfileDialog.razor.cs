using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Materialization.Adb;
using BridaVan.Devices.Services;
using BridaVan.AppData;
using BridaVan.Shared;
using BridaVan.Shared.Auth;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Devices.DeviceCenter.Components;

/// <summary>
/// Add/edit dialog for a device profile. Device profiles are too heterogeneous for one
/// generic form (different field sets per kind), so the form is hand-built per profile type:
/// <see cref="AgentOsProfileEditor"/> for This computer / Another computer,
/// <see cref="WebBrowserProfileEditor"/> for Web browser, and so on.
///
/// <para><b>Layout:</b> a full-height overlay — icon + title header (with a back button while
/// configuring a new device), scrollable form body, footer with Cancel + Add/Save on the right.</para>
///
/// <para><b>Flow:</b> first pick what kind of device — the primary cards, plus the ones under
/// "Advanced setups"; then name it and fill in ITS form, with a back button to pick a different kind.</para>
/// </summary>
public class AddProfileDialog : ComponentBase
{
    /// <summary>The device choices shown first: computers, a browser and phones.
    /// Everything else lives under "Advanced setups".</summary>
    private static readonly Choice[] PrimaryChoices =
    {
        Choice.ThisComputer, Choice.AnotherComputer, Choice.WebBrowser,
        Choice.Android, Choice.AndroidEmulator, Choice.Iphone,
    };

    private static readonly Choice[] AdvancedChoices =
    {
        Choice.Environment, Choice.Companion, Choice.RemoteVm,
    };

    private Step _step = Step.Choose;
    private Choice _choice = Choice.ThisComputer;
    private bool _showAdvanced;
    private ProfileKind _kind;
    private string _error;
    private bool _submitting;
    private bool _idpAllowed;
    private ProfileEditorBase _editor;
    private ElementReference _overlay;
    private bool _overlayFocused;
    private bool _wasOpen;

    private string _name = "";
    private string _prefilledName = "";
    private string _description = "";
    private string _devicePrompt = "";

    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>Non-null = edit mode: skip the choice step and pre-fill from this profile.</summary>
    [Parameter]
    public Profile Initial { get; set; }

    /// <summary>
    /// IDs already in use — the id is the slug of the name, so a new profile can collide even
    /// with no id-shaped input on the form.
    /// </summary>
    [Parameter]
    public IReadOnlyCollection<string> ExistingIds { get; set; } = [];

    /// <summary>
    /// A message about WHY the dialog was opened for a specific provider. Rendered above the form on
    /// both the choice step and the editor, so it can't be put somewhere one of them covers.
    /// </summary>
    [Parameter]
    public string Notice { get; set; }

    [Parameter]
    public EventCallback<Profile> OnSubmit { get; set; }

    // One stable handler per choice — see TestCenter.Components.LoopHandlers for why the id must
    // not be captured raw in a lambda inside the render loop.
    private readonly LoopHandlers _loop = new();

    // ----- choices -------------------------------------------------------------------------

    private enum Step
    {
        Choose,
        Configure,
    }

    private enum Choice
    {
        ThisComputer,
        AnotherComputer,
        WebBrowser,
        Android,
        AndroidEmulator,
        Iphone,
        Environment,
        Companion,
        RemoteVm,
    }

    private enum ProfileKind
    {
        AgentOs,
        WebBrowser,
        Environment,
        Ios,
        AndroidEmulator,
        AndroidDevice,
        IosSimulator,
        RemoteVm,
        Companion,
    }

    /// <summary>This computer and Another computer share the AgentOS editor; the first one
    /// tells the editor that it is the local machine.</summary>
    private static string ChoiceTitle(Choice c) => c switch
    {
        Choice.ThisComputer => "This computer",
        Choice.AnotherComputer => "Another computer",
        Choice.WebBrowser => "A web browser",
        Choice.Android => "An Android device",
        Choice.AndroidEmulator => "An Android emulator",
        Choice.Iphone => "An iPhone",
        Choice.Environment => "Several devices at once",
        _ => AdvancedTitle(c),
    };

    /// <summary>
    /// This is only reached for Companion and RemoteVm. Every other choice is matched in
    /// ChoiceTitle.
    /// </summary>
    private static string AdvancedTitle(Choice c) => c == Choice.Companion
        ? "A device via Remote Companion Controller"
        : "An BridaVan cloud machine";

    private static string ChoiceBlurb(Choice c) => c switch
    {
        Choice.ThisComputer => "The machine you're using right now.",
        Choice.AnotherComputer => "A PC or Mac reachable over your network.",
        Choice.WebBrowser => "A browser this app starts and drives locally.",
        Choice.Android => "A phone or tablet connected by USB or over Wi-Fi.",
        Choice.AndroidEmulator => "A virtual Android device this app creates on this machine.",
        Choice.Iphone => IphoneBlurb(),
        Choice.Environment => "One run that drives several of your devices, such as two computers.",
        _ => AdvancedBlurb(c),
    };

    /// <summary>
    /// This is only reached for Companion and RemoteVm, like AdvancedTitle.
    /// </summary>
    private static string AdvancedBlurb(Choice c) => c == Choice.Companion
        ? "Requires an BridaVan Companion device."
        : "A virtual machine hosted by BridaVan.";

    /// <summary>iOS simulators only exist on a Mac, so the blurb owns up to that elsewhere
    /// instead of quietly offering a card this machine can't use.</summary>
    private static string IphoneBlurb() => OperatingSystem.IsMacOS()
        ? "A simulator on this Mac, or one on another Mac."
        : "Needs a Mac — connect to a simulator running on one.";

    private static string ChoiceIcon(Choice c) => c switch
    {
        Choice.ThisComputer => "laptop",
        Choice.AnotherComputer => "monitor",
        Choice.WebBrowser => "globe",
        Choice.Android or Choice.AndroidEmulator or Choice.Iphone => "smartphone",
        Choice.Environment => "layers",
        _ => AdvancedIcon(c),
    };

    /// <summary>
    /// This is only reached for Companion and RemoteVm, like AdvancedTitle.
    /// </summary>
    private static string AdvancedIcon(Choice c) => c == Choice.Companion
        ? "monitor-smartphone"
        : "server";

    /// <summary>
    /// This computer and Another computer map to one kind. RenderEditor tells them apart through
    /// _choice and the Local parameter.
    /// </summary>
    private static ProfileKind KindFor(Choice c) => c switch
    {
        Choice.ThisComputer or Choice.AnotherComputer => ProfileKind.AgentOs,
        Choice.WebBrowser => ProfileKind.WebBrowser,
        Choice.Environment => ProfileKind.Environment,
        Choice.RemoteVm => ProfileKind.RemoteVm,
        Choice.Companion => ProfileKind.Companion,
        _ => MobileKindFor(c),
    };

    /// <summary>Maps a phone card to its editor kind: an iPhone card becomes a simulator on a
    /// Mac and a manual iOS connection anywhere else.</summary>
    private static ProfileKind MobileKindFor(Choice c) => c switch
    {
        Choice.Android => ProfileKind.AndroidDevice,
        Choice.AndroidEmulator => ProfileKind.AndroidEmulator,
        _ => OperatingSystem.IsMacOS() ? ProfileKind.IosSimulator : ProfileKind.Ios,
    };

    /// <summary>
    /// A provisioned AgentOS client is a cloud machine. Without provisioning, IsLoopback separates
    /// this computer from another one.
    /// </summary>
    private static Choice ChoiceOf(Profile p) => p switch
    {
        DeviceProfile { Client: AgentOSClientSpec agent } a => a.Provision is not null
            ? Choice.RemoteVm
            : agent.IsLoopback ? Choice.ThisComputer : Choice.AnotherComputer,
        DeviceProfile { Client: WebClientSpec } => Choice.WebBrowser,
        EnvironmentProfile => Choice.Environment,
        _ => MobileChoiceOf(p),
    };

    /// <summary>
    /// A provisioned Android client is an emulator and an unprovisioned one is a physical phone.
    /// Anything unmatched, including null, maps to ThisComputer.
    /// </summary>
    private static Choice MobileChoiceOf(Profile p) => p switch
    {
        DeviceProfile { Client: IosClientSpec } => Choice.Iphone,
        DeviceProfile { Client: CompanionClientSpec } => Choice.Companion,
        DeviceProfile { Client: AndroidClientSpec, Provision: not null } => Choice.AndroidEmulator,
        DeviceProfile { Client: AndroidClientSpec } => Choice.Android,
        _ => Choice.ThisComputer,
    };

    private Task PickAsync(Choice choice)
    {
        _choice = choice;
        _kind = KindFor(choice);
        _error = null;
        // Pre-fill the name from the choice — but only if the user hasn't typed or
        // customized one of their own (they'd otherwise lose their work when switching).
        if (string.IsNullOrWhiteSpace(_name) || _name == _prefilledName)
        {
            // An Android phone left unnamed takes its model name, so it gets no pre-fill.
            _prefilledName = choice == Choice.Android ? "" : ChoiceTitle(choice);
            _name = _prefilledName;
        }
        // Picking always moves to Configure. The Back button returns to Choose without clearing
        // the name or the kind.
        _step = Step.Configure;
        return Task.CompletedTask;
    }

    private static string ChoiceCardClass() =>
        "flex items-center gap-3 rounded-md border border-border px-3 py-2.5 w-full transition-colors hover:border-muted-foreground/40 hover:bg-muted/30";

    private bool IsEdit => Initial is not null;

    /// <summary>
    /// True when the choice reads a phone or tablet ALREADY connected to the machine (USB or
    /// wireless debugging) — i.e. the Configure step shows a connect panel instead of
    /// the editor, and the panel adds the device itself.
    /// </summary>
    private bool PicksDetectedPhone => !IsEdit && _kind is ProfileKind.AndroidDevice;

    /// <summary>True when the chosen shape CANNOT be added on this machine — an iOS
    /// simulator off a Mac — so the dialog names the reason instead of letting the user fill
    /// a form that can only fail.</summary>
    private bool _iosBlockedOnWindows => _kind is ProfileKind.IosSimulator && !OperatingSystem.IsMacOS();

    /// <summary>Why adding an Android emulator is impossible right now, or null when it isn't.</summary>
    private string EmulatorBlockedReason
    {
        get
        {
            // Edits are never blocked here. Only adding a new emulator depends on the Android SDK
            // setup.
            if (IsEdit || _kind is not ProfileKind.AndroidEmulator) return null;
            var status = Sp.GetService<SetupService>()?.Find("android-sdk")?.Status;
            // Only an Unsupported status blocks. A missing SetupService, an unknown "android-sdk"
            // entry or any other status leaves Add available.
            if (status is not SetupStatus.Unsupported unsupported) return null;
            // The first unmet prerequisite is the thing to FIX, and its Detail says what to do
            // to it; the Unsupported's own Reason is the fallback for when no prerequisite is unmet.
            return unsupported.Unmet.FirstOrDefault()?.Detail ?? unsupported.Reason;
        }
    }

    /// <summary>Whether the chosen shape can't be added here at all — iOS simulators off a Mac,
    /// or an emulator whose setup is unsupported. Hides the Add button.</summary>
    private bool Blocked => _iosBlockedOnWindows || EmulatorBlockedReason is not null;

    protected override async Task OnInitializedAsync()
    {
        // This is read once per component instance. It gates whether the cloud machine card
        // appears under Advanced setups.
        _idpAllowed = BridaVanEmployee.Is((await AuthState.GetAuthenticationStateAsync()).User);
    }

    private string NamePlaceholder() => _kind switch
    {
        ProfileKind.WebBrowser => "e.g. Staging web app",
        // A new phone falls back to its model name, so an empty name is a real answer there.
        ProfileKind.AndroidDevice when !IsEdit => "Leave empty to use the phone's model name",
        ProfileKind.AndroidEmulator => "e.g. Pixel 8",
        ProfileKind.IosSimulator or ProfileKind.Companion => "e.g. iPhone 15",
        _ => "e.g. Remote bench 01",
    };

    /// <summary>
    /// This must agree with ChoiceOf, so that an edited profile opens the same editor its card
    /// would pick.
    /// </summary>
    private static ProfileKind KindOf(Profile p) => p switch
    {
        DeviceProfile { Client: AgentOSClientSpec } d when d.Provision is null => ProfileKind.AgentOs,
        DeviceProfile { Client: AgentOSClientSpec } => ProfileKind.RemoteVm,
        DeviceProfile { Client: WebClientSpec } => ProfileKind.WebBrowser,
        EnvironmentProfile => ProfileKind.Environment,
        DeviceProfile { Client: CompanionClientSpec } => ProfileKind.Companion,
        _ => MobileKindOf(p),
    };

    private static ProfileKind MobileKindOf(Profile p) => p switch
    {
        // The Ios/IosSimulator split mirrors the Android one: a profile without provisioning
        // versus one that is provisioned — a virtual device.
        DeviceProfile { Client: IosClientSpec, Provision: null } => ProfileKind.Ios,
        DeviceProfile { Client: IosClientSpec } => ProfileKind.IosSimulator,
        DeviceProfile { Client: AndroidClientSpec, Provision: null } => ProfileKind.AndroidDevice,
        DeviceProfile { Client: AndroidClientSpec } => ProfileKind.AndroidEmulator,
        _ => ProfileKind.AgentOs,
    };

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus the overlay only on the transition from closed → open, not on every
        // render while it's open (a repeat focus would be noise) nor on the very first
        // render when the dialog starts closed.
        if (Open && !_overlayFocused)
        {
            // The flag is set before the await. A render that lands while focus is in flight then
            // won't focus a second time.
            _overlayFocused = true;
            await _overlay.FocusAsync();
        }
        else if (!Open)
        {
            // Clearing the flag on close lets the next open focus again.
            _overlayFocused = false;
        }
    }

    protected override void OnParametersSet()
    {
        // Reset only on the closed → open edge. Parameters are set on every parent render while
        // open, and resetting then would wipe what the user typed.
        if (Open && !_wasOpen)
        {
            ResetForOpen();
        }
        // This must run after the check above, so the next call compares against this call's Open.
        _wasOpen = Open;
    }

    /// <summary>
    /// WHENEVER the dialog opens (new device or edit) — including reopening after a previous
    /// edit. Purely a declaration read: it decides the editor's shape and pre-fills the
    /// name/description/prompt, so it must run no I/O of any kind.
    /// </summary>
    private void ResetForOpen()
    {
        // Initial is null for a new profile. KindOf and ChoiceOf then fall through to AgentOs and
        // ThisComputer, and PickAsync overwrites both.
        _kind = KindOf(Initial);
        _choice = ChoiceOf(Initial);
        // Edits open straight on the form, because the kind is fixed by the existing profile.
        _step = IsEdit ? Step.Configure : Step.Choose;
        // When editing an advanced kind, the advanced list starts expanded, so Back shows the card
        // that matches the profile.
        _showAdvanced = IsEdit && AdvancedChoices.Contains(_choice);
        _name = Initial?.Name ?? "";
        // An empty _prefilledName means the loaded name counts as user-typed, so picking a card
        // never overwrites an edited profile's name.
        _prefilledName = "";
        _description = Initial?.Description ?? "";
        _devicePrompt = Initial?.DevicePrompt ?? "";
        _error = null;
        _submitting = false;
    }

    private async Task SubmitAsync()
    {
        // Only the first submit proceeds until OnSubmit finishes. A failure resets the flag, and
        // success closes the dialog.
        if (_submitting)
        {
            return; // Guard against double-clicks before the async call returns
        }

        // _name can be set to null by the binder, hence the null coalesce before Trim.
        var name = (_name ?? "").Trim();
        if (string.IsNullOrEmpty(name))
        {
            _error = "Name is required.";
            return;
        }

        // An edit keeps its id forever (its runs are keyed by it); a new profile derives one
        // from the name — there is no id input, so a new profile can never mint an id no human
        // can address. Name two profiles alike and the second one is rejected here.
        var id = Initial?.Id ?? ProfileNaming.Slugify(name);
        // Only new profiles are checked. An edit's own id is normally in ExistingIds and must not
        // reject itself.
        if (!IsEdit && ExistingIds.Contains(id))
        {
            _error = $"A profile with id '{id}' already exists. Pick a different name.";
            return;
        }

        if (_editor is null)
        {
            _error = "Pick a profile type."; // shouldn't happen — the Configure step only renders with an editor
            return;
        }
        // The editor either returns an Error, shown in place, or a Profile that carries the id and
        // name passed here.
        var result = _editor.Build(id, name, _description, _devicePrompt);
        if (result.Error is not null)
        {
            _error = result.Error;
            return;
        }

        // A submit that throws reports into the dialog's own _error line rather than escaping
        // into Blazor's unhandled-exception path and unmounting the UI.
        _submitting = true;
        try
        {
            await OnSubmit.InvokeAsync(result.Profile);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _error = ex.Message;
            _submitting = false;
            return;
        }
        // The dialog closes only after OnSubmit completed without throwing. On a tolerated
        // exception it stays open with the message.
        await OpenChanged.InvokeAsync(false);
    }

    /// <summary>
    /// The detected phone arrived as a FINISHED profile (no editor returned its build result —
    /// its id, name and spec were all computed from the device itself): save it and close, on
    /// the exact path Add uses. Parallels the simulator-adopt path below.
    /// </summary>
    private async Task AddDetectedPhoneAsync(AdbDeviceInfo device)
    {
        if (_submitting)
        {
            return;
        }
        _error = null;
        // The factory receives ExistingIds so the id it derives from the device can avoid taken
        // ones. It also receives the typed name, which may be empty, since an unnamed phone takes
        // its model name.
        var profile = AndroidProfileFactory.FromAdbDevice(
            device, ExistingIds, _name, _description, _devicePrompt);
        _submitting = true;
        try
        {
            await OnSubmit.InvokeAsync(profile);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _error = ex.Message;
            _submitting = false;
            return;
        }
        await OpenChanged.InvokeAsync(false);
    }

    /// <summary>
    /// An EXISTING simulator picked from the list: adopt it as a discovered device. It arrives
    /// as a finished profile, so the dialog's free-typed name and description don't apply to it.
    /// </summary>
    private async Task AdoptSimulatorAsync(InstanceCandidate simulator)
    {
        if (_submitting)
        {
            return;
        }
        _error = null;
        // The service is optional in the container. When it is absent the adopt path reports an
        // error instead of throwing.
        var service = Sp.GetService<MaterializationService>();
        if (service is null)
        {
            _error = "Simulators cannot be added in this app.";
            return;
        }
        _submitting = true;
        try
        {
            // The service calls the supplied callback with the finished profile, so saving goes
            // through the same OnSubmit the Add button uses.
            await service.AddDiscoveredDeviceAsync(
                simulator,
                SimulatorProfileId(simulator.Name, ExistingIds),
                profile => OnSubmit.InvokeAsync(profile));
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _error = ex.Message;
            _submitting = false;
            return;
        }
        await OpenChanged.InvokeAsync(false);
    }

    /// <summary>
    /// Profile id for an adopted simulator: "ios-" plus the slug of its name ("iPhone 15" →
    /// "ios-iphone-15"), with a numeric suffix only when that catalogue id is already taken.
    /// </summary>
    internal static string SimulatorProfileId(string name, IReadOnlyCollection<string> taken)
    {
        // Every non-letter/digit becomes its own '-', and runs are not collapsed. Only the ends
        // are trimmed: "iPhone (2)" gives "iphone--2". A name with no letters or digits leaves an
        // empty slug.
        var slug = new string(name.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');
        // An empty slug falls back to the bare "ios" so the id never ends in "ios-".
        var baseId = slug.Length > 0 ? "ios-" + slug : "ios";
        if (!taken.Contains(baseId))
        {
            return baseId;
        }

        // Range(2, taken.Count + 1) yields Count + 1 candidates, and at most Count of them can be
        // taken, so First always finds a free id. For example, with taken = {"ios-iphone-15",
        // "ios-iphone-15-2"}, the candidates are -2, -3 and -4, and the result is
        // "ios-iphone-15-3".
        return Enumerable.Range(2, taken.Count + 1)
            .Select(n => $"{baseId}-{n}")
            .First(id => !taken.Contains(id));
    }

    private async Task HandleCancelAsync() => await OpenChanged.InvokeAsync(false);

    private async Task HandleBackdropClickAsync() => await OpenChanged.InvokeAsync(false);

    private string DialogTitle => IsEdit
        ? "Edit device"
        : _step == Step.Choose ? "What should the agent control?" : ChoiceTitle(_choice);

    [Inject] private IServiceProvider Sp { get; set; }

    [Inject] private AuthenticationStateProvider AuthState { get; set; }

    // ----- rendering -----------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders while closed, so _overlay is only valid after an open render.
        if (!Open)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "absolute inset-0 z-50 flex flex-col bg-background");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "tabindex", "-1");
        // Escape closes the dialog the same way as the close button, with no confirmation and
        // nothing saved.
        builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async e =>
        {
            if (e.Key == "Escape")
            {
                await HandleBackdropClickAsync();
            }
        }));
        // FocusAsync in OnAfterRenderAsync targets this captured element. Focus on the overlay
        // lets the keydown handler catch Escape.
        builder.AddElementReferenceCapture(6, element => _overlay = element);
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "w-full flex-1 min-h-0 flex flex-col px-8");
        RenderHeader(builder, 9);
        RenderForm(builder, 10);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        // Each helper opens a region, so its sequence numbers restart at 0 without clashing with
        // the caller's.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "py-4 border-b flex items-center gap-2 shrink-0");
        if (_step == Step.Configure && !IsEdit)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "text-muted-foreground hover:text-foreground -ml-1 p-1 rounded");
            builder.AddAttribute(5, "title", "Back to device type");
            builder.AddAttribute(6, "aria-label", "Back");
            // Going back keeps _name and _kind. Picking a card again re-derives the kind and keeps
            // a user-typed name.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _step = Step.Choose; }));
            RenderIcon(builder, 8, "arrow-left", 15);
            builder.CloseElement();
        }
        RenderIcon(builder, 9, IsEdit ? "pencil" : "plus", 16, "text-muted-foreground");
        builder.OpenElement(10, "h2");
        builder.AddAttribute(11, "class", "text-base font-semibold");
        builder.AddContent(12, DialogTitle);
        builder.CloseElement();
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "ml-auto text-muted-foreground hover:text-foreground p-1 rounded");
        builder.AddAttribute(16, "title", "Close");
        builder.AddAttribute(17, "aria-label", "Close");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBackdropClickAsync));
        RenderIcon(builder, 19, "x", 16);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderForm(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
        // Without preventDefault the browser would also submit the form itself. Enter and the
        // Submit button both route only through SubmitAsync.
        builder.AddEventPreventDefaultAttribute(2, "onsubmit", true);
        builder.AddAttribute(3, "class", "flex flex-col flex-1");
        builder.AddAttribute(4, "style", "min-height: 0");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "py-6 space-y-4 flex-1");
        builder.AddAttribute(7, "style", "overflow-y: auto; min-height: 0");

        // The notice renders above both the choice cards and the form, so it shows on either step.
        var notice = Notice;
        if (!string.IsNullOrEmpty(notice))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "bridavan-info-panel flex items-start gap-2 rounded-md px-3 py-2 text-xs");
            RenderIcon(builder, 10, "info", 13, "bridavan-info-icon shrink-0 mt-0.5");
            builder.OpenElement(11, "span");
            builder.AddContent(12, notice);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "grid grid-cols-2 gap-3");
        if (_step == Step.Choose)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "col-span-2 flex flex-col gap-2");
            foreach (var choice in PrimaryChoices)
            {
                // Every card shares sequence 17. RenderChoiceCard opens its own region, so the
                // frames inside stay distinct.
                RenderChoiceCard(builder, 17, choice);
            }
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "mt-1 flex items-center gap-1.5 text-xs text-muted-foreground hover:text-foreground");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAdvanced = !_showAdvanced; }));
            RenderIcon(builder, 22, _showAdvanced ? "chevron-down" : "chevron-right", 13);
            builder.AddContent(23, "Advanced setups");
            builder.CloseElement();
            if (_showAdvanced)
            {
                // The cloud machine card only shows when _idpAllowed. The other advanced cards
                // always show once expanded.
                foreach (var choice in AdvancedChoices.Where(c => c != Choice.RemoteVm || _idpAllowed))
                {
                    RenderChoiceCard(builder, 24, choice);
                }
            }
            builder.CloseElement();
        }
        else if (_iosBlockedOnWindows)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "col-span-2 flex items-start gap-2.5 rounded-md border border-dashed border-amber-300 bg-amber-50 px-3 py-2.5 text-xs text-amber-800");
            RenderIcon(builder, 27, "monitor", 14, "shrink-0 mt-0.5");
            builder.AddMarkupContent(28,
                "<span>iOS simulators can only be provisioned on <span class=\"font-medium\">macOS</span> "
                + "(they use Xcode's <span class=\"font-mono\">simctl</span> and "
                + "<span class=\"font-mono\">idb_companion</span>, which don't run on Windows). "
                + "Add this profile on a Mac — or use the "
                + "<span class=\"font-medium\">iOS simulator</span> type to connect to an "
                + "<span class=\"font-mono\">idb_companion</span> running on a remote Mac.</span>");
            builder.CloseElement();
        }
        else if (EmulatorBlockedReason is { } reason)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "col-span-2 flex items-start gap-2.5 rounded-md border border-dashed border-amber-300 bg-amber-50 px-3 py-2.5 text-xs text-amber-800");
            RenderIcon(builder, 31, "smartphone", 14, "shrink-0 mt-0.5");
            builder.OpenElement(32, "span");
            builder.AddContent(33, reason);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            RenderFields(builder, 34);
            RenderEditor(builder, 35);
        }
        builder.CloseElement();

        // Errors from validation, Build or a tolerated submit exception all surface in this single
        // line.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "text-xs text-rose-600 px-1");
            builder.AddContent(38, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        RenderFooter(builder, 39);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderChoiceCard(RenderTreeBuilder builder, int sequence, Choice choice)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", ChoiceCardClass());
        // The handler comes from _loop keyed by the choice, so each card keeps one stable delegate
        // across renders.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<Choice>(choice, PickAsync)));
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "inline-flex h-9 w-9 shrink-0 items-center justify-center rounded-md bg-muted/50 border");
        RenderIcon(builder, 6, ChoiceIcon(choice), 16, "text-muted-foreground");
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "flex flex-col items-start text-left min-w-0 flex-1");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "text-sm font-medium leading-tight");
        builder.AddContent(11, ChoiceTitle(choice));
        builder.CloseElement();
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "text-xs text-muted-foreground leading-snug");
        builder.AddContent(14, ChoiceBlurb(choice));
        builder.CloseElement();
        builder.CloseElement();
        RenderIcon(builder, 15, "chevron-right", 15, "text-muted-foreground shrink-0");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderFields(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "flex flex-col gap-1 col-span-2");
        builder.AddMarkupContent(2, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Name</span>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "placeholder", NamePlaceholder());
        builder.AddAttribute(5, "class", "block w-full h-9 px-3 py-1 text-sm border border-input rounded-md bg-background outline-none focus:border-ring focus:ring-2 focus:ring-ring/20");
        builder.AddAttribute(6, "value", BindConverter.FormatValue(_name));
        builder.AddAttribute(7, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "flex flex-col gap-1 col-span-2");
        builder.AddMarkupContent(10, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Description <span class=\"opacity-60 normal-case\">(optional)</span></span>");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "placeholder", "Short blurb for pickers");
        builder.AddAttribute(13, "class", "block w-full h-9 px-3 py-1 text-sm border border-input rounded-md bg-background outline-none focus:border-ring focus:ring-2 focus:ring-ring/20");
        builder.AddAttribute(14, "value", BindConverter.FormatValue(_description));
        builder.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _description = value, _description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "class", "flex flex-col gap-1 col-span-2");
        builder.AddMarkupContent(18, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Prompt <span class=\"opacity-60 normal-case\">(optional)</span></span>");
        builder.OpenElement(19, "textarea");
        builder.AddAttribute(20, "rows", "3");
        builder.AddAttribute(21, "class", "w-full px-2.5 py-2 text-sm border border-input rounded-md bg-background text-foreground outline-none focus:border-ring focus:ring-2 focus:ring-ring/20 transition-colors resize-y");
        builder.AddAttribute(22, "placeholder", "Anything extra the agent should know (e.g. always run on display 1, app quirks). Leave blank to use the defaults.");
        builder.AddAttribute(23, "value", BindConverter.FormatValue(_devicePrompt));
        // The prompt binds on change (blur), unlike the name and description, which bind on every
        // input event.
        builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _devicePrompt = value, _devicePrompt));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(25, "<span class=\"text-[11px] text-muted-foreground normal-case tracking-normal font-normal\">Optional. The operating system and displays are detected automatically at run time — this is only for extra hints. Stored in devices.json.</span>");
        builder.CloseElement();

        builder.CloseRegion();
    }

    private void RenderEditor(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        switch (_kind)
        {
            case ProfileKind.AgentOs:
                // Only the ThisComputer card marks the AgentOS editor as local. Another computer
                // passes false, and no other editor gets Local at all.
                RenderProfileEditor<AgentOsProfileEditor>(builder, 0, _choice == Choice.ThisComputer);
                break;
            case ProfileKind.WebBrowser:
                RenderProfileEditor<WebBrowserProfileEditor>(builder, 1);
                break;
            case ProfileKind.Environment:
                RenderProfileEditor<EnvironmentProfileEditor>(builder, 2);
                break;
            case ProfileKind.Ios:
                RenderProfileEditor<IosManualProfileEditor>(builder, 3);
                break;
            case ProfileKind.AndroidEmulator:
                RenderProfileEditor<AndroidEmulatorProfileEditor>(builder, 4);
                break;
            // This guarded case must stay above the plain AndroidDevice case. Otherwise an edit
            // would get the connect panel instead of the editor.
            case ProfileKind.AndroidDevice when IsEdit:
                RenderProfileEditor<AndroidDeviceProfileEditor>(builder, 5);
                break;
            // A new Android phone gets the connect panel rather than an editor. The panel hands
            // back a detected device, so _editor is not set by this branch.
            case ProfileKind.AndroidDevice:
                builder.OpenComponent<AndroidConnectPanel>(6);
                builder.AddComponentParameter(7, "OnAdd", EventCallback.Factory.Create<AdbDeviceInfo>(this, AddDetectedPhoneAsync));
                builder.CloseComponent();
                break;
            case ProfileKind.IosSimulator:
                if (!IsEdit)
                {
                    builder.OpenComponent<IosExistingSimulatorsPanel>(8);
                    builder.AddComponentParameter(9, "OnPick", EventCallback.Factory.Create<InstanceCandidate>(this, AdoptSimulatorAsync));
                    builder.AddComponentParameter(10, "Busy", _submitting);
                    builder.CloseComponent();
                }
                // The manual simulator editor renders even under the existing-simulators panel.
                // The user can adopt one from the list or fill the form, and edits get the form
                // alone.
                RenderProfileEditor<IosSimulatorProfileEditor>(builder, 11);
                break;
            case ProfileKind.RemoteVm:
                RenderProfileEditor<RemoteVmProfileEditor>(builder, 12);
                break;
            case ProfileKind.Companion:
                RenderProfileEditor<CompanionProfileEditor>(builder, 13);
                break;
        }
        builder.CloseRegion();
    }

    private void RenderProfileEditor<TEditor>(RenderTreeBuilder builder, int sequence, bool? local = null)
        where TEditor : ProfileEditorBase, IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TEditor>(0);
        builder.AddComponentParameter(1, "Initial", Initial);
        // The Name is passed on every render, because the name input binds per keystroke and
        // editors see it live.
        builder.AddComponentParameter(2, "Name", _name);
        // Local is added only when given, because editors other than AgentOS receive no such
        // parameter.
        if (local is bool isLocal)
        {
            builder.AddComponentParameter(3, "Local", isLocal);
        }
        // SubmitAsync builds through this reference. Whichever editor rendered last is the one Add
        // or Save uses.
        builder.AddComponentReferenceCapture(4, component => _editor = (TEditor)component);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderFooter(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "py-4 border-t flex items-center justify-end gap-2 shrink-0");

        builder.OpenComponent<BbButton>(2);
        builder.AddComponentParameter(3, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(4, "Size", ButtonSize.Small);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancelAsync));
        builder.AddComponentParameter(6, "Type", ButtonType.Button);
        // When blocked there is nothing to cancel, so the same button reads "Close".
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, Blocked ? "Close" : "Cancel")));
        builder.CloseComponent();

        // No Add button on the choose step or when blocked. It is also hidden for a new Android
        // phone, because the connect panel saves the device itself through AddDetectedPhoneAsync.
        if (!Blocked && _step == Step.Configure && !PicksDetectedPhone)
        {
            builder.OpenComponent<BbButton>(8);
            builder.AddComponentParameter(9, "Variant", ButtonVariant.Default);
            builder.AddComponentParameter(10, "Size", ButtonSize.Small);
            builder.AddComponentParameter(11, "Disabled", _submitting);
            builder.AddComponentParameter(12, "Type", ButtonType.Submit);
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(content =>
            {
                RenderIcon(content, 0, "check", 13, "mr-1.5");
                content.AddContent(1, IsEdit ? "Save" : "Add device");
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size, string cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
