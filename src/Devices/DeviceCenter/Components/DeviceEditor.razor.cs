using System.Security.Claims;
using System.Text.Json;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Materialization.Adb;
using BridaVan.Devices.Services;
using BridaVan.Shared;
using BridaVan.Shared.Auth;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Devices.DeviceCenter.Components;

public class DeviceEditor : ComponentBase
{
    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    [Parameter]
    public Declarations.Profile? Initial { get; set; }

    [Parameter]
    public IReadOnlyCollection<string> ExistingIds { get; set; } = [];

    /// <summary>A message shown as an alert above the editor's fields when set.</summary>
    [Parameter]
    public string? Notice { get; set; }

    [Parameter]
    public EventCallback<Declarations.Profile> OnSubmit { get; set; }

    [Inject]
    private IServiceProvider Sp { get; set; } = default!;

    [Inject]
    private AuthenticationStateProvider AuthState { get; set; } = default!;

    private readonly LoopHandlers _loop = new();

    /// <summary>"What should the agent control?", the page's first step. A user picks what they
    /// are testing on and never reads a profile kind.</summary>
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
        RemoteVm
    }

    /// <summary>The kind of profile the editor builds.</summary>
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
        Companion
    }

    private enum Step
    {
        Choose,
        Configure
    }

    /// <summary>The kinds a guided user picks between, in order.</summary>
    private static readonly Choice[] PrimaryChoices =
        [Choice.ThisComputer, Choice.AnotherComputer, Choice.WebBrowser, Choice.Android, Choice.AndroidEmulator, Choice.Iphone];

    /// <summary>Kept behind "Advanced setups": a multi-device group, the Remote Companion
    /// Controller bridge, or a hosted machine.</summary>
    private static readonly Choice[] AdvancedChoices = [Choice.Environment, Choice.Companion, Choice.RemoteVm];

    private static string ChoiceTitle(Choice c) => c switch
    {
        Choice.ThisComputer => "This computer",
        Choice.AnotherComputer => "Another computer",
        Choice.WebBrowser => "A web browser",
        Choice.Android => "An Android device",
        Choice.AndroidEmulator => "An Android emulator",
        Choice.Iphone => "An iPhone",
        Choice.Environment => "Multiple devices",
        Choice.Companion => "A device via Remote Companion Controller",
        _ => "An BridaVan cloud machine"
    };

    private static string ChoiceBlurb(Choice c) => c switch
    {
        Choice.ThisComputer => "The machine you're using right now.",
        Choice.AnotherComputer => "A PC or Mac reachable over your network.",
        Choice.WebBrowser => "A browser this app starts and drives locally.",
        Choice.Android => "A phone or tablet connected by USB or over Wi-Fi.",
        Choice.AndroidEmulator => """A virtual Android device this app creates on this machine.""",
        Choice.Iphone => IphoneBlurb(),
        Choice.Environment => "One run that drives several of your devices, such as two computers.",
        Choice.Companion => "Requires an BridaVan Companion device.",
        _ => "A virtual machine hosted by BridaVan."
    };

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
        Choice.Companion => "monitor-smartphone",
        _ => "server"
    };

    /// <summary>The kind behind a guided pick. Defaults are decided here, not by the user: "This
    /// computer" is AgentOS on loopback, which the connection editor offers.</summary>
    private static ProfileKind KindFor(Choice c) => c switch
    {
        Choice.ThisComputer or Choice.AnotherComputer => ProfileKind.AgentOs,
        Choice.WebBrowser => ProfileKind.WebBrowser,
        Choice.Environment => ProfileKind.Environment,
        Choice.RemoteVm => ProfileKind.RemoteVm,
        Choice.Companion => ProfileKind.Companion,
        _ => MobileKindFor(c)
    };

    private static ProfileKind MobileKindFor(Choice c) => c switch
    {
        Choice.Android => ProfileKind.AndroidDevice,
        Choice.AndroidEmulator => ProfileKind.AndroidEmulator,
        _ => OperatingSystem.IsMacOS() ? ProfileKind.IosSimulator : ProfileKind.Ios
    };

    /// <summary>The card an existing profile edits under: kind plus how it connects.</summary>
    private static Choice ChoiceOf(Declarations.Profile p)
    {
        if (p is DeviceProfile d)
        {
            return d.Client switch
            {
                AgentOSClientSpec when d.Provision is not null => Choice.RemoteVm,
                AgentOSClientSpec ag when ag.IsLoopback => Choice.ThisComputer,
                AgentOSClientSpec => Choice.AnotherComputer,
                WebClientSpec => Choice.WebBrowser,
                IosClientSpec => Choice.Iphone,
                CompanionClientSpec => Choice.Companion,
                AndroidClientSpec when d.Provision is not null => Choice.AndroidEmulator,
                AndroidClientSpec => Choice.Android,
                _ => Choice.ThisComputer
            };
        }
        return p is EnvironmentProfile ? Choice.Environment : Choice.ThisComputer;
    }

    /// <summary>Step two: a name, then that kind's own fields. The name is prefilled with the
    /// pick's title, except for an Android device, whose name the phone supplies.</summary>
    private Task PickAsync(Choice choice)
    {
        _choice = choice;
        _kind = KindFor(choice);
        _error = null;
        // Prefill the name when the pick makes one obvious; never overwrite what the user typed
        // or an edit loaded. An Android device's name stays blank so the phone's model fills it in.
        if (string.IsNullOrWhiteSpace(_name) || _name == _prefilledName)
        {
            // An Android device gets an empty prefill, which also records that nothing was
            // suggested.
            _prefilledName = choice is Choice.Android ? "" : ChoiceTitle(choice);
            _name = _prefilledName;
        }
        _step = Step.Configure;
        return Task.CompletedTask;
    }

    // ---- edit state ------------------------------------------------------------

    private Step _step;
    private Choice _choice;
    private bool _showAdvanced;
    private ProfileKind _kind;
    private string _name = "";
    private string _prefilledName = "";
    private string _description = "";
    private string _devicePrompt = "";
    private string? _error;
    private bool _submitting;
    private bool _idpAllowed;
    private ProfileEditorBase? _editor;

    private bool IsEdit => Initial is not null;

    /// <summary>iOS simulators need a Mac; elsewhere that is a state to explain rather than an
    /// option to fill in.</summary>
    private bool _iosBlockedOnWindows => _kind == ProfileKind.IosSimulator && !OperatingSystem.IsMacOS();

    /// <summary>Why this device cannot be created here. Kept as a reason, not a flag, because a
    /// reader must learn what is missing and how to get it.</summary>
    private string? EmulatorBlockedReason => IsEdit || _kind != ProfileKind.AndroidEmulator ? null
        : Sp.GetService<SetupService>()?.Find("android-sdk")?.Status
              is SetupStatus.Unsupported unsupported
                ? unsupported.Unmet.FirstOrDefault()?.Detail ?? unsupported.Reason
                : null;

    /// <summary>Why this PC cannot be driven itself, when the agent engine is missing.</summary>
    private string? ThisComputerUnavailable =>
        (Sp.GetService<SetupService>()?.Find("agentos")?.Status as SetupStatus.Unsupported)?.Unmet.FirstOrDefault()?.Detail
        ?? (Sp.GetService<SetupService>()?.Find("agentos")?.Status as SetupStatus.Unsupported)?.Reason;

    /// <summary>Why a choice is off, or <c>null</c> when it is on. Only "This computer" carries
    /// one: the other AgentOS cards do not install software, so they stay selectable.</summary>
    private string? UnavailableReason(Choice choice) => choice == Choice.ThisComputer ? ThisComputerUnavailable : null;

    /// <summary>
    /// A blocked kind shows the single-action step with an explanation instead of a form.
    /// </summary>
    private bool Blocked => _iosBlockedOnWindows || EmulatorBlockedReason is not null;

    /// <summary>Adding an Android phone asks what is plugged in, because a Profile hardcodes one
    /// serial and a name the user invented would be wrong for a different device.</summary>
    private bool PicksDetectedPhone => !IsEdit && _kind == ProfileKind.AndroidDevice;

    private string DialogTitle =>
        IsEdit ? "Edit device"
        : _step == Step.Choose ? "What should the agent control?"
        : ChoiceTitle(_choice);

    protected override async Task OnInitializedAsync()
        => _idpAllowed = BridaVanEmployee.Is(
            (await AuthState.GetAuthenticationStateAsync()).User);

    /// <summary>
    /// The Name field's placeholder, by what the fields below it describe. Blank names stay
    /// legal for an Android phone added from the detected list: it takes the phone's model name.
    /// </summary>
    private string NamePlaceholder() => _kind switch
    {
        ProfileKind.WebBrowser => "e.g. Staging web app",
        ProfileKind.AndroidDevice when !IsEdit => "Leave empty to use the phone's model name",
        ProfileKind.AndroidEmulator => "e.g. Pixel 8",
        ProfileKind.IosSimulator or ProfileKind.Companion => "e.g. iPhone 15",
        _ => "e.g. Remote bench 01"
    };

    /// <summary>Folder tabs of the configure step.</summary>
    private const string GeneralTab = "general";
    private const string ConnectionTab = "connection";
    private const string ProvisioningTab = "provisioning";
    private const string PromptTab = "prompt";
    private const string TimeoutsTab = "timeouts";

    /// <summary>The Name field, pointed at by its own error.</summary>
    private const string NameFieldId = "name";

    private static ProfileKind KindOf(Declarations.Profile p)
    {
        if (p is DeviceProfile d)
        {
            return d.Client switch
            {
                AgentOSClientSpec when d.Provision is not null => ProfileKind.RemoteVm,
                AgentOSClientSpec  => ProfileKind.AgentOs,
                WebClientSpec      => ProfileKind.WebBrowser,
                CompanionClientSpec => ProfileKind.Companion,
                _                  => MobileKindOf(p)
            };
        }
        // A profile that is neither a DeviceProfile nor an EnvironmentProfile edits as AgentOS,
        // matching ChoiceOf's fallback to "This computer".
        return p is EnvironmentProfile ? ProfileKind.Environment : ProfileKind.AgentOs;
    }

    private static ProfileKind MobileKindOf(Declarations.Profile p) => (p as DeviceProfile)?.Client switch
    {
        IosClientSpec when (p as DeviceProfile)!.Provision is not null => ProfileKind.IosSimulator,
        IosClientSpec => ProfileKind.Ios,
        AndroidClientSpec when (p as DeviceProfile)!.Provision is not null => ProfileKind.AndroidEmulator,
        AndroidClientSpec => ProfileKind.AndroidDevice,
        _ => ProfileKind.AgentOs
    };

    protected override void OnParametersSet()
    {
        // Reset at the moment the editor opens, not on every parameter pass, so a re-render
        // while it stays open keeps what the user entered.
        if (Open && !_wasOpen) ResetForOpen();
        _wasOpen = Open;
    }

    private void ResetForOpen()
    {
        // Clearing the baseline makes OnAfterRender capture a fresh one for the profile now being
        // opened.
        _baseline = null;
        _confirmDiscard = false;
        // Initial is dereferenced with the null-forgiving operator; both helpers take the
        // non-device fallback for a profile of any other type.
        _kind = KindOf(Initial!);
        _choice = ChoiceOf(Initial!);
        _step = IsEdit ? Step.Configure : Step.Choose;
        // The advanced list starts expanded when an edited profile belongs to it, so its card is
        // visible if the user goes back.
        _showAdvanced = IsEdit && AdvancedChoices.Contains(_choice);
        _name = Initial?.Name ?? "";
        _prefilledName = "";
        _description = Initial?.Description ?? "";
        _devicePrompt = Initial?.DevicePrompt ?? "";
        _error = null;
        _submitting = false;
    }

    private async Task<IReadOnlyList<EditorError>> SaveAsync()
    {
        _error = null;
        // A second save while one is in flight returns no errors and does nothing.
        if (_submitting) return [];
        var name = (_name ?? "").Trim();
        if (string.IsNullOrEmpty(name))
            return [new EditorError(GeneralTab, NameFieldId, "Name is required.")];

        // An edit keeps its existing id even when the name changes; only a new profile derives its
        // id from the name.
        var id = Initial?.Id ?? ProfileNaming.Slugify(name);
        // The duplicate check applies only to new profiles, since an edited profile's own id is
        // always among the existing ones.
        if (!IsEdit && ExistingIds.Contains(id))
            return [new EditorError(GeneralTab, NameFieldId, $"A profile with id '{id}' already exists. Pick a different name.")];

        if (_editor is null)
        {
            _error = "Pick a profile type.";
            return [];
        }

        // The kind editor reports its own validation failures through Error; they appear in the
        // footer rather than against a field.
        var built = _editor.Build(id, name, _description, _devicePrompt);
        if (built.Error is not null)
        {
            _error = built.Error;
            return [];
        }

        // Set before awaiting the callback so the Save button is disabled and a repeat click is
        // ignored until the submit finishes or fails.
        _submitting = true;
        try { await OnSubmit.InvokeAsync(built.Profile!); }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // Only exceptions the boundary tolerates are shown; the flag is cleared so the user
            // can correct and retry.
            _error = e.Message;
            _submitting = false;
            return [];
        }
        // The editor closes only after OnSubmit completed without throwing.
        await OpenChanged.InvokeAsync(false);
        return [];
    }

    private static Task<IReadOnlyList<EditorError>> NoSaveAsync()
        => Task.FromResult<IReadOnlyList<EditorError>>([]);

    private void BackToChoose()
    {
        _error = null;
        _step = Step.Choose;
    }

    // ---- the connection and provisioning tabs ---------------------------------

    /// <summary>The provisioned kinds are exactly those without connection fields.</summary>
    private bool HasProvisioningFields => !HasConnectionFields;

    /// <summary>A device this app creates has nothing to connect to until it starts, and the
    /// connection tab says so instead of rendering an empty card.</summary>
    private bool HasConnectionFields => _kind is not
        (ProfileKind.AndroidEmulator or ProfileKind.IosSimulator or ProfileKind.RemoteVm);

    // ---- confirm discard ---------------------------------------------------------

    /// <summary>Serialization of the profile that opened the editor; the de-dirty baseline.</summary>
    private string? _baseline;

    /// <summary>Whether the editor was open at the end of the previous parameters pass — the reset is
    /// for the moment it opens, not something to repeat while it stays open.</summary>
    private bool _wasOpen;

    private async Task HandleCancelAsync()
    {
        if (HasUnsavedChanges())
        {
            _confirmDiscard = true;
            return;
        }
        await OpenChanged.InvokeAsync(false);
    }

    private async Task DiscardConfirmedAsync()
    {
        _confirmDiscard = false;
        await OpenChanged.InvokeAsync(false);
    }

    private bool _confirmDiscard;

    /// <summary>
    /// True once the populated kind editor diverges from the Initial profile. A completely new
    /// profile (<see cref="Initial"/> null) counts as dirty as soon as a kind is selected — a
    /// half-filled "create" should still ask before being thrown away.
    /// </summary>
    public bool HasUnsavedChanges()
    {
        // Nothing to lose on the choose step or before a kind editor exists; during a submit the
        // editor is about to close on its own, so no confirmation is raised.
        if (_step != Step.Configure || _editor is null || _submitting) return false;
        // A new profile is dirty as soon as a kind editor is showing, whatever it holds.
        if (Initial is null) return true;
        // While the baseline is still missing, an edit counts as dirty, so cancelling before the
        // first capture asks rather than risks discarding.
        return _baseline is null || BuiltJson() != _baseline;
    }

    /// <summary>
    /// The profile the kind editor would build now, serialized for comparison with the baseline.
    /// </summary>
    private string? BuiltJson()
    {
        if (_editor is null || Initial is null) return null;
        // Built with the Initial id rather than a fresh slug, so renaming alone still differs only
        // by name and not by id.
        var profile = _editor.Build(Initial.Id, (_name ?? "").Trim(), _description, _devicePrompt).Profile;
        // Serialized as object so the runtime type's properties are written, not only those of the
        // declared base type.
        return profile is null ? null : JsonSerializer.Serialize<object>(profile);
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // The baseline is taken once, after the first render that has captured the kind editor, so
        // it is built the same way as every later comparison. Taking it before the editor exists
        // would leave nothing to compare against.
        if (_baseline is not null || !IsEdit || _step != Step.Configure || _editor is null) return;
        _baseline = BuiltJson();
    }

    private async Task AddDetectedPhoneAsync(AdbDeviceInfo device)
    {
        // Guards against a second add while the first is still being submitted.
        if (_submitting) return;

        _error = null;
        // The name, description and prompt typed on this step go to the factory; a blank name is
        // left for the factory to fill from the phone.
        var profile = AndroidProfileFactory.FromAdbDevice(device, ExistingIds, _name, _description, _devicePrompt);
        _submitting = true;
        try { await OnSubmit.InvokeAsync(profile); }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _error = e.Message;
            _submitting = false;
            return;
        }
        await OpenChanged.InvokeAsync(false);
    }

    // ---- adopted simulators -----------------------------------------------------------

    private async Task AdoptSimulatorAsync(InstanceCandidate simulator)
    {
        if (_submitting) return;

        _error = null;
        // The service is optional in the container, so GetService is used and a null result is
        // handled below.
        var materialization = Sp.GetService<MaterializationService>();
        // An editor is rendered even where nothing can write a profile, so this says why the
        // action is absent instead of requiring one.
        if (materialization is null)
        {
            _error = "Simulators cannot be added in this app.";
            return;
        }

        _submitting = true;
        try
        {
            // The simulator's profile is delivered through OnSubmit from inside the service, so a
            // throw from either surfaces in the catch below.
            await materialization.AddDiscoveredDeviceAsync(
                simulator, SimulatorProfileId(simulator.Name, ExistingIds),
                profile => OnSubmit.InvokeAsync(profile));
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _error = e.Message;
            _submitting = false;
            return;
        }
        await OpenChanged.InvokeAsync(false);
    }

    /// <summary>A free profile id for an adopted simulator: "ios-" and its slugged name,
    /// numbered when that id is taken.</summary>
    internal static string SimulatorProfileId(string name, IReadOnlyCollection<string> taken)
    {
        // Every character that is not a letter or digit becomes a dash, then leading and trailing
        // dashes are trimmed. "iPhone 15 Pro" gives "iphone-15-pro"; a name of only symbols gives
        // an empty slug, so the id falls back to "ios".
        var slug = new string(name.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');
        var baseId = slug.Length > 0 ? $"ios-{slug}" : "ios";
        if (!taken.Contains(baseId)) return baseId;
        // The range runs from 2 to taken.Count + 2, one more candidate than there are taken ids,
        // so at least one suffix is free and First never throws. With "ios-a" and "ios-a-2" taken,
        // the result is "ios-a-3".
        return Enumerable.Range(2, taken.Count + 1)
            .Select(n => $"{baseId}-{n}")
            .First(id => !taken.Contains(id));
    }

    // ---- rendering -------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Open)
        {
            // The step decides which fragment renders; the discard dialog is added regardless so
            // it can show over any step.
            if (_step == Step.Choose) builder.AddContent(0, ChooseStep);
            else if (Blocked || PicksDetectedPhone) builder.AddContent(1, SingleActionStep);
            else builder.AddContent(2, ConfigureStep);
        }
        // Rendered even when closed, so its own Open parameter controls visibility.
        builder.AddContent(3, DiscardDialog);
    }

    /// <summary>The first step: one row per choice, the advanced ones behind a disclosure.</summary>
    private RenderFragment ChooseStep => builder =>
    {
        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", "Devices");
        builder.AddComponentParameter(2, "Title", "What should the agent control?");
        builder.AddComponentParameter(3, "Description", "Pick what you are testing on. You name and configure it next.");
        builder.AddComponentParameter(4, "HasSave", false);
        builder.AddComponentParameter(5, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)NoSaveAsync);
        builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, HandleCancelAsync));
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(body =>
        {
            body.AddContent(0, NoticeAlert);
            body.OpenElement(1, "div");
            body.AddAttribute(2, "class", "flex flex-col gap-2 max-w-2xl");

            body.OpenComponent<ItemList>(3);
            body.AddComponentParameter(4, "AriaLabel", "What to control");
            body.AddComponentParameter(5, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var c in PrimaryChoices)
                    list.AddContent(0, ChoiceRow(c));
            }));
            body.CloseComponent();

            body.OpenComponent<Disclosure>(6);
            body.AddComponentParameter(7, "Label", "Advanced setups");
            body.AddComponentParameter(8, "Class", "mt-1");
            body.AddComponentParameter(9, "Open", _showAdvanced);
            body.AddComponentParameter(10, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => { _showAdvanced = value; }));
            body.AddComponentParameter(11, "ChildContent", (RenderFragment)(advanced =>
            {
                advanced.OpenComponent<ItemList>(0);
                advanced.AddComponentParameter(1, "AriaLabel", "Advanced setups");
                advanced.AddComponentParameter(2, "ChildContent", (RenderFragment)(list =>
                {
                    // The cloud machine choice is listed only when the signed-in user passes the
                    // employee check made at initialization.
                    foreach (var c in AdvancedChoices.Where(c => c != Choice.RemoteVm || _idpAllowed))
                        list.AddContent(0, ChoiceRow(c));
                }));
                advanced.CloseComponent();
            }));
            body.CloseComponent();

            body.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>A step with no form to save: a kind this computer cannot create, or an Android
    /// phone picked from what is plugged in.</summary>
    private RenderFragment SingleActionStep => builder =>
    {
        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", "Devices");
        builder.AddComponentParameter(2, "Title", DialogTitle);
        builder.AddComponentParameter(3, "HasSave", false);
        builder.AddComponentParameter(4, "CancelText", Blocked ? "Close" : "Cancel");
        builder.AddComponentParameter(5, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)NoSaveAsync);
        builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, HandleCancelAsync));
        builder.AddComponentParameter(7, "FooterNote", BackButton);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(body =>
        {
            body.AddContent(0, NoticeAlert);
            body.OpenElement(1, "div");
            body.AddAttribute(2, "class", "flex flex-col gap-4 max-w-2xl");
            // The iOS block is checked before the emulator one; when neither applies, the
            // phone-picking view is shown.
            if (_iosBlockedOnWindows)
            {
                body.AddContent(3, Alert(AlertVariant.Warning, "iOS simulators need a Mac", description =>
                    description.AddMarkupContent(0,
                        "They use Xcode's <span class=\"font-mono\">simctl</span> and " +
                        "<span class=\"font-mono\">idb_companion</span>, which don't run on Windows. " +
                        "Add this profile on a Mac — or use the " +
                        "<span class=\"font-medium\">iOS simulator</span> type to connect to an " +
                        "<span class=\"font-mono\">idb_companion</span> running on a remote Mac.")));
            }
            else if (EmulatorBlockedReason is { } emulatorBlocked)
            {
                body.AddContent(4, Alert(AlertVariant.Warning, "No emulator on this computer", Text(emulatorBlocked)));
            }
            else
            {
                body.AddContent(5, Tab(GeneralTab, "General", general =>
                {
                    general.OpenElement(0, "div");
                    general.AddAttribute(1, "class", "flex flex-col max-w-2xl");
                    general.AddContent(2, DeviceSection("Device", "How it is listed in Devices and in test plans.", fields =>
                    {
                        fields.OpenElement(0, "div");
                        fields.AddAttribute(1, "class", "grid grid-cols-2 gap-3");
                        fields.AddContent(2, NameField);
                        fields.AddContent(3, DescriptionField);
                        fields.CloseElement();
                    }));
                    general.AddContent(3, DeviceSection("Agent prompt", "What the agent should know about this phone.", fields =>
                    {
                        fields.OpenElement(0, "div");
                        fields.AddAttribute(1, "class", "grid grid-cols-2 gap-3");
                        fields.AddContent(2, PromptField);
                        fields.CloseElement();
                    }));
                    general.CloseElement();
                }));
                body.AddContent(6, Tab(ConnectionTab, "Connection", connection =>
                {
                    connection.OpenElement(0, "div");
                    connection.AddAttribute(1, "class", "max-w-2xl");
                    connection.OpenComponent<AndroidConnectPanel>(2);
                    connection.AddComponentParameter(3, "OnAdd", EventCallback.Factory.Create<AdbDeviceInfo>(this, AddDetectedPhoneAsync));
                    connection.CloseComponent();
                    connection.CloseElement();
                }));
            }
            if (!string.IsNullOrEmpty(_error))
                body.AddContent(7, Alert(AlertVariant.Destructive, null, Text(_error)));
            body.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>The form for the picked kind, in folder tabs.</summary>
    private RenderFragment ConfigureStep => builder =>
    {
        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", "Devices");
        builder.AddComponentParameter(2, "Title", DialogTitle);
        builder.AddComponentParameter(3, "SaveText", IsEdit ? "Save" : "Add device");
        builder.AddComponentParameter(4, "CanSave", !_submitting);
        builder.AddComponentParameter(5, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)SaveAsync);
        builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, HandleCancelAsync));
        builder.AddComponentParameter(7, "FooterNote", (RenderFragment)(footer =>
        {
            footer.OpenElement(0, "div");
            footer.AddAttribute(1, "class", "flex items-center gap-3 min-w-0");
            footer.AddContent(2, BackButton);
            if (!string.IsNullOrEmpty(_error))
            {
                footer.OpenElement(3, "span");
                footer.AddAttribute(4, "class", "text-xs text-destructive");
                footer.AddAttribute(5, "role", "alert");
                footer.AddContent(6, _error);
                footer.CloseElement();
            }
            footer.CloseElement();
        }));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(body =>
        {
            body.AddContent(0, Tab(GeneralTab, "General", general =>
            {
                general.OpenElement(0, "div");
                general.AddAttribute(1, "class", "flex flex-col gap-4 max-w-2xl");
                general.AddContent(2, NoticeAlert);
                general.OpenElement(3, "div");
                general.AddAttribute(4, "class", "grid grid-cols-2 gap-3");
                general.AddContent(5, NameField);
                general.AddContent(6, DescriptionField);
                general.CloseElement();
                general.CloseElement();
                general.AddContent(7, KindEditor);
            }));

            body.AddContent(1, Tab(ConnectionTab, "Connection", connection =>
            {
                if (HasConnectionFields)
                    connection.AddContent(0, Outlet("grid grid-cols-2 gap-3 max-w-2xl", "bridavan-device-editor-connection"));
                else
                    connection.AddContent(1, Empty("Nothing to connect to yet",
                        "BridaVan creates this device and connects to it when it starts. Set it up under Provisioning."));
            }));

            body.AddContent(2, Tab(ProvisioningTab, "Provisioning", provisioning =>
            {
                // Only a new iOS simulator offers existing simulators to adopt; edits and other
                // kinds skip the panel.
                var newSimulator = !IsEdit && _kind == ProfileKind.IosSimulator;
                provisioning.OpenElement(0, "div");
                provisioning.AddAttribute(1, "class", "flex flex-col gap-4 max-w-2xl");
                if (newSimulator)
                {
                    provisioning.OpenComponent<IosExistingSimulatorsPanel>(2);
                    provisioning.AddComponentParameter(3, "OnPick", EventCallback.Factory.Create<InstanceCandidate>(this, AdoptSimulatorAsync));
                    provisioning.AddComponentParameter(4, "Busy", _submitting);
                    provisioning.CloseComponent();
                }
                // A new simulator wraps the provisioning fields in a section that separates
                // creating one from adopting one.
                if (HasProvisioningFields && newSimulator)
                    provisioning.AddContent(5, DeviceSection("Create a new simulator", "BridaVan creates it with Xcode when the device first starts.",
                        Outlet("grid grid-cols-2 gap-3", "bridavan-device-editor-provisioning")));
                else if (HasProvisioningFields)
                    provisioning.AddContent(6, Outlet("grid grid-cols-2 gap-3", "bridavan-device-editor-provisioning"));
                else
                    provisioning.AddContent(7, Empty("BridaVan does not create this device",
                        "It connects to a device that already runs. Set the address under Connection."));
                provisioning.CloseElement();
            }));

            body.AddContent(3, Tab(PromptTab, "Agent prompt", prompt =>
            {
                prompt.OpenElement(0, "div");
                prompt.AddAttribute(1, "class", "grid grid-cols-2 gap-3 max-w-2xl");
                prompt.AddContent(2, PromptField);
                prompt.CloseElement();
            }));

            body.AddContent(4, Tab(TimeoutsTab, "Timeouts", timeouts =>
            {
                // An environment has no timeout section; other kinds fill this grid through the
                // named section outlet.
                if (_kind == ProfileKind.Environment)
                    timeouts.AddContent(0, Empty("No timeouts of its own",
                        "A group of devices waits as long as each of its devices does."));
                else
                    timeouts.AddContent(1, Outlet("grid grid-cols-2 gap-3 max-w-2xl", "bridavan-device-editor-timeouts"));
            }));
        }));
        builder.CloseComponent();
    };

    private RenderFragment DiscardDialog => builder =>
    {
        builder.OpenComponent<ConfirmDialog>(0);
        builder.AddComponentParameter(1, "Open", _confirmDiscard);
        builder.AddComponentParameter(2, "Title", IsEdit ? "Discard your changes to " + Initial?.Name + "?" : "Discard the new device?");
        builder.AddComponentParameter(3, "Description", IsEdit ? "The device keeps what it had before you opened it." : "Nothing is added to the project.");
        builder.AddComponentParameter(4, "ConfirmText", "Discard");
        builder.AddComponentParameter(5, "CancelText", "Keep editing");
        builder.AddComponentParameter(6, "Destructive", true);
        builder.AddComponentParameter(7, "Irreversible", true);
        builder.AddComponentParameter(8, "OnConfirm", EventCallback.Factory.Create(this, DiscardConfirmedAsync));
        builder.AddComponentParameter(9, "OnCancel", EventCallback.Factory.Create(this, () => { _confirmDiscard = false; }));
        builder.CloseComponent();
    };

    /// <summary>Back to the first step; only a new device has one.</summary>
    private RenderFragment BackButton => builder =>
    {
        // An edit cannot change its kind, so it has no back step.
        if (IsEdit) return;
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(2, "aria-label", "Back");
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToChoose));
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(0);
            content.AddComponentParameter(1, "Name", "arrow-left");
            content.AddComponentParameter(2, "Size", 14);
            content.CloseComponent();
            content.AddContent(3, "Device type");
        }));
        builder.CloseComponent();
    };

    private RenderFragment? NoticeAlert
    {
        get
        {
            var notice = Notice;
            if (string.IsNullOrEmpty(notice)) return null;
            return Alert(AlertVariant.Info, null, Text(notice));
        }
    }

    private RenderFragment ChoiceRow(Choice choice) => builder =>
    {
        // A reason for being unavailable replaces the blurb and disables both the row and its
        // button.
        var unavailable = UnavailableReason(choice);
        builder.OpenComponent<ItemRow>(0);
        builder.AddComponentParameter(1, "Title", ChoiceTitle(choice));
        builder.AddComponentParameter(2, "Subtitle", unavailable ?? ChoiceBlurb(choice));
        builder.AddComponentParameter(3, "Icon", ChoiceIcon(choice));
        builder.AddComponentParameter(4, "Disabled", unavailable is not null);
        // The handler comes from the loop helper keyed on the choice, so each row picks its own
        // choice.
        builder.AddComponentParameter(5, "OnSelect", EventCallback.Factory.Create(this, _loop.For(choice, PickAsync)));
        builder.AddComponentParameter(6, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<BbButton>(0);
            actions.AddComponentParameter(1, "Variant", ButtonVariant.Ghost);
            actions.AddComponentParameter(2, "Size", ButtonSize.IconSmall);
            actions.AddComponentParameter(3, "AriaLabel", "Pick " + ChoiceTitle(choice));
            actions.AddComponentParameter(4, "Disabled", unavailable is not null);
            actions.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(choice, PickAsync)));
            actions.AddComponentParameter(6, "ChildContent", (RenderFragment)(icon =>
            {
                icon.OpenComponent<LucideIcon>(0);
                icon.AddComponentParameter(1, "Name", "chevron-right");
                icon.AddComponentParameter(2, "Size", 15);
                icon.CloseComponent();
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private RenderFragment NameField => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddComponentParameter(1, "Class", "col-span-2");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(@field =>
        {
            @field.AddContent(0, FieldLabel("device-name", "Name"));
            @field.OpenComponent<BbInput>(1);
            @field.AddComponentParameter(2, "Id", "device-name");
            @field.AddComponentParameter(3, "AriaLabel", "Name");
            @field.AddComponentParameter(4, "Placeholder", NamePlaceholder());
            @field.AddComponentParameter(5, "UpdateTiming", UpdateTiming.Immediate);
            @field.AddComponentParameter(6, "Value", _name);
            @field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _name = v ?? ""; }));
            @field.CloseComponent();
            @field.OpenComponent<EditorFieldError>(8);
            @field.AddComponentParameter(9, "Field", NameFieldId);
            @field.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private RenderFragment DescriptionField => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddComponentParameter(1, "Class", "col-span-2");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(@field =>
        {
            @field.AddContent(0, FieldLabel("device-description", "Description (optional)"));
            @field.OpenComponent<BbInput>(1);
            @field.AddComponentParameter(2, "Id", "device-description");
            @field.AddComponentParameter(3, "AriaLabel", "Description");
            @field.AddComponentParameter(4, "Placeholder", "Short blurb for pickers");
            @field.AddComponentParameter(5, "UpdateTiming", UpdateTiming.Immediate);
            @field.AddComponentParameter(6, "Value", _description);
            @field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _description = v ?? ""; }));
            @field.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private RenderFragment PromptField => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddComponentParameter(1, "Class", "col-span-2");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(@field =>
        {
            @field.AddContent(0, FieldLabel("device-prompt", "Prompt (optional)"));
            @field.OpenComponent<BbTextarea>(1);
            @field.AddComponentParameter(2, "Id", "device-prompt");
            @field.AddComponentParameter(3, "AriaLabel", "Prompt");
            @field.AddComponentParameter(4, "UpdateTiming", UpdateTiming.Immediate);
            @field.AddComponentParameter(5, "Class", "min-h-24");
            @field.AddComponentParameter(6, "Placeholder", "Anything extra the agent should know (e.g. always run on display 1, app quirks). Leave blank to use the defaults.");
            @field.AddComponentParameter(7, "Value", _devicePrompt);
            @field.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _devicePrompt = v ?? ""; }));
            @field.CloseComponent();
            @field.OpenComponent<BbFieldDescription>(9);
            @field.AddComponentParameter(10, "ChildContent", Text(
                "The operating system and displays are detected automatically at run time — this is only for extra hints. Stored in devices.json."));
            @field.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>The kind's own editor, captured as <see cref="_editor"/> so saving can build from it.</summary>
    private RenderFragment? KindEditor => _kind switch
    {
        ProfileKind.AgentOs => KindEditorOf(typeof(AgentOsProfileEditor), local: _choice == Choice.ThisComputer),
        ProfileKind.WebBrowser => KindEditorOf(typeof(WebBrowserProfileEditor)),
        ProfileKind.Environment => KindEditorOf(typeof(EnvironmentProfileEditor)),
        ProfileKind.Ios => KindEditorOf(typeof(IosManualProfileEditor)),
        ProfileKind.AndroidEmulator => KindEditorOf(typeof(AndroidEmulatorProfileEditor)),
        ProfileKind.AndroidDevice => KindEditorOf(typeof(AndroidDeviceProfileEditor)),
        ProfileKind.IosSimulator => KindEditorOf(typeof(IosSimulatorProfileEditor)),
        ProfileKind.RemoteVm => KindEditorOf(typeof(RemoteVmProfileEditor)),
        ProfileKind.Companion => KindEditorOf(typeof(CompanionProfileEditor)),
        _ => null
    };

    private RenderFragment KindEditorOf(Type editor, bool? local = null) => builder =>
    {
        builder.OpenComponent(0, editor);
        builder.AddComponentParameter(1, "Initial", Initial);
        builder.AddComponentParameter(2, "Name", _name);
        // Local is passed only when given, so editors that do not declare it never receive an
        // unknown parameter.
        if (local is bool isLocal)
            builder.AddComponentParameter(3, "Local", isLocal);
        // Replaces _editor whenever the kind editor instance changes, such as after switching
        // kind.
        builder.AddComponentReferenceCapture(4, reference => _editor = (ProfileEditorBase)reference);
        builder.CloseComponent();
    };

    private static RenderFragment Text(string? text) => builder => builder.AddContent(0, text);

    private static RenderFragment FieldLabel(string forId, string text) => builder =>
    {
        builder.OpenComponent<BbFieldLabel>(0);
        builder.AddComponentParameter(1, "For", forId);
        builder.AddComponentParameter(2, "ChildContent", Text(text));
        builder.CloseComponent();
    };

    private static RenderFragment Alert(AlertVariant variant, string? title, RenderFragment description) => builder =>
    {
        builder.OpenComponent<BbAlert>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(alert =>
        {
            if (title is not null)
            {
                alert.OpenComponent<BbAlertTitle>(0);
                alert.AddComponentParameter(1, "ChildContent", Text(title));
                alert.CloseComponent();
            }
            alert.OpenComponent<BbAlertDescription>(2);
            alert.AddComponentParameter(3, "ChildContent", description);
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private static RenderFragment Tab(string id, string title, RenderFragment content) => builder =>
    {
        builder.OpenComponent<EditorTab>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "Title", title);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
    };

    private static RenderFragment DeviceSection(string title, string description, RenderFragment content) => builder =>
    {
        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "Description", description);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
    };

    private static RenderFragment Empty(string title, string description) => builder =>
    {
        builder.OpenComponent<BbEmpty>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "Description", description);
        builder.CloseComponent();
    };

    /// <summary>A grid the kind editor fills through a named section.</summary>
    private static RenderFragment Outlet(string className, string sectionName) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", className);
        builder.OpenComponent<SectionOutlet>(2);
        builder.AddComponentParameter(3, "SectionName", sectionName);
        builder.CloseComponent();
        builder.CloseElement();
    };
}
