using System.Globalization;
using BridaVan.DeviceCenter.Components.ProfileFields;
using BridaVan.Drivers.AgentOS.Profiles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Editor for a standalone AgentOS profile. On the Local tab the host is always "localhost" and
/// only the port mode and display are editable. Otherwise host, port, display and proxy come from
/// AgentOsFields.
/// </summary>
public class AgentOsProfileEditor : ProfileEditorBase
{
    private string _host = "";
    /// <summary>
    /// Matches ServicePort, so a new remote profile starts on the service port. A new local profile
    /// is moved to AppManagedPort in OnInitialized.
    /// </summary>
    private int _port = 26000;
    private int _displayId = 1;
    private bool _useSystemProxy;
    private LocalMode _localMode;

    /// <summary>True for the Local tab: the controller runs on this machine.</summary>
    [Parameter]
    public bool Local { get; set; }

    /// <summary>
    /// These two ports also decide which local mode a loaded profile shows. Changing either value
    /// changes how existing saved profiles are classified.
    /// </summary>
    private const int AppManagedPort = 23000;
    private const int ServicePort = 26000;

    private enum LocalMode
    { App, Service, Custom }

    /// <summary>
    /// Order matters here: the Local defaults come first, then a saved profile overrides them, and
    /// only then is the mode inferred from the final port.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Local)
        {
            _host = "localhost";
            _port = AppManagedPort;
        }

        if (Initial is AgentOSStandaloneProfile agentOs)
        {
            _host = agentOs.Host;
            _port = agentOs.Port;
            // A profile saved without a display id opens on display 1, the same lower bound Build
            // enforces.
            _displayId = agentOs.Display.Id ?? 1;
            _useSystemProxy = agentOs.UseSystemProxy;
        }

        // The mode is not saved, only derived from the port. For example, a saved port of 26000
        // opens as Service and 26001 opens as Custom. Remote profiles compute a mode too, but
        // never render it.
        _localMode = _port switch
        {
            AppManagedPort => LocalMode.App,
            ServicePort => LocalMode.Service,
            _ => LocalMode.Custom,
        };
    }

    /// <summary>
    /// Custom keeps whatever port is current. Switching from App to Custom therefore starts the
    /// field at 23000 rather than clearing it.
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

    /// <summary>
    /// Modes are mutually exclusive: the selected card gets the brand
    /// tint, the rest stay neutral.
    /// </summary>
    private string LocalOptionClass(LocalMode mode) =>
        "flex items-start gap-2.5 rounded-md border px-3 py-2.5 text-left transition-colors " +
        (_localMode == mode
            ? "border-primary bg-primary/5"
            : "border-border hover:border-muted-foreground/40 hover:bg-muted/30");

    private static readonly (LocalMode Mode, string Label, string Subtitle)[] LocalOptions =
    [
        (LocalMode.App, "Started by BridaVan Desktop", "Default. The app launches AgentOS when a run begins and stops it afterwards."),
        (LocalMode.Service, "Installed as a system service", "Use this if you ran the AgentOS installer. It stays running in the background."),
        (LocalMode.Custom, "A specific port", "For a controller you start yourself."),
    ];

    private const string InputClass =
        "block w-full h-9 px-3 py-1 text-sm font-mono border border-input rounded-md bg-background outline-none focus:border-ring focus:ring-2 focus:ring-ring/20";

    private const string FieldLabelClass =
        "text-xs font-medium text-muted-foreground uppercase tracking-wider";

    /// <summary>
    /// Sequence numbers are fixed per source location, not per item. The loop reuses 3–17 on every
    /// pass, and the branches never share a number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Local)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-span-2 flex flex-col gap-1.5");
            builder.AddMarkupContent(2, $"<span class=\"{FieldLabelClass}\">How AgentOS runs here</span>");
            foreach (var option in LocalOptions)
            {
                var mode = option.Mode;
                var selected = _localMode == mode;
                builder.OpenElement(3, "button");
                builder.AddAttribute(4, "type", "button");
                builder.AddAttribute(5, "class", LocalOptionClass(mode));
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLocalMode(mode)));

                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class",
                    "mt-0.5 inline-flex h-4 w-4 shrink-0 items-center justify-center rounded-full border " +
                    (selected ? "border-primary" : "border-input"));
                if (selected)
                    builder.AddMarkupContent(9, "<span class=\"h-2 w-2 rounded-full bg-primary\"></span>");
                builder.CloseElement();

                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "flex flex-col items-start text-left min-w-0");
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "text-sm leading-tight");
                builder.AddContent(14, option.Label);
                builder.CloseElement();
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "text-xs text-muted-foreground leading-snug");
                builder.AddContent(17, option.Subtitle);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            if (_localMode == LocalMode.Custom)
            {
                builder.OpenElement(18, "label");
                builder.AddAttribute(19, "class", "flex flex-col gap-1 col-span-2");
                builder.AddMarkupContent(20, $"<span class=\"{FieldLabelClass}\">Port</span>");
                builder.OpenElement(21, "input");
                builder.AddAttribute(22, "type", "number");
                // min and max only constrain the browser control. Build repeats the range check
                // because typed or bound values can still fall outside it.
                builder.AddAttribute(23, "min", "1");
                builder.AddAttribute(24, "max", "65535");
                builder.AddAttribute(25, "class", InputClass);
                builder.AddAttribute(26, "value", BindConverter.FormatValue(_port, CultureInfo.InvariantCulture));
                builder.AddAttribute(27, "onchange",
                    EventCallback.Factory.CreateBinder(this, (int value) => _port = value, _port, CultureInfo.InvariantCulture));
                // Tells the diff that the binder writes "value", so the rendered input stays in
                // step with _port after each change.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(28, "label");
            builder.AddAttribute(29, "class", "flex flex-col gap-1 col-span-2");
            builder.AddMarkupContent(30, $"<span class=\"{FieldLabelClass}\">Display</span>");
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "type", "number");
            builder.AddAttribute(33, "min", "1");
            builder.AddAttribute(34, "class", InputClass);
            builder.AddAttribute(35, "value", BindConverter.FormatValue(_displayId, CultureInfo.InvariantCulture));
            builder.AddAttribute(36, "onchange",
                EventCallback.Factory.CreateBinder(this, (int value) => _displayId = value, _displayId, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The child holds no state of its own. Each change flows back into these fields so
            // Build reads the latest values.
            builder.OpenComponent<AgentOsFields>(37);
            builder.AddComponentParameter(38, "Host", _host);
            builder.AddComponentParameter(39, "HostChanged",
                EventCallback.Factory.Create<string>(this, (string value) => _host = value));
            builder.AddComponentParameter(40, "Port", _port);
            builder.AddComponentParameter(41, "PortChanged",
                EventCallback.Factory.Create<int>(this, (int value) => _port = value));
            builder.AddComponentParameter(42, "DisplayId", _displayId);
            builder.AddComponentParameter(43, "DisplayIdChanged",
                EventCallback.Factory.Create<int>(this, (int value) => _displayId = value));
            builder.AddComponentParameter(44, "UseSystemProxy", _useSystemProxy);
            builder.AddComponentParameter(45, "UseSystemProxyChanged",
                EventCallback.Factory.Create<bool>(this, (bool value) => _useSystemProxy = value));
            builder.CloseComponent();
        }

        builder.OpenElement(46, "p");
        builder.AddAttribute(47, "class", "col-span-2 text-xs text-muted-foreground");
        builder.AddContent(48, "Don't have AgentOS on ");
        builder.AddContent(49, Local ? "this machine" : "that machine");
        builder.AddContent(50, "? ");
        builder.AddMarkupContent(51,
            "<a href=\"https://docs.agentos.example/docs/agentos\" target=\"_blank\" rel=\"noreferrer\" " +
            "class=\"text-primary underline underline-offset-2 hover:text-primary/80\">Download &amp; install AgentOS →</a>");
        builder.CloseElement();
    }

    public override ProfileBuildResult Build(
        string id,
        string name,
        string description,
        string devicePrompt)
    {
        // On the Local tab any stored host is ignored. A remote host is trimmed, so
        // whitespace-only counts as missing.
        var host = Local ? "localhost" : (_host ?? "").Trim();
        if (string.IsNullOrEmpty(host))
            return ProfileBuildResult.Fail("Host is required.");
        // The remote fields component is not shown to limit the port, so this is the only range
        // guarantee before saving.
        if (_port is < 1 or > 65535)
            return ProfileBuildResult.Fail("Port must be between 1 and 65535.");
        if (_displayId < 1)
            return ProfileBuildResult.Fail("Display id must be ≥ 1.");

        // The user session is always Current acquire in Foreground mode. Nothing in this editor
        // exposes it.
        return ProfileBuildResult.Ok(new AgentOSStandaloneProfile
        {
            Id = id,
            Name = name,
            Description = Trimmed(description),
            DevicePrompt = Trimmed(devicePrompt),
            Icon = Icon(Local ? "laptop" : "cloud"),
            Host = host,
            Port = _port,
            // On the Local tab the proxy option is hidden and this stays false.
            UseSystemProxy = !Local && _useSystemProxy,
            Display = new DisplayConfig { Id = _displayId },
            UserSession = new UserSessionConfig
            {
                Acquire = new CurrentConfig(),
                Mode = new ForegroundConfig(),
            },
        });
    }
}
