using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BridaVan.Drivers.AgentOS.Profiles;
using BridaVan.Drivers.Android;
using BridaVan.Drivers.Ios;
using BridaVan.Drivers.Web;
using BridaVan.Drivers.Multi;
using BridaVan.DeviceCenter.Components.ProfileEditors;
using BridaVan.DeviceManagement.Provisioning.Idp;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DeviceCenter.Components;

/// <summary>
/// "Add a device" dialog: guided, two steps. <b>Pick</b> what the agent
/// should control (this computer / another computer / a web browser /
/// Android / iPhone, plus the rarer cross-platform, multi-computer and
/// cloud options tucked under "Advanced setups"), then <b>configure</b> just
/// that one kind — no 12-way picker, no always-visible forms. Editing an
/// existing profile skips the picker.
/// </summary>
public class AddProfileDialog : ComponentBase
{
    private enum Step { Choose, Configure }

    /// <summary>What the user sees in step 1 (maps onto <see cref="ProfileKind"/>
    /// in step 2 — the kind names are purposefully developer-ish).</summary>
    private enum Choice
    {
        ThisComputer,
        AnotherComputer,
        WebBrowser,
        Android,
        Iphone,
        CrossPlatform,
        MultiComputer,
        RemoteVm,
    }

    private static readonly Choice[] PrimaryChoices =
    {
        Choice.ThisComputer,
        Choice.AnotherComputer,
        Choice.WebBrowser,
        Choice.Android,
        Choice.Iphone,
    };

    private static readonly Choice[] AdvancedChoices =
    {
        Choice.CrossPlatform,
        Choice.MultiComputer,
        Choice.RemoteVm,
    };

    private enum ProfileKind
    {
        AgentOs,
        WebBrowser,
        Multi,
        MultiComputer,
        Ios,
        AndroidEmulator,
        AndroidDevice,
        IosSimulator,
        RemoteVm,
    }

    private static readonly (ProfileKind Kind, string Icon, string Title, string Blurb)[] KindCards =
    {
        (ProfileKind.AgentOs, "monitor", "Remote computer", "this PC or a remote PC"),
        (ProfileKind.WebBrowser, "globe", "Web browser", "local Playwright session"),
        (ProfileKind.Multi, "layers", "Cross-platform", "desktop + Android + web"),
        (ProfileKind.MultiComputer, "network", "Multi computer", "several desktops, one agent"),
        (ProfileKind.Ios, "smartphone", "iOS simulator", "on a Mac via idb"),
        (ProfileKind.AndroidEmulator, "smartphone", "Android emulator", "provisioned on this machine"),
        (ProfileKind.IosSimulator, "smartphone", "iOS simulator", "provisioned on this Mac"),
        (ProfileKind.RemoteVm, "server", "Remote VM", "BridaVan cloud VM (IDP)"),
    };

    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;

    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>
    /// Ids of the profiles already in the file, used for the duplicate-id guard.
    /// </summary>
    [Parameter]
    public IReadOnlyCollection<string> ExistingIds { get; set; } =
        Array.Empty<string>();

    /// <summary>If non-null, the dialog edits this profile (id stays fixed).</summary>
    [Parameter] public Drivers.DeviceProfile? Initial { get; set; }

    /// <summary>
    /// Invoked with the fully-built profile when the user clicks Save.
    /// The parent decides where it goes (catalog, devices.json on disk, …).
    /// </summary>
    [Parameter] public EventCallback<Drivers.DeviceProfile> OnSubmit { get; set; }

    private Step _step;
    private Choice _choice;
    private bool _showAdvanced;

    private ProfileKind _kind;

    private string _name = "";
    private string _description = "";
    private string _devicePrompt = "";

    private string? _error;
    private bool _submitting;
    private bool _idpAllowed;

    /// <summary>The active per-kind form, captured via ref once rendered.</summary>
    private ProfileEditorBase? _editor;

    private static string ChoiceTitle(Choice c) => c switch
    {
        Choice.ThisComputer => "This computer",
        Choice.AnotherComputer => "Another computer",
        Choice.WebBrowser => "A web browser",
        Choice.Android => "An Android device",
        Choice.Iphone => "An iPhone",
        Choice.CrossPlatform => "Several kinds at once",
        Choice.MultiComputer => "Several computers",
        _ => "An BridaVan cloud machine",
    };

    private static string ChoiceBlurb(Choice c) => c switch
    {
        Choice.ThisComputer => "The machine you're using right now.",
        Choice.AnotherComputer => "A PC or Mac reachable over your network.",
        Choice.WebBrowser => "A browser this app starts and drives locally.",
        Choice.Android => OperatingSystem.IsMacOS() || OperatingSystem.IsWindows()
            ? "An emulator this app creates, or a device you've connected."
            : "An emulator or a connected device.",
        Choice.Iphone => OperatingSystem.IsMacOS()
            ? "A simulator on this Mac, or one on another Mac."
            : "Needs a Mac — connect to a simulator running on one.",
        Choice.CrossPlatform => "One test that spans desktop, Android and web.",
        Choice.MultiComputer => "Several desktops driven by a single agent.",
        _ => "A virtual machine hosted by BridaVan.",
    };

    private static string ChoiceIcon(Choice c) => c switch
    {
        Choice.ThisComputer => "laptop",
        Choice.AnotherComputer => "monitor",
        Choice.WebBrowser => "globe",
        Choice.Android or Choice.Iphone => "smartphone",
        Choice.CrossPlatform => "layers",
        Choice.MultiComputer => "network",
        _ => "server",
    };

    /// <summary>
    /// The Iphone choice is resolved per OS: on a Mac it opens the simulator provisioning form,
    /// elsewhere the form for a remote idb setup. Android always starts with the emulator editor;
    /// the device editor is reached only when editing an unprovisioned Android profile.
    /// </summary>
    private static ProfileKind KindFor(Choice c) => c switch
    {
        Choice.ThisComputer or Choice.AnotherComputer => ProfileKind.AgentOs,
        Choice.WebBrowser => ProfileKind.WebBrowser,
        Choice.Android => ProfileKind.AndroidEmulator,
        Choice.Iphone => OperatingSystem.IsMacOS() ? ProfileKind.IosSimulator : ProfileKind.Ios,
        Choice.CrossPlatform => ProfileKind.Multi,
        Choice.MultiComputer => ProfileKind.MultiComputer,
        _ => ProfileKind.RemoteVm,
    };

    /// <summary>
    /// Inverse of KindFor, used to restore the picker selection and header title when editing. An
    /// AgentOS profile with Provision set is a cloud VM. Otherwise it counts as local only for the
    /// literal loopback names in IsLocalHost.
    /// </summary>
    private static Choice ChoiceOf(Drivers.DeviceProfile p) => p switch
    {
        AgentOSStandaloneProfile { Provision: not null } => Choice.RemoteVm,
        AgentOSStandaloneProfile s => IsLocalHost(s.Host) ? Choice.ThisComputer : Choice.AnotherComputer,
        WebBrowserProfile => Choice.WebBrowser,
        MultiSurfaceProfile => Choice.CrossPlatform,
        MultiComputerProfile => Choice.MultiComputer,
        IosSimulatorProfile => Choice.Iphone,
        AndroidDeviceProfile => Choice.Android,
        _ => Choice.ThisComputer,
    };

    /// <summary>
    /// This is an exact string match. A machine's own hostname or any other address is treated as
    /// "Another computer".
    /// </summary>
    private static bool IsLocalHost(string host) =>
        host is "localhost" or "127.0.0.1" or "::1";

    /// <summary>
    /// Keeps a name the user already typed and only fills in the choice title when the name is
    /// blank. Going back and picking another card therefore keeps the earlier name.
    /// </summary>
    private Task PickAsync(Choice choice)
    {
        _choice = choice;
        _kind = KindFor(choice);
        _error = null;
        if (string.IsNullOrWhiteSpace(_name))
            _name = ChoiceTitle(choice);
        _step = Step.Configure;
        return Task.CompletedTask;
    }

    private static string ChoiceCardClass() =>
        "flex items-center gap-3 rounded-md border border-border px-3 py-2.5 w-full transition-colors " +
        "hover:border-muted-foreground/40 hover:bg-muted/30";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While closed, nothing renders, so element and editor references are not refreshed until
        // the dialog reopens.
        if (!Open)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "absolute inset-0 z-50 flex flex-col bg-background");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        // Makes the overlay focusable from script without putting it in the tab order, so the
        // keydown handler can receive Escape.
        builder.AddAttribute(4, "tabindex", "-1");
        builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async e =>
        {
            if (e.Key == "Escape")
                await HandleBackdropClick();
        }));
        builder.AddElementReferenceCapture(6, element => _overlay = element);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "w-full flex-1 min-h-0 flex flex-col px-8");

        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "py-4 border-b flex items-center gap-2 shrink-0");
        if (_step == Step.Configure && !IsEdit)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "text-muted-foreground hover:text-foreground -ml-1 p-1 rounded");
            builder.AddAttribute(14, "title", "Back to device type");
            builder.AddAttribute(15, "aria-label", "Back");
            // Returning to the picker keeps the name, description and prompt that were already
            // entered.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _step = Step.Choose));
            builder.OpenComponent<LucideIcon>(17);
            builder.AddComponentParameter(18, "Name", "arrow-left");
            builder.AddComponentParameter(19, "Size", 15);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.OpenComponent<LucideIcon>(20);
        builder.AddComponentParameter(21, "Name", IsEdit ? "pencil" : "plus");
        builder.AddComponentParameter(22, "Size", 16);
        builder.AddComponentParameter(23, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.OpenElement(24, "h2");
        builder.AddAttribute(25, "class", "text-base font-semibold");
        builder.AddContent(26, IsEdit
            ? "Edit device"
            : _step == Step.Choose ? "What should the agent control?" : ChoiceTitle(_choice));
        builder.CloseElement();
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "ml-auto text-muted-foreground hover:text-foreground p-1 rounded");
        builder.AddAttribute(30, "title", "Close");
        builder.AddAttribute(31, "aria-label", "Close");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBackdropClick));
        builder.OpenComponent<LucideIcon>(33);
        builder.AddComponentParameter(34, "Name", "x");
        builder.AddComponentParameter(35, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "form");
        builder.AddAttribute(37, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
        // Prevents the browser's native form post, so submission runs only through SubmitAsync.
        builder.AddEventPreventDefaultAttribute(38, "onsubmit", true);
        builder.AddAttribute(39, "class", "flex flex-col flex-1");
        builder.AddAttribute(40, "style", "min-height: 0");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "py-6 space-y-4 flex-1");
        builder.AddAttribute(43, "style", "overflow-y: auto; min-height: 0");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "grid grid-cols-2 gap-3");
        if (_step == Step.Choose)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "col-span-2 flex flex-col gap-2");
            foreach (var choice in PrimaryChoices)
            {
                // Each card is wrapped in a region so the fixed sequence numbers inside
                // RenderChoiceCard stay unique per loop item and can be diffed.
                builder.OpenRegion(48);
                RenderChoiceCard(builder, choice);
                builder.CloseRegion();
            }
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "mt-1 flex items-center gap-1.5 text-xs text-muted-foreground hover:text-foreground");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAdvanced = !_showAdvanced));
            builder.OpenComponent<LucideIcon>(53);
            builder.AddComponentParameter(54, "Name", _showAdvanced ? "chevron-down" : "chevron-right");
            builder.AddComponentParameter(55, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(56, "Advanced setups");
            builder.CloseElement();
            if (_showAdvanced)
            {
                // RemoteVm is listed only when the signed-in user passes the IdpAccess check made
                // in OnInitializedAsync. Until that completes, _idpAllowed is false.
                foreach (var choice in AdvancedChoices.Where(c => c != Choice.RemoteVm || _idpAllowed))
                {
                    builder.OpenRegion(57);
                    RenderChoiceCard(builder, choice);
                    builder.CloseRegion();
                }
            }
            builder.CloseElement();
        }
        else if (_iosBlockedOnWindows)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "col-span-2 flex items-start gap-2.5 rounded-md border border-dashed border-amber-300 bg-amber-50 px-3 py-2.5 text-xs text-amber-800");
            builder.OpenComponent<LucideIcon>(60);
            builder.AddComponentParameter(61, "Name", "monitor");
            builder.AddComponentParameter(62, "Size", 14);
            builder.AddComponentParameter(63, "Class", "shrink-0 mt-0.5");
            builder.CloseComponent();
            builder.AddMarkupContent(64,
                "<span>\n" +
                "    iOS simulators can only be provisioned on <span class=\"font-medium\">macOS</span>\n" +
                "    (they use Xcode's <span class=\"font-mono\">simctl</span> and\n" +
                "    <span class=\"font-mono\">idb_companion</span>, which don't run on Windows).\n" +
                "    Add this profile on a Mac — or use the\n" +
                "    <span class=\"font-medium\">iOS simulator</span> type to connect to an\n" +
                "    <span class=\"font-mono\">idb_companion</span> running on a remote Mac.\n" +
                "</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(65, "label");
            builder.AddAttribute(66, "class", "flex flex-col gap-1 col-span-2");
            builder.AddMarkupContent(67, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Name</span>");
            builder.OpenComponent<BbInput>(68);
            builder.AddComponentParameter(69, "Placeholder", NamePlaceholder());
            builder.AddComponentParameter(70, "Class", "text-sm");
            builder.AddComponentParameter(71, "Value", _name);
            builder.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
            builder.AddComponentParameter(73, "ValueExpression", (Expression<Func<string>>)(() => _name));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(74, "label");
            builder.AddAttribute(75, "class", "flex flex-col gap-1 col-span-2");
            builder.AddMarkupContent(76, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Description <span class=\"opacity-60 normal-case\">(optional)</span></span>");
            builder.OpenComponent<BbInput>(77);
            builder.AddComponentParameter(78, "Placeholder", "Short blurb for pickers");
            builder.AddComponentParameter(79, "Class", "text-sm");
            builder.AddComponentParameter(80, "Value", _description);
            builder.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _description = value));
            builder.AddComponentParameter(82, "ValueExpression", (Expression<Func<string>>)(() => _description));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(83, "label");
            builder.AddAttribute(84, "class", "flex flex-col gap-1 col-span-2");
            builder.AddMarkupContent(85, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Prompt <span class=\"opacity-60 normal-case\">(optional)</span></span>");
            builder.OpenElement(86, "textarea");
            builder.AddAttribute(87, "rows", "3");
            builder.AddAttribute(88, "class", "w-full px-2.5 py-2 text-sm border border-input rounded-md bg-background text-foreground outline-none focus:border-ring focus:ring-2 focus:ring-ring/20 transition-colors resize-y");
            builder.AddAttribute(89, "placeholder", "Anything extra the agent should know (e.g. always run on display 1, app quirks). Leave blank to use the defaults.");
            // The textarea uses a manual onchange binder rather than BbInput. The value is
            // committed on blur, not on every keystroke.
            builder.AddAttribute(90, "value", BindConverter.FormatValue(_devicePrompt));
            builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, value => _devicePrompt = value, _devicePrompt));
            // Tells the renderer that the browser updates "value", so diffing does not fight the
            // user's typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(92,
                "<span class=\"text-[11px] text-muted-foreground normal-case tracking-normal font-normal\">\n" +
                "    Optional. The operating system and displays are detected automatically at run time — this is only for extra hints. Stored in devices.json.\n" +
                "</span>");
            builder.CloseElement();

            // Every editor except AndroidConnectPanel reports itself through a reference capture
            // into _editor, which SubmitAsync uses to build the profile. Initial is passed to each
            // editor so edit mode can prefill kind-specific settings.
            switch (_kind)
            {
                case ProfileKind.AgentOs:
                    builder.OpenComponent<AgentOsProfileEditor>(93);
                    builder.AddComponentParameter(94, "Initial", Initial);
                    builder.AddComponentParameter(95, "Name", _name);
                    // The same AgentOs editor serves both computer choices. This flag tells it
                    // which one was picked.
                    builder.AddComponentParameter(96, "Local", _choice == Choice.ThisComputer);
                    builder.AddComponentReferenceCapture(97, component => _editor = (AgentOsProfileEditor)component);
                    builder.CloseComponent();
                    break;
                case ProfileKind.WebBrowser:
                    builder.OpenComponent<WebBrowserProfileEditor>(98);
                    builder.AddComponentParameter(99, "Initial", Initial);
                    builder.AddComponentParameter(100, "Name", _name);
                    builder.AddComponentReferenceCapture(101, component => _editor = (WebBrowserProfileEditor)component);
                    builder.CloseComponent();
                    break;
                case ProfileKind.Multi:
                    builder.OpenComponent<MultiProfileEditor>(102);
                    builder.AddComponentParameter(103, "Initial", Initial);
                    builder.AddComponentParameter(104, "Name", _name);
                    builder.AddComponentReferenceCapture(105, component => _editor = (MultiProfileEditor)component);
                    builder.CloseComponent();
                    break;
                case ProfileKind.MultiComputer:
                    builder.OpenComponent<MultiComputerProfileEditor>(106);
                    builder.AddComponentParameter(107, "Initial", Initial);
                    builder.AddComponentParameter(108, "Name", _name);
                    builder.AddComponentReferenceCapture(109, component => _editor = (MultiComputerProfileEditor)component);
                    builder.CloseComponent();
                    break;
                case ProfileKind.Ios:
                    builder.OpenComponent<IosManualProfileEditor>(110);
                    builder.AddComponentParameter(111, "Initial", Initial);
                    builder.AddComponentParameter(112, "Name", _name);
                    builder.AddComponentReferenceCapture(113, component => _editor = (IosManualProfileEditor)component);
                    builder.CloseComponent();
                    break;
                case ProfileKind.AndroidEmulator:
                    // The connect panel receives no Initial and captures no reference, so it does
                    // not take part in Save.
                    builder.OpenComponent<AndroidConnectPanel>(114);
                    builder.CloseComponent();
                    builder.AddMarkupContent(115,
                        "<div class=\"col-span-2 text-xs text-muted-foreground -mb-1\">\n" +
                        "    Or create an emulator on this machine:\n" +
                        "</div>");
                    builder.OpenComponent<AndroidEmulatorProfileEditor>(116);
                    builder.AddComponentParameter(117, "Initial", Initial);
                    builder.AddComponentParameter(118, "Name", _name);
                    builder.AddComponentReferenceCapture(119, component => _editor = (AndroidEmulatorProfileEditor)component);
                    builder.CloseComponent();
                    break;
                case ProfileKind.AndroidDevice:
                    builder.OpenComponent<AndroidDeviceProfileEditor>(120);
                    builder.AddComponentParameter(121, "Initial", Initial);
                    builder.AddComponentParameter(122, "Name", _name);
                    builder.AddComponentReferenceCapture(123, component => _editor = (AndroidDeviceProfileEditor)component);
                    builder.CloseComponent();
                    break;
                case ProfileKind.IosSimulator:
                    builder.OpenComponent<IosSimulatorProfileEditor>(124);
                    builder.AddComponentParameter(125, "Initial", Initial);
                    builder.AddComponentParameter(126, "Name", _name);
                    builder.AddComponentReferenceCapture(127, component => _editor = (IosSimulatorProfileEditor)component);
                    builder.CloseComponent();
                    break;
                case ProfileKind.RemoteVm:
                    builder.OpenComponent<RemoteVmProfileEditor>(128);
                    builder.AddComponentParameter(129, "Initial", Initial);
                    builder.AddComponentParameter(130, "Name", _name);
                    builder.AddComponentReferenceCapture(131, component => _editor = (RemoteVmProfileEditor)component);
                    builder.CloseComponent();
                    break;
            }
        }
        builder.CloseElement();

        // Errors render inside the scrolling form body, next to the fields they refer to.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "text-xs text-rose-600 px-1");
            builder.AddContent(134, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(135, "footer");
        builder.AddAttribute(136, "class", "py-4 border-t flex items-center justify-end gap-2 shrink-0");
        builder.OpenComponent<BbButton>(137);
        builder.AddComponentParameter(138, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(139, "Size", ButtonSize.Default);
        builder.AddComponentParameter(140, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
        builder.AddComponentParameter(141, "Type", ButtonType.Button);
        builder.AddComponentParameter(142, "ChildContent", (RenderFragment)(content =>
            content.AddContent(0, _iosBlockedOnWindows ? "Close" : "Cancel")));
        builder.CloseComponent();
        // Save exists only in the configure step. The Choose step has no submit button, so an
        // Enter press there reaches SubmitAsync with a null editor.
        if (!_iosBlockedOnWindows && _step == Step.Configure)
        {
            builder.OpenComponent<BbButton>(143);
            builder.AddComponentParameter(144, "Variant", ButtonVariant.Default);
            builder.AddComponentParameter(145, "Size", ButtonSize.Default);
            builder.AddComponentParameter(146, "Disabled", _submitting);
            builder.AddComponentParameter(147, "Type", ButtonType.Submit);
            builder.AddComponentParameter(148, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(0);
                content.AddComponentParameter(1, "Name", "check");
                content.AddComponentParameter(2, "Size", 13);
                content.AddComponentParameter(3, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddContent(4, IsEdit ? "Save" : "Add device");
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderChoiceCard(RenderTreeBuilder builder, Choice choice)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", ChoiceCardClass());
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(choice)));
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "inline-flex h-9 w-9 shrink-0 items-center justify-center rounded-md bg-muted/50 border");
        builder.OpenComponent<LucideIcon>(6);
        builder.AddComponentParameter(7, "Name", ChoiceIcon(choice));
        builder.AddComponentParameter(8, "Size", 16);
        builder.AddComponentParameter(9, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "flex flex-col items-start text-left min-w-0 flex-1");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "text-sm font-medium leading-tight");
        builder.AddContent(14, ChoiceTitle(choice));
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "text-xs text-muted-foreground leading-snug");
        builder.AddContent(17, ChoiceBlurb(choice));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<LucideIcon>(18);
        builder.AddComponentParameter(19, "Name", "chevron-right");
        builder.AddComponentParameter(20, "Size", 15);
        builder.AddComponentParameter(21, "Class", "text-muted-foreground shrink-0");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance, so a change of sign-in while the dialog stays mounted is
    /// not picked up.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var state = await AuthState.GetAuthenticationStateAsync();
        _idpAllowed = IdpAccess.IsBridaVanEmployee(state.User);
    }

    /// <summary>
    /// Edit mode is decided purely by whether an Initial profile was supplied.
    /// </summary>
    private bool IsEdit => Initial is not null;

    private string NamePlaceholder() => _kind switch
    {
        ProfileKind.WebBrowser => "e.g. Staging web app",
        ProfileKind.AndroidEmulator => "e.g. Pixel 8",
        ProfileKind.IosSimulator => "e.g. iPhone 15",
        _ => "e.g. Remote bench 01",
    };

    /// <summary>True when the user picked iPhone but isn't on a Mac — iOS
    /// (idb companion / simctl) can't be driven from Windows or Linux, so the
    /// form is replaced by an explanation instead of a doomed connection dance.</summary>
    private bool _iosBlockedOnWindows =>
        _kind == ProfileKind.IosSimulator && !OperatingSystem.IsMacOS();

    private string KindCardClass(ProfileKind kind)
    {
        var active = _kind == kind;
        return "flex items-center gap-2.5 rounded-md border px-3 py-2.5 transition-colors " +
               (active
                 ? "border-primary bg-primary/5 shadow-sm"
                 : "border-border hover:border-muted-foreground/40 hover:bg-muted/30");
    }

    /// <summary>Maps an existing profile onto the form that edits it.</summary>
    private static ProfileKind KindOf(Drivers.DeviceProfile p) => p switch
    {
        AgentOSStandaloneProfile { Provision: null } => ProfileKind.AgentOs,
        AgentOSStandaloneProfile => ProfileKind.RemoteVm,
        WebBrowserProfile => ProfileKind.WebBrowser,
        MultiSurfaceProfile => ProfileKind.Multi,
        MultiComputerProfile => ProfileKind.MultiComputer,
        IosSimulatorProfile { Provision: not null } => ProfileKind.IosSimulator,
        IosSimulatorProfile => ProfileKind.Ios,
        AndroidDeviceProfile { Provision: null } => ProfileKind.AndroidDevice,
        AndroidDeviceProfile => ProfileKind.AndroidEmulator,
        _ => ProfileKind.AgentOs,
    };

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus the overlay once on open so the Escape hotkey works without
        // having to click elsewhere first.
        if (Open && !_overlayFocused)
        {
            _overlayFocused = true;
            // _overlay is captured during render, so it is only valid here after a render has
            // produced the element.
            await _overlay.FocusAsync();
        }
        else if (!Open)
        {
            _overlayFocused = false;
        }
    }

    private Microsoft.AspNetCore.Components.ElementReference _overlay;
    private bool _overlayFocused;

    private bool _wasOpen;

    /// <summary>
    /// Parameters arrive after <c>OnInitialized</c>, so seed edit-mode fields
    /// when the dialog opens.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Open && !_wasOpen)
        {
            // When Initial is null the discard arm also matches null, so a new profile starts as
            // AgentOs with the ThisComputer choice; the picker then overrides both.
            _kind = KindOf(Initial!);
            _choice = ChoiceOf(Initial!);
            // Edit mode skips the picker because the kind is fixed by the existing profile's type.
            _step = IsEdit ? Step.Configure : Step.Choose;
            // Expands "Advanced setups" only when an edited profile belongs to one of those kinds.
            _showAdvanced = IsEdit
                && AdvancedChoices.Contains(_choice);
            _name = Initial?.Name ?? "";
            _description = Initial?.Description ?? "";
            _devicePrompt = Initial?.DevicePrompt ?? "";
            _error = null;
            // Runs only on the closed-to-open transition, so re-renders while open never wipe what
            // the user has typed.
            _submitting = false;
        }
        // Must be recorded on every parameter set, including closed ones, or the next open would
        // not be seen as a transition.
        _wasOpen = Open;
    }

    /// <summary>
    /// Assemble the chosen form into a profile and hand it to <see cref="OnSubmit"/>.
    /// </summary>
    private async Task SubmitAsync()
    {
        // Guards against a second submit while OnSubmit is still awaiting. The Save button is also
        // disabled through _submitting.
        if (_submitting) return;

        // Trimmed first, so a name of only spaces counts as empty and "  Lab  " and "Lab" produce
        // the same id.
        var name = (_name ?? "").Trim();
        if (string.IsNullOrEmpty(name))
        {
            _error = "Name is required.";
            return;
        }

        // In edit mode the id stays fixed even if the name changes. New profiles derive their id
        // from the name, so two names that slugify alike collide.
        var id = Initial?.Id ?? ProfileNaming.Slugify(name);
        // Skipped when editing, because the profile's own id is always in ExistingIds.
        if (!IsEdit && ExistingIds.Contains(id))
        {
            _error = $"A profile with id '{id}' already exists. Pick a different name.";
            return;
        }

        // _editor is set only once a kind editor has rendered and captured its reference. It stays
        // null in the picker step and in the iOS explanation branch.
        if (_editor is null)
        {
            _error = "Pick a profile type.";
            return;
        }

        // Description and prompt pass through untrimmed. Only the name is normalised here.
        var build = _editor.Build(id, name, _description, _devicePrompt);
        if (build.Error is not null)
        {
            _error = build.Error;
            return;
        }

        _submitting = true;
        try
        {
            // build.Error was null above, so Profile is expected to be set.
            await OnSubmit.InvokeAsync(build.Profile!);
        }
        catch (Exception ex)
        {
            // If the parent throws, its message is shown and the dialog stays open so the user can
            // retry. The dialog only closes after OnSubmit completes.
            _error = ex.Message;
            _submitting = false;
            return;
        }

        // Closing is left to the parent through the two-way Open binding. This component never
        // sets Open itself.
        await OpenChanged.InvokeAsync(false);
    }

    private async Task HandleCancel()
    {
        await OpenChanged.InvokeAsync(false);
    }

    private async Task HandleBackdropClick()
    {
        await OpenChanged.InvokeAsync(false);
    }
}
