using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Components.ProfileFields;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Profiles;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Editor for a computer reached through its AgentOS agent, either on this machine (Local) or on a
/// remote host.
/// </summary>
public class AgentOsProfileEditor : ProfileEditorBase
{
    [Parameter] public bool Local { get; set; }

    [Inject] private IServiceProvider Sp { get; set; } = null!;

    /// <summary>Whether the AgentOS system service can run on this computer; defaults to whether
    /// this computer runs Windows.</summary>
    [Parameter] public bool SystemServiceAvailable { get; set; } = OperatingSystem.IsWindows();

    /// <summary>What the default time is to establish a connection.</summary>
    private static readonly TimeSpan ConnectDefault =
        new AgentOSClientSpec("localhost", AgentOSClientSpec.DefaultControllerPort).ConnectLimit();

    /// <summary>
    /// How the local AgentOS controller is started.
    /// </summary>
    private enum LocalMode { App, Service, Custom }

    /// <summary>
    /// Order here is the order the cards render; the mode itself comes from the port, not from this
    /// array.
    /// </summary>
    private static readonly (LocalMode Mode, string Title, string Hint)[] LocalOptions =
    [
        (LocalMode.App, "Started by BridaVan Desktop", "Default. The app launches AgentOS when a run begins and stops it afterwards."),
        (LocalMode.Service, "Installed as a system service", "Use this if you ran the AgentOS installer. It stays running in the background."),
        (LocalMode.Custom, "A specific port", "For a controller you start yourself."),
    ];

    /// <summary>Port used when <see cref="LocalMode.App"/> is chosen.</summary>
    private const int AppManagedPort = 23000;

    /// <summary>Port used when <see cref="LocalMode.Service"/> is chosen.</summary>
    private const int ServicePort = 26000;

    /// <summary>Message shown where the system service cannot run.</summary>
    internal const string NoSystemServiceHere =
        "Not available on this computer: the AgentOS system service exists on Windows only.";

    /// <summary>Display used by a new device.</summary>
    private const int DefaultDisplayId = 1;

    /// <summary>Connect timeout override. Null → the default for this device type.</summary>
    private int? _connectTimeoutMs;

    private string _host = "";
    /// <summary>
    /// Starts at the service port; non-local editors without a stored client begin with 26000 and
    /// an empty host.
    /// </summary>
    private int _port = ServicePort;
    private int _displayId = DefaultDisplayId;
    private bool _useSystemProxy;
    private LocalMode _localMode;
    private string _controllerPath = "";

    /// <summary>Driver settings the device already has.</summary>
    private AgentOSDriverSpec? _storedDriver;

    protected override void OnInitialized()
    {
        _connectTimeoutMs = InitialConnectTimeoutMs;
        if (Local)
        {
            _host = "localhost";
            _port = AppManagedPort;
        }

        // Runs after the Local defaults, so a stored AgentOS client overrides them; a device with
        // another client type keeps the defaults.
        if (InitialDevice?.Client is AgentOSClientSpec client)
        {
            _host = client.Host;
            _port = client.Port;
            _storedDriver = InitialDevice.Driver as AgentOSDriverSpec;
            // A missing driver, or a driver without a display, falls back to display 1.
            _displayId = _storedDriver?.Display?.Id ?? DefaultDisplayId;
            _useSystemProxy = client.UseProxy;
            _controllerPath = client.ControllerPath;
        }

        // The mode is inferred from the port alone, so a stored device on 23000 reopens as App and
        // one on 26000 as Service, even if the user first picked Custom with that port.
        _localMode = _port switch
        {
            AppManagedPort => LocalMode.App,
            ServicePort => LocalMode.Service,
            _ => LocalMode.Custom,
        };
    }

    /// <summary>
    /// Custom keeps whatever port is current, so switching to Custom from App starts the field at
    /// 23000.
    /// </summary>
    private void SetLocalMode(LocalMode mode)
    {
        _localMode = mode;
        _port = mode switch
        {
            LocalMode.App => AppManagedPort,
            LocalMode.Service => ServicePort,
            _ => _port,
        };
    }

    /// <summary>Why a mode cannot be picked on this computer, or null when it can. An unavailable
    /// option is shown disabled with this reason as its hint.</summary>
    private string? UnavailableReason(LocalMode mode) =>
        mode == LocalMode.Service && !SystemServiceAvailable ? NoSystemServiceHere : null;

    private readonly LoopHandlers _loop = new();

    /// <summary>
    /// Ignores unchecking events and modes that cannot be picked here, so a disabled card can never
    /// change the port.
    /// </summary>
    private void PickLocalMode(LocalMode mode, bool picked)
    {
        if (picked && UnavailableReason(mode) is null)
        {
            SetLocalMode(mode);
        }
    }

    /// <summary>
    /// Host, port and display are passed for local and remote devices alike; Local tells the draft
    /// which kind it is.
    /// </summary>
    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt) =>
        DeviceDrafts.Computer(
            Identity(id, name, description, devicePrompt, _connectTimeoutMs),
            Local,
            _host, _port, _displayId, _useSystemProxy, _controllerPath);

    /// <summary>
    /// Fills two named sections laid out by the surrounding editor; the section names must match
    /// the outlets there.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "bridavan-device-editor-connection");
        builder.AddAttribute(2, "ChildContent", new RenderFragment(BuildConnection));
        builder.CloseComponent();

        builder.OpenComponent<SectionContent>(3);
        builder.AddComponentParameter(4, "SectionName", "bridavan-device-editor-timeouts");
        builder.AddAttribute(5, "ChildContent", new RenderFragment(BuildTimeouts));
        builder.CloseComponent();
    }

    private void BuildConnection(RenderTreeBuilder builder)
    {
        if (Local)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-span-2 flex flex-col gap-1.5");
            builder.AddAttribute(2, "role", "radiogroup");
            builder.AddAttribute(3, "aria-label", "How AgentOS runs here");
            builder.AddMarkupContent(4, "<span class=\"text-sm font-medium\">How AgentOS runs here</span>");
            foreach (var option in LocalOptions)
            {
                var reason = UnavailableReason(option.Mode);
                builder.OpenComponent<ChoiceCard>(5);
                builder.AddComponentParameter(6, "Id", "agentos-local-" + option.Mode.ToString().ToLowerInvariant());
                builder.AddComponentParameter(7, "Name", "agentos-local-mode");
                builder.AddComponentParameter(8, "Title", option.Title);
                builder.AddComponentParameter(9, "Hint", reason ?? option.Hint);
                builder.AddComponentParameter(10, "Checked", _localMode == option.Mode);
                builder.AddComponentParameter(11, "Disabled", reason is not null);
                // Each card gets a handler bound to its own mode through the loop helper, keeping
                // the same callback target across renders.
                builder.AddComponentParameter(12, "OnChange",
                    EventCallback.Factory.Create<bool>(this, _loop.For<LocalMode, bool>(option.Mode, PickLocalMode)));
                builder.CloseComponent();
            }
            builder.CloseElement();

            if (_localMode == LocalMode.Custom)
            {
                builder.OpenComponent<BbField>(13);
                builder.AddComponentParameter(14, "Class", "col-span-2");
                builder.AddAttribute(15, "ChildContent", (RenderFragment)(field =>
                {
                    AddLabel(field, "agentos-local-port", "Port");
                    field.OpenComponent<CodeInput>(10);
                    field.AddComponentParameter(11, "Id", "agentos-local-port");
                    field.AddComponentParameter(12, "Type", InputType.Number);
                    field.AddComponentParameter(13, "min", "1");
                    field.AddComponentParameter(14, "max", "65535");
                    field.AddComponentParameter(15, "Value", NumberField.Format(_port));
                    field.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                    {
                        // Text that does not parse leaves the previous port in place; min and max
                        // bound only the input, not this value.
                        if (NumberField.TryRead(v, out var port))
                        {
                            _port = port;
                        }
                    }));
                    field.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.OpenComponent<BbField>(16);
            builder.AddComponentParameter(17, "Class", "col-span-2");
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(field =>
            {
                AddLabel(field, "agentos-local-display", "Display");
                field.OpenComponent<CodeInput>(10);
                field.AddComponentParameter(11, "Id", "agentos-local-display");
                field.AddComponentParameter(12, "Type", InputType.Number);
                field.AddComponentParameter(13, "min", "1");
                field.AddComponentParameter(14, "Value", NumberField.Format(_displayId));
                field.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                {
                    // Unparsable input keeps the previous display; the min of 1 is only an input
                    // hint.
                    if (NumberField.TryRead(v, out var displayId))
                    {
                        _displayId = displayId;
                    }
                }));
                field.CloseComponent();
            }));
            builder.CloseComponent();

            // The controller path field is hidden for Service, but any path already entered stays
            // in the draft.
            if (_localMode != LocalMode.Service)
            {
                builder.OpenComponent<BbField>(19);
                builder.AddComponentParameter(20, "Class", "col-span-2");
                builder.AddAttribute(21, "ChildContent", (RenderFragment)(field =>
                {
                    AddLabel(field, "agentos-controller", "Controller binary (optional)");
                    field.OpenComponent<PathField>(10);
                    field.AddComponentParameter(11, "Id", "agentos-controller");
                    field.AddComponentParameter(12, "UpdateTiming", UpdateTiming.Immediate);
                    field.AddComponentParameter(13, "Placeholder", "Empty uses the one in Settings → AgentOS → Computer");
                    // Browse is null when no file picker is registered, so the field then offers
                    // typing only.
                    field.AddComponentParameter(14, "Browse", Sp.GetService<IOpenFilePicker>()?.AsBrowse(FileTypeFilter.AnyFile));
                    field.AddComponentParameter(15, "Value", _controllerPath);
                    field.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                    {
                        _controllerPath = v;
                    }));
                    field.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }
        else
        {
            builder.OpenComponent<AgentOsFields>(22);
            builder.AddComponentParameter(23, "Host", _host);
            builder.AddComponentParameter(24, "HostChanged", EventCallback.Factory.Create<string>(this, (string v) => { _host = v; }));
            builder.AddComponentParameter(25, "Port", _port);
            builder.AddComponentParameter(26, "PortChanged", EventCallback.Factory.Create<int>(this, (int v) => { _port = v; }));
            builder.AddComponentParameter(27, "DisplayId", _displayId);
            builder.AddComponentParameter(28, "DisplayIdChanged", EventCallback.Factory.Create<int>(this, (int v) => { _displayId = v; }));
            builder.AddComponentParameter(29, "UseSystemProxy", _useSystemProxy);
            builder.AddComponentParameter(30, "UseSystemProxyChanged", EventCallback.Factory.Create<bool>(this, (bool v) => { _useSystemProxy = v; }));
            builder.CloseComponent();
        }

        builder.OpenElement(31, "p");
        builder.AddAttribute(32, "class", "col-span-2 text-xs text-muted-foreground");
        builder.AddContent(33, "Don't have AgentOS on ");
        builder.AddContent(34, Local ? "this machine" : "that machine");
        builder.AddContent(35, "? ");
        builder.OpenComponent<TextLink>(36);
        builder.AddComponentParameter(37, "Href", "https://docs.vendor.example/docs/agentos");
        builder.AddComponentParameter(38, "External", true);
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(link => link.AddContent(0, "Download & install AgentOS →")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildTimeouts(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TimeoutFields>(0);
        builder.AddComponentParameter(1, "ConnectDefault", ConnectDefault);
        builder.AddComponentParameter(2, "ConnectTimeoutMs", _connectTimeoutMs);
        builder.AddComponentParameter(3, "ConnectTimeoutMsChanged", EventCallback.Factory.Create<int?>(this, (int? v) => { _connectTimeoutMs = v; }));
        builder.CloseComponent();
    }

    private static void AddLabel(RenderTreeBuilder builder, string forId, string text)
    {
        builder.OpenComponent<BbFieldLabel>(0);
        builder.AddComponentParameter(1, "For", forId);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, text)));
        builder.CloseComponent();
    }
}
