namespace BridaVan.Devices.DeviceCenter.Components.ProfileFields;

using System.Runtime.InteropServices;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

public class AndroidEmulatorFields : ComponentBase
{
    /// <summary>Raised with the composed <c>sdkmanager</c> package.</summary>
    [Parameter]
    public EventCallback<string> SystemImageChanged { get; set; }

    [Parameter]
    public string AvdName { get; set; } = "bridavan-android";

    [Parameter]
    public string SystemImage { get; set; } = AndroidEmulatorProvisioner.DefaultSystemImage;

    /// <summary>The device profile, e.g. <c>pixel_9</c>.</summary>
    [Parameter]
    public string DeviceProfile { get; set; } = "pixel_9";

    /// <summary>Raised with the chosen device profile.</summary>
    [Parameter]
    public EventCallback<string> DeviceProfileChanged { get; set; }

    [Parameter]
    public bool Headless { get; set; }

    [Parameter]
    public EventCallback<bool> HeadlessChanged { get; set; }

    [Parameter]
    public string Lifecycle { get; set; } = "Persistent";

    [Parameter]
    public EventCallback<string> LifecycleChanged { get; set; }

    [Parameter]
    public bool Adopted { get; set; }

    [Parameter]
    public Lifecycle? StoredLifecycle { get; set; }

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// This is resolved optionally on every access. Without a registered provisioner, both lists
    /// load as empty instead of the component failing.
    /// </summary>
    private AndroidEmulatorProvisioner? Provisioner => Services.GetService<AndroidEmulatorProvisioner>();

    private IReadOnlyList<AndroidDeviceDefinition> _devices = [];
    private bool _loadingDevices = true;

    private List<AndroidSystemImage> _catalog = [];
    private bool _loading = true;

    /// <summary>
    /// Empty means "no pick". Recombine checks for this and sends nothing until all three parts are
    /// set.
    /// </summary>
    private string _api = "";
    private string _tag = "";
    private string _abi = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(0);
            field.AddComponentParameter(1, "For", "emulator-name");
            field.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Emulator")));
            field.CloseComponent();
            field.OpenComponent<CodeInput>(3);
            field.AddComponentParameter(4, "Id", "emulator-name");
            field.AddComponentParameter(5, "Value", AvdName);
            // The emulator name is shown read-only and this component never changes it.
            field.AddComponentParameter(6, "Disabled", true);
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbField>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(0);
            field.AddComponentParameter(1, "For", "emulator-lifecycle");
            field.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Lifecycle")));
            field.CloseComponent();
            field.OpenComponent<BbSelect<string>>(3);
            field.AddComponentParameter(4, "Value", Lifecycle);
            field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, LifecycleChanged));
            field.AddComponentParameter(6, "DisplayTextSelector", new Func<string, string>(LifecycleLabel));
            field.AddAttribute(7, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(0);
                select.AddComponentParameter(1, "id", "emulator-lifecycle");
                select.AddComponentParameter(2, "Class", "w-full");
                select.AddAttribute(3, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(0);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.OpenComponent<BbSelectContent<string>>(4);
                select.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                {
                    foreach (var value in LifecycleValues)
                    {
                        content.OpenComponent<BbSelectItem<string>>(0);
                        content.AddComponentParameter(1, "Value", value);
                        content.AddComponentParameter(2, "Text", LifecycleLabel(value));
                        content.CloseComponent();
                    }
                }));
                select.CloseComponent();
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();

        // Adopted emulators get an explanation in place of the device and image pickers. Only
        // lifecycle and headless stay editable.
        if (Adopted)
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "col-span-2 text-xs text-muted-foreground");
            builder.AddContent(6, "This emulator was made outside BridaVan. BridaVan starts and stops it, and never changes its system image or device type.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "flex flex-col gap-1 col-span-2");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "flex items-center gap-2");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "text-sm font-medium");
            builder.AddContent(13, "Device type");
            builder.CloseElement();
            if (_loadingDevices)
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "text-xs text-muted-foreground inline-flex items-center gap-1");
                builder.OpenComponent<BbSpinner>(16);
                builder.AddComponentParameter(17, "Size", SpinnerSize.Small);
                builder.CloseComponent();
                builder.AddContent(18, " Loading device types…");
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<TextLink>(19);
                builder.AddComponentParameter(20, "Tone", TextLinkTone.Muted);
                builder.AddComponentParameter(21, "Icon", "refresh-cw");
                builder.AddComponentParameter(22, "title", "Refresh device list");
                builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadDevicesAsync));
                builder.AddAttribute(24, "ChildContent", (RenderFragment)(link => link.AddContent(0, "Refresh")));
                builder.CloseComponent();
            }

            builder.CloseElement();

            builder.OpenComponent<BbSelect<string>>(25);
            builder.AddComponentParameter(26, "Value", DeviceProfile);
            builder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, DeviceProfileChanged));
            // The select is disabled during a reload so a pick cannot race with
            // KeepOrSnapDeviceAsync replacing the list or the value.
            builder.AddComponentParameter(28, "Disabled", _loadingDevices);
            builder.AddComponentParameter(29, "DisplayTextSelector", new Func<string, string>(DeviceLabel));
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(0);
                select.AddComponentParameter(1, "aria-label", "Device type");
                select.AddComponentParameter(2, "Class", "w-full");
                select.AddAttribute(3, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(0);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.OpenComponent<BbSelectContent<string>>(4);
                select.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                {
                    foreach (var device in _devices)
                    {
                        content.OpenComponent<BbSelectItem<string>>(0);
                        content.AddComponentParameter(1, "Value", device.Id);
                        content.AddComponentParameter(2, "Text", device.Name);
                        content.CloseComponent();
                    }
                }));
                select.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "flex flex-col gap-1 col-span-2");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "flex items-center gap-2");
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "text-sm font-medium");
            builder.AddContent(37, "System image");
            builder.CloseElement();
            if (_loading)
            {
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "text-xs text-muted-foreground inline-flex items-center gap-1");
                builder.OpenComponent<BbSpinner>(40);
                builder.AddComponentParameter(41, "Size", SpinnerSize.Small);
                builder.CloseComponent();
                builder.AddContent(42, " Loading available images…");
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<TextLink>(43);
                builder.AddComponentParameter(44, "Tone", TextLinkTone.Muted);
                builder.AddComponentParameter(45, "Icon", "refresh-cw");
                builder.AddComponentParameter(46, "title", "Refresh from sdkmanager");
                builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
                builder.AddAttribute(48, "ChildContent", (RenderFragment)(link => link.AddContent(0, "Refresh")));
                builder.CloseComponent();
            }

            builder.CloseElement();

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "grid grid-cols-3 gap-2");

            builder.OpenComponent<BbSelect<string>>(51);
            builder.AddComponentParameter(52, "Value", _api);
            builder.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<string>(this, OnApiChanged));
            builder.AddComponentParameter(54, "Disabled", _loading);
            builder.AddComponentParameter(55, "DisplayTextSelector", new Func<string, string>(ApiLabel));
            builder.AddAttribute(56, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(0);
                select.AddComponentParameter(1, "aria-label", "Android version");
                select.AddComponentParameter(2, "Class", "w-full");
                select.AddAttribute(3, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(0);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.OpenComponent<BbSelectContent<string>>(4);
                select.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(0, GroupedOptions(
                        Apis,
                        api => Installed(i => i.Api == api),
                        ApiLabel))));
                select.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BbSelect<string>>(57);
            builder.AddComponentParameter(58, "Value", _tag);
            builder.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTagChanged));
            builder.AddComponentParameter(60, "Disabled", _loading);
            builder.AddComponentParameter(61, "DisplayTextSelector", new Func<string, string>(TagLabel));
            builder.AddAttribute(62, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(0);
                select.AddComponentParameter(1, "aria-label", "Image variant");
                select.AddComponentParameter(2, "Class", "w-full");
                select.AddAttribute(3, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(0);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.OpenComponent<BbSelectContent<string>>(4);
                select.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(0, GroupedOptions(
                        Tags,
                        tag => Installed(i => i.Api == _api && i.Tag == tag),
                        TagLabel))));
                select.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BbSelect<string>>(63);
            builder.AddComponentParameter(64, "Value", _abi);
            builder.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<string>(this, OnAbiChanged));
            builder.AddComponentParameter(66, "Disabled", _loading);
            builder.AddComponentParameter(67, "DisplayTextSelector", new Func<string, string>(AbiLabel));
            builder.AddAttribute(68, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(0);
                select.AddComponentParameter(1, "aria-label", "CPU architecture");
                select.AddComponentParameter(2, "Class", "w-full");
                select.AddAttribute(3, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(0);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.OpenComponent<BbSelectContent<string>>(4);
                select.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(0, GroupedOptions(
                        Abis,
                        abi => Installed(i => i.Api == _api && i.Tag == _tag && i.Abi == abi),
                        AbiLabel))));
                select.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();

            // The composed package is hidden while loading, because during a reload it may not yet
            // match the picks shown.
            if (!_loading && !string.IsNullOrEmpty(SystemImage))
            {
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "font-mono text-xs text-muted-foreground break-all");
                builder.AddContent(71, SystemImage);
                builder.CloseElement();
            }

            // These notes depend only on the host OS and CPU type, which cannot change while the
            // app runs. The component does not filter the catalog itself; the note only describes
            // what the listed images are.
            if (IsAppleSilicon)
            {
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "col-span-3 text-xs text-muted-foreground");
                builder.AddContent(74, "Showing arm64-v8a images only — x86_64 images cannot run on Apple Silicon.");
                builder.CloseElement();
            }
            else if (IsIntelMac)
            {
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "col-span-3 text-xs text-muted-foreground");
                builder.AddContent(77, "API 36 and newer are not available on an Intel Mac: they need OpenGL ES 3.1.");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "flex items-center gap-2 col-span-2");
        builder.OpenComponent<BbCheckbox>(80);
        builder.AddComponentParameter(81, "Id", "emulator-headless");
        builder.AddComponentParameter(82, "Checked", Headless);
        builder.AddComponentParameter(83, "CheckedChanged", EventCallback.Factory.Create<bool>(this, HeadlessChanged));
        builder.CloseComponent();
        builder.OpenComponent<BbLabel>(84);
        builder.AddComponentParameter(85, "For", "emulator-headless");
        builder.AddComponentParameter(86, "Class", "font-normal");
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(0, "Headless (");
            label.OpenElement(1, "span");
            label.AddAttribute(2, "class", "font-mono");
            label.AddContent(3, "-no-window");
            label.CloseElement();
            label.AddContent(4, ")");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(88, "p");
        builder.AddAttribute(89, "class", "col-span-2 text-xs text-muted-foreground");
        builder.AddContent(90, "Boots a local Android emulator on Start (created on first run). If the Android SDK isn't installed, the ");
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "font-medium");
        builder.AddContent(93, "Set up");
        builder.CloseElement();
        builder.AddContent(94, " button on the device card installs it for you.");
        builder.CloseElement();
    }

    /// <summary>The offered lifecycles, in display order; <c>Custom</c> only while present.</summary>
    private IEnumerable<string> LifecycleValues
    {
        get
        {
            yield return "Persistent";
            // Adopted emulators are not offered "Ephemeral", whose label says the emulator is
            // deleted on Stop.
            if (!Adopted)
            {
                yield return "Ephemeral";
            }

            yield return "AlwaysOn";
            // "Custom" is offered only while it is already the current value. Once the user picks
            // another lifecycle it disappears from the list and cannot be chosen again.
            if (Lifecycle == "Custom")
            {
                yield return "Custom";
            }
        }
    }

    private string LifecycleLabel(string value) => value switch
    {
        "Persistent" => "Persistent — reuse, stop on Stop",
        "Ephemeral" => "Ephemeral — fresh, delete on Stop",
        "AlwaysOn" => "Always-on — never tear down",
        "Custom" => ProfileEditorLifecycle.CustomLabel(StoredLifecycle),
        _ => value ?? "",
    };

    /// <summary>A device's name for its id; an id nothing recognises shows as itself.</summary>
    private string DeviceLabel(string id) => _devices.FirstOrDefault(d => d.Id == id)?.Name ?? id ?? "";

    private static string AbiLabel(string abi) => abi ?? "";

    /// <summary>The host CPU architecture is fixed, so it decides which images can run at all.</summary>
    private static bool IsAppleSilicon => OperatingSystem.IsMacOS()
        && RuntimeInformation.OSArchitecture == Architecture.Arm64;

    /// <summary>API 36 and newer images need OpenGL ES 3.1, which an Intel Mac lacks.</summary>
    private static bool IsIntelMac => OperatingSystem.IsMacOS()
        && RuntimeInformation.OSArchitecture == Architecture.X64;

    protected override async Task OnInitializedAsync()
    {
        // An adopted emulator never shows the device or image pickers, so nothing is fetched and
        // both loading flags clear at once; otherwise the selects would stay disabled with
        // spinners forever.
        if (Adopted)
        {
            _loading = _loadingDevices = false;
            return;
        }

        // Both catalogs load in parallel; each reload sets and clears its own loading flag, so the
        // two spinners finish independently.
        await Task.WhenAll(ReloadAsync(forceRefresh: false), ReloadDevicesAsync());
    }

    private async Task ReloadDevicesAsync()
    {
        _loadingDevices = true;
        StateHasChanged();
        try
        {
            _devices = Provisioner is { } provisioner
                ? await provisioner.ListDeviceDefinitionsAsync()
                : [];

            // The stored value may name a profile the list doesn't have (a renamed or
            // third-party AVD) - keep it visible rather than quietly replacing it.
            if (_devices.Count > 0 && _devices.All(d => d.Id != DeviceProfile))
            {
                await KeepOrSnapDeviceAsync();
            }
        }
        finally
        {
            _loadingDevices = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Holds a stored value the list doesn't offer: the default snaps to the first
    /// entry, anything else stays, marked unrecognised rather than renamed.
    /// </summary>
    private async Task KeepOrSnapDeviceAsync()
    {
        // "pixel_9" is this component's default DeviceProfile. Only that default is replaced by
        // the first listed device. Any other stored id is kept and added to the list, with its id
        // as its name, so the select can still show it.
        if (DeviceProfile != "pixel_9")
        {
            // A new list is built rather than mutated, because _devices is a read-only list that
            // the provisioner returned.
            _devices = [.. _devices, new AndroidDeviceDefinition(DeviceProfile, DeviceProfile)];
            return;
        }

        // _devices[0] exists here because the caller only comes this way when the list is
        // non-empty.
        await DeviceProfileChanged.InvokeAsync(_devices[0].Id);
    }

    private Task ReloadAsync() => ReloadAsync(forceRefresh: true);

    private async Task ReloadAsync(bool forceRefresh)
    {
        _loading = true;
        StateHasChanged();
        try
        {
            var catalog = Provisioner is { } provisioner
                ? await provisioner.ListSystemImagesAsync(forceRefresh)
                : [];
            _catalog = [.. catalog];

            // Seeding runs after every reload, not only the first, because a forced refresh
            // replaces _catalog and would otherwise drop an unlisted stored image.
            SeedSelectionFrom(SystemImage);
            // Recombine raises SystemImageChanged even when seeding only restored the stored
            // package, so the parent may receive the value it already holds.
            Recombine();
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>Newest first.</summary>
    private IEnumerable<string> Apis =>
        _catalog.Select(i => i.Api).Distinct().OrderByDescending(a => a, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tags are listed only for the selected version, and Abis only for the selected version and
    /// variant. This makes the three selects a chain from left to right.
    /// </summary>
    private IEnumerable<string> Tags =>
        _catalog.Where(i => i.Api == _api).Select(i => i.Tag).Distinct();

    private IEnumerable<string> Abis =>
        _catalog.Where(i => i.Api == _api && i.Tag == _tag).Select(i => i.Abi).Distinct();

    /// <summary>
    /// Adopts whatever package the profile already names, so opening the dialog shows
    /// the selection the profile was built with. Only an unparseable value falls back
    /// to the first catalog entry.
    /// </summary>
    private void SeedSelectionFrom(string? package)
    {
        // A parsed package re-selects its own api, tag and abi; a null, empty or unparseable value
        // falls through to the first catalog entry at each level.
        var parsed = AndroidSystemImage.TryParse(package);

        // The profile's image always shows selected, even when its variant was yanked
        // between refreshes - an unlisted entry, not a reset.
        if (parsed is not null)
        {
            // The parsed image is appended to the catalog when no entry has its package, so Apis,
            // Tags and Abis all contain the stored selection and the selects can display it. The
            // match is on the full package, so a duplicate is never added.
            if (_catalog.All(i => i.Package != parsed.Package))
            {
                _catalog.Add(parsed);
            }

            (_api, _tag, _abi) = (parsed.Api, parsed.Tag, parsed.Abi);
            return;
        }

        // The order matters: Tags filters on _api and Abis filters on _api and _tag, so each level
        // must be set before the next is read. With an empty catalog all three end up empty.
        _api = Apis.FirstOrDefault() ?? "";
        _tag = Tags.FirstOrDefault() ?? "";
        _abi = Abis.FirstOrDefault() ?? "";
    }

    private void OnApiChanged(string api)
    {
        _api = api ?? "";
        // Changing the version resets the variant and CPU type to the first ones that exist for
        // the new version, so the three picks always name an entry that exists in the catalog.
        _tag = Tags.FirstOrDefault() ?? "";
        _abi = Abis.FirstOrDefault() ?? "";
        Recombine();
    }

    private void OnTagChanged(string tag)
    {
        _tag = tag ?? "";
        _abi = Abis.FirstOrDefault() ?? "";
        Recombine();
    }

    private void OnAbiChanged(string abi)
    {
        _abi = abi ?? "";
        Recombine();
    }

    private void Recombine()
    {
        // The package is only composed when all three parts are set. An empty catalog or a level
        // with no entries leaves SystemImage unchanged rather than sending a partial string such
        // as "system-images;android-35;;".
        if (_api.Length > 0 && _tag.Length > 0 && _abi.Length > 0)
        {
            // The callback is fire-and-forget. The event handlers and reloads that call this do
            // not wait for the parent to take the new value.
            _ = SystemImageChanged.InvokeAsync($"system-images;{_api};{_tag};{_abi}");
        }
    }

    private bool Installed(Func<AndroidSystemImage, bool> covers) =>
        _catalog.Any(i => i.Installed && covers(i));

    /// <summary>Installed options first, under a heading; the rest as they were.</summary>
    private static RenderFragment GroupedOptions(
        IEnumerable<string> values,
        Func<string, bool> installed,
        Func<string, string> label)
    {
        var all = values.ToList();
        // Each "installed" check is scoped to the selections made to its left. For example, a CPU
        // type counts as installed only for the current version and variant.
        var have = all.Where(installed).ToList();
        // When nothing at this level is installed, a flat list is shown with no headings, rather
        // than an empty "Installed" group.
        if (have.Count == 0)
        {
            return Options(all, label);
        }

        // Except also removes repeated values. The inputs here are already Distinct, so the order
        // of the remaining items is unchanged.
        var rest = all.Except(have).ToList();
        // The item lists are captured when this is built, so the fragment shows the catalog as it
        // was at this render.
        return builder =>
        {
            builder.OpenComponent<BbSelectGroup>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<BbSelectLabel>(0);
                group.AddAttribute(1, "ChildContent", (RenderFragment)(heading => heading.AddContent(0, "Installed")));
                group.CloseComponent();
                group.AddContent(2, Options(have, label));
            }));
            builder.CloseComponent();
            if (rest.Count > 0)
            {
                builder.OpenComponent<BbSelectGroup>(2);
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(group =>
                {
                    group.OpenComponent<BbSelectLabel>(0);
                    group.AddAttribute(1, "ChildContent", (RenderFragment)(heading => heading.AddContent(0, "Downloaded on first start")));
                    group.CloseComponent();
                    group.AddContent(2, Options(rest, label));
                }));
                builder.CloseComponent();
            }
        };
    }

    private static RenderFragment Options(IReadOnlyList<string> values, Func<string, string> label) =>
        builder =>
        {
            foreach (var value in values)
            {
                builder.OpenComponent<BbSelectItem<string>>(0);
                builder.AddComponentParameter(1, "Value", value);
                builder.AddComponentParameter(2, "Text", label(value));
                builder.CloseComponent();
            }
        };

    private static string ApiLabel(string api) =>
        api is null
            ? ""
            : api.StartsWith("android-", StringComparison.OrdinalIgnoreCase)
                ? "Android " + api[8..]
                : api;

    private static string TagLabel(string tag) => tag switch
    {
        "google_apis" => "Google APIs",
        "google_apis_playstore" => "Google Play",
        "default" => "Default (AOSP)",
        "android-wear" => "Wear OS",
        "android-tv" => "Android TV",
        _ => tag ?? "",
    };
}
