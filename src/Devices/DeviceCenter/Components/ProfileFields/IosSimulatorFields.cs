using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Materialization.IosSimulator;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileFields;

/// <summary>
/// The iOS-simulator-specific inspector fields: which simulator, its lifecycle, headless mode, and
/// its device + iOS version (chosen from what simctl knows).
/// Value in, value-changed out, like every profile field.
/// </summary>
public class IosSimulatorFields : ComponentBase
{
    /// <summary>
    /// The device type a simulator starts out with when none has been chosen.
    /// </summary>
    public const string DefaultDeviceType = "iPhone 15";

    /// <summary>The "latest available runtime" sentinel — an empty Runtime property.</summary>
    private const string LatestRuntime = "";
    private const string LatestRuntimeLabel = "Latest available";

    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// This is looked up on each access rather than cached, and it may be null.
    /// </summary>
    private IosSimulatorProvisioner? Provisioner => Services.GetService<IosSimulatorProvisioner>();

    private IReadOnlyList<IosDeviceType> _deviceTypes = Array.Empty<IosDeviceType>();
    private IReadOnlyList<IosRuntime> _runtimes = Array.Empty<IosRuntime>();
    private bool _loading = true;

    /// <summary>simctl device name of the simulator.</summary>
    [Parameter] public string SimName { get; set; } = "bridavan-ios";

    [Parameter] public EventCallback<string> DeviceTypeChanged { get; set; }
    [Parameter] public EventCallback<string> RuntimeChanged { get; set; }

    /// <summary>
    /// The chosen device type — the system's identifier. A non-default one that simctl no longer
    /// lists is kept as an extra option rather than replaced.
    /// </summary>
    [Parameter] public string DeviceType { get; set; } = DefaultDeviceType;

    /// <summary>The simulator / iOS runtime identifier; "" = latest available.</summary>
    [Parameter] public string Runtime { get; set; } = "";

    /// <summary>Whether the simulator runs without a window.</summary>
    [Parameter] public bool Headless { get; set; }

    [Parameter] public EventCallback<bool> HeadlessChanged { get; set; }

    /// <summary>Persistent / Ephemeral / AlwaysOn, or a Custom value.</summary>
    [Parameter] public string Lifecycle { get; set; } = "Persistent";

    [Parameter] public EventCallback<string> LifecycleChanged { get; set; }

    /// <summary>
    /// Whether the simulator was made outside BridaVan. Its device and iOS version are then not offered
    /// for change, and the Ephemeral choice is hidden.
    /// </summary>
    [Parameter] public bool Adopted { get; set; }

    /// <summary>
    /// The stored lifecycle — it can be a Custom value that this editor's own picker can't show.
    /// </summary>
    [Parameter]
    public Lifecycle StoredLifecycle { get; set; }

    /// <summary>
    /// The lifecycle choices depend on the parameters. Ephemeral is withheld for adopted
    /// simulators, and Custom appears only when the current value already is Custom, so the picker
    /// can display it but never offers it as a new choice.
    /// </summary>
    private IEnumerable<string> LifecycleValues
    {
        get
        {
            yield return "Persistent";
            if (!Adopted)
            {
                yield return "Ephemeral";
            }

            yield return "AlwaysOn";
            // Without this item the select would hold a value that has no matching option.
            if (Lifecycle == "Custom") // a Custom lifecycle: show it as a choice
            {
                yield return "Custom";
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(2);
            field.AddComponentParameter(3, "For", "simulator-name");
            field.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(5, "Simulator")));
            field.CloseComponent();
            field.OpenComponent<CodeInput>(6);
            field.AddComponentParameter(7, "Id", "simulator-name");
            field.AddComponentParameter(8, "Value", SimName);
            // The simulator name is shown read-only. It is a parameter that this form never
            // changes.
            field.AddComponentParameter(9, "Disabled", true);
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbField>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(12);
            field.AddComponentParameter(13, "For", "simulator-lifecycle");
            field.AddAttribute(14, "ChildContent", (RenderFragment)(label => label.AddContent(15, "Lifecycle")));
            field.CloseComponent();
            field.OpenComponent<BbSelect<string>>(16);
            field.AddComponentParameter(17, "Value", Lifecycle);
            // The callbacks are rewrapped with this component as the receiver, so a change also
            // re-renders this component after the parent handles it.
            field.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, LifecycleChanged));
            field.AddComponentParameter(19, "DisplayTextSelector", new Func<string, string>(LifecycleLabel));
            field.AddAttribute(20, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(21);
                select.AddComponentParameter(22, "id", "simulator-lifecycle");
                select.AddComponentParameter(23, "Class", "w-full");
                select.AddAttribute(24, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(25);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.OpenComponent<BbSelectContent<string>>(26);
                select.AddAttribute(27, "ChildContent", (RenderFragment)(content =>
                {
                    foreach (var value in LifecycleValues)
                    {
                        content.OpenComponent<BbSelectItem<string>>(28);
                        content.AddComponentParameter(29, "Value", value);
                        content.AddComponentParameter(30, "Text", LifecycleLabel(value));
                        content.CloseComponent();
                    }
                }));
                select.CloseComponent();
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "flex items-center gap-2 col-span-2");
        builder.OpenComponent<BbCheckbox>(33);
        builder.AddComponentParameter(34, "Id", "simulator-headless");
        builder.AddComponentParameter(35, "Checked", Headless);
        builder.AddComponentParameter(36, "CheckedChanged", EventCallback.Factory.Create<bool>(this, HeadlessChanged));
        builder.CloseComponent();
        builder.OpenComponent<BbLabel>(37);
        builder.AddComponentParameter(38, "For", "simulator-headless");
        builder.AddComponentParameter(39, "Class", "font-normal");
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(label => label.AddContent(41, "Headless (no window)")));
        builder.CloseComponent();
        builder.CloseElement();

        // An adopted simulator gets only an explanation in place of the device and runtime
        // pickers, so neither can be changed from this form.
        if (Adopted)
        {
            builder.AddMarkupContent(42,
                "<p class=\"col-span-2 text-xs text-muted-foreground\">\n        This simulator was made outside BridaVan. BridaVan boots and shuts it down, and never changes its\n        device or iOS version.\n    </p>");
        }
        else
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "flex flex-col gap-1 col-span-2");

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "flex items-center gap-2");
            builder.AddMarkupContent(47, "<span class=\"text-sm font-medium\">Device &amp; iOS version</span>");
            // The Refresh link is replaced by the spinner during a load, which keeps a second
            // reload from starting while one is already in progress.
            if (_loading)
            {
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "text-xs text-muted-foreground inline-flex items-center gap-1");
                builder.OpenComponent<BbSpinner>(50);
                builder.AddComponentParameter(51, "Size", SpinnerSize.Small);
                builder.CloseComponent();
                builder.AddContent(52, " Loading from simctl…");
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<TextLink>(53);
                builder.AddComponentParameter(54, "Tone", TextLinkTone.Muted);
                builder.AddComponentParameter(55, "Icon", "refresh-cw");
                builder.AddComponentParameter(56, "title", "Refresh from simctl");
                builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ReloadAsync)));
                builder.AddAttribute(58, "ChildContent", (RenderFragment)(link => link.AddContent(59, "Refresh")));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "grid grid-cols-2 gap-2");

            builder.OpenComponent<BbSelect<string>>(62);
            builder.AddComponentParameter(63, "Value", DeviceType);
            builder.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<string>(this, DeviceTypeChanged));
            // The selects stay disabled while a load is running, so the user can't pick from a
            // list that is about to be replaced.
            builder.AddComponentParameter(65, "Disabled", _loading);
            builder.AddComponentParameter(66, "DisplayTextSelector", new Func<string, string>(DeviceTypeLabel));
            builder.AddAttribute(67, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(68);
                select.AddComponentParameter(69, "aria-label", "Device");
                select.AddComponentParameter(70, "Class", "w-full");
                select.AddAttribute(71, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(72);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.OpenComponent<BbSelectContent<string>>(73);
                select.AddAttribute(74, "ChildContent", (RenderFragment)(content =>
                {
                    foreach (var deviceType in _deviceTypes)
                    {
                        content.OpenComponent<BbSelectItem<string>>(75);
                        content.AddComponentParameter(76, "Value", deviceType.Identifier);
                        content.AddComponentParameter(77, "Text", deviceType.Name);
                        content.CloseComponent();
                    }
                }));
                select.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BbSelect<string>>(78);
            builder.AddComponentParameter(79, "Value", Runtime);
            builder.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<string>(this, RuntimeChanged));
            builder.AddComponentParameter(81, "Disabled", _loading);
            builder.AddComponentParameter(82, "DisplayTextSelector", new Func<string, string>(RuntimeLabel));
            // The placeholder is set on both the select and its value display, so the
            // latest-runtime label shows even before any item has been matched.
            builder.AddComponentParameter(83, "Placeholder", LatestRuntimeLabel);
            builder.AddAttribute(84, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(85);
                select.AddComponentParameter(86, "aria-label", "iOS version");
                select.AddComponentParameter(87, "Class", "w-full");
                select.AddAttribute(88, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(89);
                    trigger.AddComponentParameter(90, "Placeholder", LatestRuntimeLabel);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.OpenComponent<BbSelectContent<string>>(91);
                select.AddAttribute(92, "ChildContent", (RenderFragment)(content =>
                {
                    // The "latest available" item always comes first, with the empty-string value,
                    // so an empty Runtime always matches an option even when simctl lists no
                    // runtimes.
                    content.OpenComponent<BbSelectItem<string>>(93);
                    content.AddComponentParameter(94, "Value", LatestRuntime);
                    content.AddComponentParameter(95, "Text", LatestRuntimeLabel);
                    content.CloseComponent();
                    foreach (var runtime in _runtimes)
                    {
                        content.OpenComponent<BbSelectItem<string>>(96);
                        content.AddComponentParameter(97, "Value", runtime.Identifier);
                        content.AddComponentParameter(98, "Text", runtime.Name);
                        content.CloseComponent();
                    }
                }));
                select.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(99,
            "<p class=\"col-span-2 text-xs text-muted-foreground\">\n    Boots a local iOS simulator on Start (created on first run) — macOS only. If Xcode\n    or <span class=\"font-mono\">idb_companion</span> is missing, the\n    <span class=\"font-medium\">Set up</span> button on the device card shows what to install.\n</p>");
    }

    /// <summary>
    /// Any value that isn't known falls through and is shown as it stands. A null value becomes an
    /// empty label.
    /// </summary>
    private string LifecycleLabel(string? value)
        => value switch
        {
            "Persistent" => "Persistent — reuse, shut down on Stop",
            "Ephemeral" => "Ephemeral — fresh, delete on Stop",
            "AlwaysOn" => "Always-on — never tear down",
            // A stored lifecycle this form can't edit — keep ITS label rather than coercing it.
            "Custom" => ProfileEditorLifecycle.CustomLabel(StoredLifecycle),
            _ => value ?? "",
        };

    /// <summary>
    /// A listed identifier shows its simctl name. An unlisted one shows the raw identifier, and
    /// null shows an empty string.
    /// </summary>
    private string DeviceTypeLabel(string? id)
        => _deviceTypes.FirstOrDefault(d => d.Identifier == id)?.Name ?? id ?? "";

    /// <summary>
    /// Both null and the empty string mean the latest available runtime, so both get that label. A
    /// runtime no longer listed shows its identifier.
    /// </summary>
    private string RuntimeLabel(string? id)
        => string.IsNullOrEmpty(id)
            ? LatestRuntimeLabel
            : _runtimes.FirstOrDefault(r => r.Identifier == id)?.Name ?? id;

    /// <summary>
    /// Adopted simulators skip the simctl load entirely. _loading starts true, so it has to be
    /// cleared here, or the form would keep showing the loading state.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        // An adopted simulator's device and iOS version aren't offered, so there is nothing to load.
        if (!Adopted)
        {
            // The first load may use cached lists. Only the Refresh link asks for fresh ones.
            return ReloadAsync(forceRefresh: false);
        }

        _loading = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// This parameterless overload matches the Func&lt;Task&gt; the Refresh link's OnClick needs,
    /// and it always forces a refresh.
    /// </summary>
    private Task ReloadAsync()
        => ReloadAsync(forceRefresh: true);

    /// <summary>
    /// Loads the device types and runtimes simctl offers. When the selected device type isn't
    /// listed, the default one is snapped to the first listed type, while a non-default one is kept
    /// as an extra option, so a stale display default never rewrites a stored choice.
    /// </summary>
    private async Task ReloadAsync(bool forceRefresh)
    {
        // The spinner is shown and both selects are disabled before the awaits. The finally block
        // clears the flag even if a list call throws, so the form can't stay stuck in the loading
        // state.
        _loading = true;
        StateHasChanged();
        try
        {
            // The provisioner is resolved optionally from the service provider, so a host that
            // doesn't register it gets empty lists instead of a failed injection.
            _deviceTypes = Provisioner is { } p ? await p.ListDeviceTypesAsync(forceRefresh) : [];
            _runtimes = Provisioner is { } q ? await q.ListRuntimesAsync(forceRefresh) : [];

            // The snap-or-keep step runs only when simctl returned at least one type. With an
            // empty list (no provisioner registered, or nothing installed) the stored DeviceType
            // is left alone, and _deviceTypes[0] is never read.
            if (_deviceTypes.Count > 0 && _deviceTypes.All(d => d.Identifier != DeviceType))
            {
                await KeepOrSnapDeviceTypeAsync();
            }
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    private async Task KeepOrSnapDeviceTypeAsync()
    {
        if (DeviceType != DefaultDeviceType)
        {
            // A non-default device type that simctl no longer lists is appended as its own option,
            // with the identifier doubling as the name, so the select can still show it. The
            // stored value is never rewritten here.
            _deviceTypes = [.. _deviceTypes, new IosDeviceType(DeviceType, DeviceType, "")];
            return;
        }

        // Only the untouched default is snapped, and only to the first listed type. The caller
        // gets the change through DeviceTypeChanged rather than having the parameter set directly,
        // because value in, value-changed out is the rule for every profile field.
        await DeviceTypeChanged.InvokeAsync(_deviceTypes[0].Identifier);
    }
}
