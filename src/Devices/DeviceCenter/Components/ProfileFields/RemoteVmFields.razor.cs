using System.Globalization;
using BridaVan.DeviceManagement.Provisioning.Idp;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileFields;

/// <summary>
/// Editable fields for a <c>remote-vm</c> profile. The cloud provider, preset, machine
/// type and image are picked from the IDP catalog when it loads, and typed in otherwise.
/// Every edit is reported through the matching <c>...Changed</c> callback.
/// </summary>
public partial class RemoteVmFields : ComponentBase
{
    // The Preset select's value for "Custom — choose machine type & image".
    private const string CustomPreset = "";

    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// This resolves optionally rather than being injected, so a host without IdpProvisioner still
    /// renders. In that case the lists stay empty and the fields take typed values.
    /// </summary>
    private IdpProvisioner? Provisioner => Services.GetService<IdpProvisioner>();

    [Parameter]
    public string CloudProvider { get; set; } = "2";

    [Parameter]
    public string Preset { get; set; } = "";

    [Parameter]
    public string MachineType { get; set; } = "";

    [Parameter]
    public string SourceImage { get; set; } = "";

    [Parameter]
    public string DiskSizeGb { get; set; } = "60";

    [Parameter]
    public string TerminationMinutes { get; set; } = "";

    // The profile's lifecycle: what Start/Stop do to the VM the profile provisions.
    [Parameter]
    public string Lifecycle { get; set; } = "Persistent";

    [Parameter]
    public EventCallback<string> CloudProviderChanged { get; set; }

    [Parameter]
    public EventCallback<string> PresetChanged { get; set; }

    [Parameter]
    public EventCallback<string> MachineTypeChanged { get; set; }

    [Parameter]
    public EventCallback<string> SourceImageChanged { get; set; }

    [Parameter]
    public EventCallback<string> DiskSizeGbChanged { get; set; }

    [Parameter]
    public EventCallback<string> TerminationMinutesChanged { get; set; }

    [Parameter]
    public EventCallback<string> LifecycleChanged { get; set; }

    /// <summary>
    /// The lifecycle this profile stores — used to label a custom lifecycle that the
    /// select doesn't offer as one of its own values.
    /// </summary>
    [Parameter]
    public Declarations.Provisioning.Lifecycle? StoredLifecycle { get; set; }

    /// <summary>
    /// "Custom" is offered only when the profile already holds it, so a stored custom lifecycle
    /// shows as selected while the select never offers it as a new choice.
    /// </summary>
    private string[] LifecycleValues
        => Lifecycle != "Custom"
            ? ["Persistent", "Ephemeral", "AlwaysOn"]
            : ["Persistent", "Ephemeral", "AlwaysOn", "Custom"];

    /// <summary>
    /// The display text for a lifecycle value; a custom one is labelled from the stored
    /// lifecycle.
    /// </summary>
    private string LifecycleLabel(string value) => value switch
    {
        "Persistent" => "Persistent — stop on Stop",
        "Ephemeral" => "Ephemeral — terminate on Stop",
        "AlwaysOn" => "Always-on — never tear down",
        "Custom" => ProfileEditors.ProfileEditorLifecycle.CustomLabel(StoredLifecycle),
        _ => value ?? "",
    };

    // The CloudProvider ordinals and their display names.
    private static readonly (string Value, string Text)[] Providers =
    [
        ("0", "Google Cloud"),
        ("1", "AWS"),
        ("2", "Azure"),
    ];

    /// <summary>
    /// These stay empty until a load succeeds, and the alert and free-text fallbacks in the markup
    /// depend on that.
    /// </summary>
    private IReadOnlyList<InstanceTypeInfo> _machineTypes = [];
    private IReadOnlyList<VmImageInfo> _images = [];
    private IReadOnlyList<VmPresetResponse> _presets = [];
    private bool _loading = true;

    /// <summary>
    /// The user's raw edit normalised to an invariant integer. Anything that doesn't
    /// parse, empty included, gives empty out.
    /// </summary>
    private static string Optional(string? text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n.ToString(CultureInfo.InvariantCulture)
            : "";

    /// <summary>
    /// The tuple's default has a null Text, so an unknown value falls through to the value itself,
    /// and then to empty text.
    /// </summary>
    private static string ProviderLabel(string? value) =>
        Providers.FirstOrDefault(p => p.Value == value).Text ?? value ?? "";

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Fetches the provider's machine-type and image catalogue and the preset list
    /// through the IDP provisioner. Empty when the provisioner is missing or the call
    /// fails; the fields then fall back to free-text so nothing dead-ends.
    /// </summary>
    private async Task LoadAsync()
    {
        // This is set again on every reload, which hides the Refresh link while a load is in
        // flight.
        _loading = true;
        _machineTypes = [];
        _images = [];
        StateHasChanged();
        try
        {
            var provisioner = Provisioner;

            // Catalog (machine types, images) per provider, presets for all providers.
            (_machineTypes, _images) = provisioner is null ? ([], []) : await provisioner.GetCatalogAsync(ProviderInt);
            _presets = provisioner is null ? [] : await provisioner.ListPresetsAsync();

            // No preset: pre-select the first machine type / image so the form always
            // carries real values. After that the user only overrides.
            if (SelectedPreset is null)
            {
                // Only an empty field is filled, so a stored machine type or image is never
                // overwritten on load or refresh. When the catalog comes back empty, nothing is
                // reported.
                if (string.IsNullOrEmpty(MachineType) && _machineTypes.FirstOrDefault()?.Name is { } name)
                {
                    await MachineTypeChanged.InvokeAsync(name);
                }

                if (string.IsNullOrEmpty(SourceImage) && _images.FirstOrDefault()?.Name is { } image)
                {
                    await SourceImageChanged.InvokeAsync(image);
                }
            }
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // No IDP service reachable — leave the lists empty.
        }

        // This runs after both success and a tolerated failure, so the form always leaves the
        // loading state. An exception that isn't tolerated propagates and leaves _loading true.
        _loading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Switching provider invalidates every choice tied to the previous catalog —
    /// machine types and images are provider-specific names. Clear them, then reload.
    /// </summary>
    private async Task OnProviderChangedAsync(string provider)
    {
        // A null selection is reported as "0". Preset, machine type and image are cleared before
        // the reload, which lets LoadAsync see no preset and empty fields and then pre-select from
        // the new catalog.
        await CloudProviderChanged.InvokeAsync(provider ?? "0");
        await PresetChanged.InvokeAsync("");
        await MachineTypeChanged.InvokeAsync("");
        await SourceImageChanged.InvokeAsync("");
        await LoadAsync();
    }

    private int ProviderInt => int.TryParse(CloudProvider, out var v) ? v : 0;

    /// <summary>
    /// Only active presets for the current provider are listed. A selected preset that is inactive
    /// or belongs to another provider still resolves through SelectedPreset, but it gets no item of
    /// its own here.
    /// </summary>
    private IReadOnlyList<VmPresetResponse> GetPresetsForProvider() =>
        _presets.Where(p => p.CloudProvider == ProviderInt && p.IsActive).ToList();

    private string PresetLabel(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "Custom — choose machine type & image";
        }

        var preset = _presets.FirstOrDefault(p => p.Id == id);
        return preset is null ? id : (preset.DisplayName ?? preset.Name ?? id);
    }

    /// <summary>
    /// The lookup runs across every provider's presets, not only the current one's. A preset id
    /// that stays unmatched leaves this null, and PresetNotLoaded then takes over.
    /// </summary>
    private VmPresetResponse? SelectedPreset =>
        string.IsNullOrEmpty(Preset) ? null : _presets.FirstOrDefault(p => p.Id == Preset);

    /// <summary>
    /// The value came from a list that hasn't loaded — we keep it as a fallback rather
    /// than presenting a select with no option matching its own value.
    /// </summary>
    private bool PresetNotLoaded =>
        !string.IsNullOrEmpty(Preset) && SelectedPreset is null;

    /// <summary>
    /// A name missing from the catalog is shown as it stands, so a stored or typed value still gets
    /// a label.
    /// </summary>
    private string MachineTypeLabel(string? name)
    {
        var m = _machineTypes.FirstOrDefault(t => t.Name == name);
        return m is null ? name ?? "" : InstanceLabel(m);
    }

    private string ImageLabel(string? name)
    {
        var i = _images.FirstOrDefault(x => x.Name == name);
        return i is null ? name ?? "" : (i.Description ?? i.Name ?? "");
    }

    /// <summary>
    /// Memory is shown in GB with at most one decimal: 16384 MB gives "16", and 1536 MB gives
    /// "1.5". When VCpus is 0 or less, only the name is shown.
    /// </summary>
    private static string InstanceLabel(InstanceTypeInfo m) =>
        m.VCpus > 0 ? $"{m.Name} · {m.VCpus} vCPU · {m.MemoryMb / 1024d:0.#} GB" : (m.Name ?? "");
}
