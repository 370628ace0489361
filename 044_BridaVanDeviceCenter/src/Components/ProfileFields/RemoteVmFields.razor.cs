using System.Globalization;
using System.Linq.Expressions;
using BridaVan.DeviceManagement.Provisioning;
using BridaVan.DeviceManagement.Provisioning.Idp;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DeviceCenter.Components.ProfileFields;

/// <summary>
/// Form fields for a cloud VM profile. The parent owns every value: each parameter comes with a
/// matching Changed callback, and this component only raises those callbacks instead of keeping its
/// own copies.
/// </summary>
public class RemoteVmFields : ComponentBase
{
    // Default = Azure.
    [Parameter] public string CloudProvider { get; set; } = "2";
    [Parameter] public string Preset { get; set; } = "";

    [Parameter] public string MachineType { get; set; } = "";
    [Parameter] public string SourceImage { get; set; } = "";

    [Parameter] public string DiskSizeGb { get; set; } = "60";

    [Parameter] public string TerminationMinutes { get; set; } = "";

    [Parameter] public string Lifecycle { get; set; } = "Persistent";

    [Parameter] public EventCallback<string> CloudProviderChanged { get; set; }
    [Parameter] public EventCallback<string> PresetChanged { get; set; }
    [Parameter] public EventCallback<string> MachineTypeChanged { get; set; }
    [Parameter] public EventCallback<string> SourceImageChanged { get; set; }
    [Parameter] public EventCallback<string> DiskSizeGbChanged { get; set; }
    [Parameter] public EventCallback<string> TerminationMinutesChanged { get; set; }
    [Parameter] public EventCallback<string> LifecycleChanged { get; set; }

    private const string FieldClass =
        "block w-full h-9 px-2 text-sm border border-input rounded-md bg-background outline-none focus:border-ring focus:ring-2 focus:ring-ring/20";

    private const string NumberClass =
        "h-9 px-2 text-sm border border-input rounded-md bg-background outline-none focus:border-ring focus:ring-2 focus:ring-ring/20";

    /// <summary>
    /// The getter reads the parameter and the setter raises the change callback, which lets the
    /// bind helpers and BbInput work against a parent-owned value.
    /// </summary>
    private string MachineTypeProxy
    {
        get => MachineType;
        set => MachineTypeChanged.InvokeAsync(value);
    }

    private string SourceImageProxy
    {
        get => SourceImage;
        set => SourceImageChanged.InvokeAsync(value);
    }

    private string LifecycleProxy
    {
        get => Lifecycle;
        set => LifecycleChanged.InvokeAsync(value);
    }

    /// <summary>
    /// An unparseable DiskSizeGb such as "" shows as 60. Writes go back to the parent as integer
    /// text, for example 120 becomes "120".
    /// </summary>
    private int DiskProxy { get => int.TryParse(DiskSizeGb, out var d) ? d : 60; set => DiskSizeGbChanged.InvokeAsync(value.ToString()); }
    private int? TerminationProxy
    {
        // An empty or unparseable value becomes null, which shows an empty box. Clearing the box
        // sends "" back to the parent.
        get => int.TryParse(TerminationMinutes, out var t) ? t : null;
        set => TerminationMinutesChanged.InvokeAsync(value?.ToString() ?? "");
    }


    /// <summary>
    /// Text that does not parse maps to 0, which matches the "0" provider value.
    /// </summary>
    private int ProviderInt => int.TryParse(CloudProvider, out var p) ? p : 0;
    /// <summary>
    /// Only active presets for the current provider are listed. The list is rebuilt on every
    /// access, so it follows provider changes without a cache.
    /// </summary>
    private IReadOnlyList<VmPresetResponse> PresetsForProvider =>
        _presets.Where(p => p.CloudProvider == ProviderInt && p.IsActive).ToList();
    // IDP cloud provider values and their labels.
    private static readonly (string Value, string Label)[] Providers =
    [
        ("0", "Google Cloud"),
        ("1", "AWS"),
        ("2", "Azure")
    ];

    [Inject] private ProvisioningService Provisioning { get; set; } = null!;

    private IReadOnlyList<InstanceTypeInfo> _machineTypes = Array.Empty<InstanceTypeInfo>();
    private IReadOnlyList<VmImageInfo> _images = Array.Empty<VmImageInfo>();
    private IReadOnlyList<VmPresetResponse> _presets = Array.Empty<VmPresetResponse>();
    private bool _loading = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Cloud provider
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "flex flex-col gap-1");
        builder.AddMarkupContent(2, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Cloud provider</span>\n    ");
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "value", CloudProvider);
        builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnProviderChanged));
        builder.AddAttribute(6, "class", FieldClass);
        // The sequence numbers stay fixed inside the loop, as the render tree diff requires; each
        // option is told apart by its position.
        foreach (var (value, label) in Providers)
        {
            builder.OpenElement(7, "option");
            builder.AddAttribute(8, "value", value);
            builder.AddContent(9, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n\n");

        // Lifecycle
        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "flex flex-col gap-1");
        builder.AddMarkupContent(13, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Lifecycle</span>\n    ");
        builder.OpenElement(14, "select");
        builder.AddAttribute(15, "class", FieldClass);
        builder.AddAttribute(16, "value", BindConverter.FormatValue(LifecycleProxy, (CultureInfo?)null));
        builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, v => LifecycleProxy = v, LifecycleProxy, (CultureInfo?)null));
        // This tells the renderer that onchange updates the value attribute, so the select and the
        // bound value stay in sync.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(18, "option");
        builder.AddAttribute(19, "value", "Persistent");
        builder.AddMarkupContent(20, "Persistent — stop on Stop");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n        ");
        builder.OpenElement(22, "option");
        builder.AddAttribute(23, "value", "Ephemeral");
        builder.AddMarkupContent(24, "Ephemeral — terminate on Stop");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");
        builder.OpenElement(26, "option");
        builder.AddAttribute(27, "value", "AlwaysOn");
        builder.AddMarkupContent(28, "Always-on — never tear down");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n\n");

        // Preset
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "flex flex-col gap-1 col-span-2");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "flex items-center gap-2");
        builder.AddMarkupContent(34, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Preset</span>");
        if (_loading)
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "text-[10px] text-muted-foreground inline-flex items-center gap-1");
            builder.OpenComponent<LucideIcon>(37);
            builder.AddComponentParameter(38, "Name", "loader-circle");
            builder.AddComponentParameter(39, "Size", 11);
            builder.AddComponentParameter(40, "Class", "animate-spin");
            builder.CloseComponent();
            builder.AddMarkupContent(41, " loading from IDP…\n            ");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "title", "Reload from IDP");
            // Refresh runs the same load as initialization, including filling in defaults.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.AddAttribute(46, "class", "text-[11px] text-muted-foreground inline-flex items-center gap-1 hover:text-foreground");
            builder.OpenComponent<LucideIcon>(47);
            builder.AddComponentParameter(48, "Name", "refresh-cw");
            builder.AddComponentParameter(49, "Size", 11);
            builder.CloseComponent();
            builder.AddMarkupContent(50, " refresh\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n    ");
        builder.OpenElement(52, "select");
        builder.AddAttribute(53, "value", Preset);
        builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPresetChanged));
        builder.AddAttribute(55, "class", FieldClass);
        builder.OpenElement(56, "option");
        // The option with an empty value stands for custom mode, which matches the empty-Preset
        // check in SelectedPreset.
        builder.AddAttribute(57, "value");
        builder.AddMarkupContent(58, "Custom — choose machine type &amp; image");
        builder.CloseElement();
        foreach (var preset in PresetsForProvider)
        {
            builder.OpenElement(59, "option");
            builder.AddAttribute(60, "value", preset.Id);
            // DisplayName is shown when present, otherwise Name.
            builder.AddContent(61, preset.DisplayName ?? preset.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The warning shows only after loading ends with no machine types, no images and no
        // presets for this provider. At that point the user can type the values by hand.
        if (!_loading && _machineTypes.Count == 0 && _images.Count == 0 && PresetsForProvider.Count == 0)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "col-span-2 flex items-start gap-2.5 rounded-md border border-dashed border-amber-300 bg-amber-50 px-3 py-2 text-[11px] text-amber-800");
            builder.OpenComponent<LucideIcon>(64);
            builder.AddComponentParameter(65, "Name", "triangle-alert");
            builder.AddComponentParameter(66, "Size", 12);
            builder.AddComponentParameter(67, "Class", "shrink-0 mt-0.5");
            builder.CloseComponent();
            builder.AddMarkupContent(68, "\n        ");
            builder.AddMarkupContent(69, "<span>\n            Couldn't load the IDP catalog for this provider. Set the API key in\n            <span class=\"font-medium\">Settings → IDP</span> and <span class=\"font-medium\">refresh</span>,\n            or type a machine type / image below.\n        </span>");
            builder.CloseElement();
        }

        // With a preset selected, its machine type, image and disk are shown read-only and the
        // editable fields are hidden.
        var selected = SelectedPreset;
        if (selected != null)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "col-span-2 flex flex-col gap-0.5 rounded-md border border-input bg-muted/40 px-3 py-2 text-xs");
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "font-medium");
            builder.AddContent(74, selected.DisplayName ?? selected.Name);
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n        ");
            builder.OpenElement(76, "span");
            builder.AddAttribute(77, "class", "font-mono text-[11px] text-muted-foreground");
            builder.AddContent(78, selected.InstanceType);
            builder.AddMarkupContent(79, " · ");
            builder.AddContent(80, selected.ImageId);
            builder.AddMarkupContent(81, " · ");
            builder.AddContent(82, (object)selected.DiskSizeGb);
            builder.AddMarkupContent(83, " GB\n        ");
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(selected.Description))
            {
                builder.OpenElement(84, "span");
                builder.AddAttribute(85, "class", "text-[11px] text-muted-foreground");
                builder.AddContent(86, selected.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            // Machine type
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "flex flex-col gap-1 col-span-2");
            builder.AddMarkupContent(89, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Machine type</span>");
            // A dropdown is used when the catalog has entries; otherwise free text is entered
            // through BbInput.
            if (_machineTypes.Count > 0)
            {
                builder.OpenElement(90, "select");
                builder.AddAttribute(91, "value", MachineType);
                builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMachineTypeChanged));
                builder.AddAttribute(93, "class", FieldClass);
                // Entries with a null Name are skipped because the Name becomes the option value.
                foreach (var machine in _machineTypes.Where(m => m.Name != null))
                {
                    builder.OpenElement(94, "option");
                    builder.AddAttribute(95, "value", machine.Name);
                    builder.AddContent(96, MachineLabel(machine));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<BbInput>(97);
                builder.AddComponentParameter(98, "Placeholder", "e.g. e2-standard-4");
                builder.AddComponentParameter(99, "Class", "text-sm font-mono");
                builder.AddComponentParameter(100, "Value", MachineTypeProxy);
                builder.AddComponentParameter(101, "ValueChanged", EventCallback.Factory.Create<string>(this, v => MachineTypeProxy = v));
                builder.AddComponentParameter(102, "ValueExpression", (Expression<Func<string>>)(() => MachineTypeProxy));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Image
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "flex flex-col gap-1 col-span-2");
            builder.AddMarkupContent(105, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Image</span>");
            if (_images.Count > 0)
            {
                builder.OpenElement(106, "select");
                builder.AddAttribute(107, "value", SourceImage);
                builder.AddAttribute(108, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSourceImageChanged));
                builder.AddAttribute(109, "class", FieldClass);
                // Entries with a null Name are skipped because the Name becomes the option value.
                // Description, when present, is used as the visible label.
                foreach (var image in _images.Where(i => i.Name != null))
                {
                    builder.OpenElement(110, "option");
                    builder.AddAttribute(111, "value", image.Name);
                    builder.AddContent(112, image.Description ?? image.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<BbInput>(113);
                builder.AddComponentParameter(114, "Placeholder", "e.g. windows-2022");
                builder.AddComponentParameter(115, "Class", "text-sm font-mono");
                builder.AddComponentParameter(116, "Value", SourceImageProxy);
                builder.AddComponentParameter(117, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SourceImageProxy = v));
                builder.AddComponentParameter(118, "ValueExpression", (Expression<Func<string>>)(() => SourceImageProxy));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Disk
            builder.OpenElement(119, "label");
            builder.AddAttribute(120, "class", "flex flex-col gap-1 col-span-2");
            builder.AddMarkupContent(121, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Disk (GB)</span>\n        ");
            builder.OpenElement(122, "input");
            builder.AddAttribute(123, "type", "number");
            builder.AddAttribute(124, "min", "10");
            builder.AddAttribute(125, "class", NumberClass);
            // The invariant culture keeps the number format the same whatever the user's locale
            // is.
            builder.AddAttribute(126, "value", BindConverter.FormatValue(DiskProxy, CultureInfo.InvariantCulture));
            builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder(this, v => DiskProxy = v, DiskProxy, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Auto-terminate
        builder.OpenElement(128, "label");
        builder.AddAttribute(129, "class", "flex flex-col gap-1 col-span-2");
        builder.AddMarkupContent(130, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Auto-terminate after (min) <span class=\"opacity-60 normal-case\">(optional)</span></span>\n    ");
        builder.OpenElement(131, "input");
        builder.AddAttribute(132, "type", "number");
        builder.AddAttribute(133, "min", "0");
        builder.AddAttribute(134, "class", NumberClass);
        // A null value renders as an empty input, so no auto-terminate time is sent.
        builder.AddAttribute(135, "value", BindConverter.FormatValue(TerminationProxy, CultureInfo.InvariantCulture));
        builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this, v => TerminationProxy = v, TerminationProxy, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(137, "\n\n");
        builder.AddMarkupContent(138, "<p class=\"col-span-2 text-xs text-muted-foreground\">\n    Creates and boots an BridaVan cloud VM (IDP) on Start, reached over its BridaVan AgentOS.\n    Presets &amp; catalog load from IDP once you add an API key in\n    <span class=\"font-medium\">Settings → IDP</span>.\n</p>");
    }

    /// <summary>
    /// The catalog and presets load on first render; later reloads come from the refresh button or
    /// a provider change.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // The flag is set and a render is forced before the first await, so the spinner replaces
        // the refresh button while the service calls run.
        _loading = true;
        _machineTypes = Array.Empty<InstanceTypeInfo>();
        _images = Array.Empty<VmImageInfo>();
        StateHasChanged();
        try
        {
            (_machineTypes, _images) = await Provisioning.GetIdpCatalogAsync(ProviderInt);
            _presets = await Provisioning.ListIdpPresetsAsync();
            // Defaults are filled in only in custom mode and only for fields that are still empty,
            // so a value the user already set is never overwritten on reload. Each default is the
            // first catalog entry with a non-null Name.
            if (SelectedPreset == null)
            {
                if (string.IsNullOrEmpty(MachineType) && _machineTypes.FirstOrDefault()?.Name is { } firstMachine)
                    await MachineTypeChanged.InvokeAsync(firstMachine);
                if (string.IsNullOrEmpty(SourceImage) && _images.FirstOrDefault()?.Name is { } firstImage)
                    await SourceImageChanged.InvokeAsync(firstImage);
            }
        }
        catch
        {
            /* manual entry / presets still usable */
        }

        // This runs whether the load succeeded or failed, so the form never stays stuck in the
        // loading state.
        _loading = false;
        StateHasChanged();
    }

    /// <summary>
    /// A preset counts as selected only if Preset is non-empty and matches the Id of a loaded
    /// preset. An id that is not in the list, including while presets are still loading, gives
    /// null, so the manual machine type, image and disk fields show instead.
    /// </summary>
    private VmPresetResponse? SelectedPreset => string.IsNullOrEmpty(Preset) ? null : _presets.FirstOrDefault(p => p.Id == Preset);

    private async Task OnProviderChanged(ChangeEventArgs e)
    {
        // A null select value falls back to "0", the first entry in Providers.
        await CloudProviderChanged.InvokeAsync(e.Value?.ToString() ?? "0");
        // Presets are listed per provider, so a kept preset id could point at another provider's
        // preset.
        await PresetChanged.InvokeAsync(""); // preset catalogs are per provider, so drop the selection
        await LoadAsync();
    }

    private Task OnPresetChanged(ChangeEventArgs e) => PresetChanged.InvokeAsync(e.Value?.ToString() ?? "");

    private Task OnMachineTypeChanged(ChangeEventArgs e) => MachineTypeChanged.InvokeAsync(e.Value?.ToString() ?? "");

    private Task OnSourceImageChanged(ChangeEventArgs e) => SourceImageChanged.InvokeAsync(e.Value?.ToString() ?? "");

    /// <summary>
    /// Machines with VCpus of zero or less show their name only. MemoryMb is shown in GB with at
    /// most one decimal, for example 16384 gives "16 GB" and 3584 gives "3.5 GB".
    /// </summary>
    private static string MachineLabel(InstanceTypeInfo m) =>
        m.VCpus <= 0 ? (m.Name ?? "") : $"{m.Name} · {m.VCpus} vCPU · {m.MemoryMb / 1024.0:0.#} GB";
}
