using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using BridaVan.DeviceManagement.Provisioning;

using BlazorBlueprint.Icons.Lucide.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DeviceCenter.Components.ProfileFields;

#pragma warning disable SA1650
public class AndroidEmulatorFields : ComponentBase
{
    private const string CaptionClass = "text-xs font-medium text-muted-foreground uppercase tracking-wider";

    private const string SelectClass =
        "h-9 px-2 text-sm border border-input rounded-md bg-background outline-none focus:border-ring focus:ring-2 focus:ring-ring/20 disabled:opacity-50";

    /// <summary>
    /// There is no AvdNameChanged, so the name is display-only.
    /// </summary>
    [Parameter]
    public string AvdName { get; set; } = "bridavan-android";

    [Parameter]
    public string SystemImage { get; set; } = AndroidEmulatorProvisioner.DefaultSystemImage;

    /// <summary>Emulator hardware profile id — see <see cref="AndroidDeviceDefinition"/>.</summary>
    [Parameter]
    public string DeviceProfile { get; set; } = "pixel_9";

    /// <summary><c>-no-window</c> headless boot (fast, scales, unattended).</summary>
    [Parameter]
    public bool Headless { get; set; }

    [Parameter]
    public EventCallback<bool> HeadlessChanged { get; set; }

    /// <summary>
    /// See <see cref="AndroidEmulatorProvisioningConfig.Lifecycle"/>: <c>Persistent</c> /
    /// <c>Ephemeral</c> (fresh AVD per Start, deleted on Stop) / <c>AlwaysOn</c>.
    /// </summary>
    [Parameter]
    public string Lifecycle { get; set; } = "Persistent";

    [Parameter]
    public EventCallback<string> LifecycleChanged { get; set; }

    [Inject]
    private ProvisioningService Provisioning { get; set; } = default!;

    private IReadOnlyList<AndroidDeviceDefinition> _devices = [];
    private bool _loadingDevices = true;
    private List<AndroidSystemImage> _catalog = [];
    private bool _loading = true;

    // The three combo selections that assemble the package id.
    private string _api = "", _tag = "", _abi = "";

    [Parameter]
    public EventCallback<string> SystemImageChanged { get; set; }

    [Parameter]
    public EventCallback<string> DeviceProfileChanged { get; set; }

    /// <summary>
    /// The setter only raises HeadlessChanged and leaves Headless as it is. The checkbox follows
    /// the change only once the parent passes the new value back. The task is discarded.
    /// </summary>
    private bool HeadlessProxy
    {
        get => Headless;
        set => HeadlessChanged.InvokeAsync(value);
    }

    /// <summary>
    /// Same pattern as HeadlessProxy: the parent must pass the new Lifecycle back in.
    /// </summary>
    private string LifecycleProxy
    {
        get => Lifecycle;
        set => LifecycleChanged.InvokeAsync(value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Emulator name (read-only).
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-1");
        builder.AddMarkupContent(2, Caption("Emulator"));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "h-9 px-3 flex items-center text-sm font-mono text-muted-foreground border border-input rounded-md bg-muted/40 truncate");
        builder.AddAttribute(5, "title", AvdName);
        builder.AddContent(6, AvdName);
        builder.CloseElement();
        builder.CloseElement();

        // Lifecycle.
        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", "flex flex-col gap-1");
        builder.AddMarkupContent(12, Caption("Lifecycle"));
        builder.OpenElement(13, "select");
        builder.AddAttribute(14, "class", "block w-full h-9 px-2 text-sm border border-input rounded-md bg-background outline-none focus:border-ring focus:ring-2 focus:ring-ring/20");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(LifecycleProxy));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => LifecycleProxy = value, LifecycleProxy));
        // Tells the renderer that the browser changes value itself, so diffing keeps the selected
        // option in step.
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 17, "Persistent", "Persistent — reuse, stop on Stop");
        AddOption(builder, 20, "Ephemeral", "Ephemeral — fresh, delete on Stop");
        AddOption(builder, 23, "AlwaysOn", "Always-on — never tear down");
        builder.CloseElement();
        builder.CloseElement();

        // Device type.
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "flex flex-col gap-1 col-span-2");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "flex items-center gap-2");
        builder.AddMarkupContent(34, Caption("Device type"));
        // The region gives RenderLoadState its own sequence numbers, so its fixed 0–15 range
        // cannot clash with the numbers used here.
        builder.OpenRegion(35);
        RenderLoadState(builder, _loadingDevices, "loading…", "Refresh device list", ReloadDevicesAsync);
        builder.CloseRegion();
        builder.CloseElement();
        builder.OpenElement(36, "select");
        builder.AddAttribute(37, "value", DeviceProfile);
        builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDeviceProfileChanged));
        builder.AddAttribute(39, "disabled", _loadingDevices);
        builder.AddAttribute(40, "class", SelectClass);
        // Every option uses sequence 41, which stays below the next element's 50.
        foreach (var device in _devices)
        {
            AddOption(builder, 41, device.Id, device.Name);
        }
        builder.CloseElement();
        builder.CloseElement();

        // System image.
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "flex flex-col gap-1 col-span-2");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "flex items-center gap-2");
        builder.AddMarkupContent(54, Caption("System image"));
        builder.OpenRegion(55);
        RenderLoadState(builder, _loading, "loading available images…", "Refresh from sdkmanager", ReloadAsync);
        builder.CloseRegion();
        builder.CloseElement();
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "grid grid-cols-3 gap-2");
        // Each combo sits in its own region because RenderCombo reuses sequences 0–5 on every
        // call.
        builder.OpenRegion(58);
        RenderCombo(builder, _api, OnApiChanged, Apis, ApiLabel);
        builder.CloseRegion();
        builder.OpenRegion(59);
        RenderCombo(builder, _tag, OnTagChanged, Tags, TagLabel);
        builder.CloseRegion();
        builder.OpenRegion(60);
        RenderCombo(builder, _abi, OnAbiChanged, Abis, abi => abi);
        builder.CloseRegion();
        builder.CloseElement();
        // The raw package id is shown only after loading, when it reflects the seeded pick.
        if (!_loading && !string.IsNullOrEmpty(SystemImage))
        {
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "font-mono text-[11px] text-muted-foreground break-all");
            builder.AddContent(63, SystemImage);
            builder.CloseElement();
        }
        if (IsAppleSilicon)
        {
            builder.AddMarkupContent(64, "<span class=\"col-span-3 text-[11px] text-muted-foreground\">Showing arm64-v8a images only — x86_64 images cannot run on Apple Silicon.</span>");
        }
        builder.CloseElement();

        // Headless.
        builder.OpenElement(70, "label");
        builder.AddAttribute(71, "class", "flex items-center gap-2 col-span-2");
        builder.OpenElement(72, "input");
        builder.AddAttribute(73, "type", "checkbox");
        builder.AddAttribute(74, "class", "h-4 w-4");
        builder.AddAttribute(75, "checked", BindConverter.FormatValue(HeadlessProxy));
        builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => HeadlessProxy = value, HeadlessProxy));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(77, "<span class=\"text-xs font-medium text-muted-foreground\">Headless (<span class=\"font-mono\">-no-window</span>)</span>");
        builder.CloseElement();

        builder.AddMarkupContent(80, "<p class=\"col-span-2 text-xs text-muted-foreground\">\n    Boots a local Android emulator on Start (created on first run). If the Android SDK\n    isn't installed, the <span class=\"font-medium\">Set up</span> button on the device\n    card installs it for you.\n</p>");
    }

    private static string Caption(string text) => $"<span class=\"{CaptionClass}\">{text}</span>";

    /// <summary>
    /// Uses sequence, sequence+1 and sequence+2, so callers space fixed options three apart (17,
    /// 20, 23).
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenElement(sequence, "option");
        builder.AddAttribute(sequence + 1, "value", value);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    // Spinner while loading, otherwise a small refresh button.
    private void RenderLoadState(RenderTreeBuilder builder, bool loading, string loadingText, string refreshTitle, Func<Task> onRefresh)
    {
        if (loading)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "text-[10px] text-muted-foreground inline-flex items-center gap-1");
            builder.OpenComponent<LucideIcon>(2);
            builder.AddComponentParameter(3, "Name", "loader-circle");
            builder.AddComponentParameter(4, "Size", 11);
            builder.AddComponentParameter(5, "Class", "animate-spin");
            builder.CloseComponent();
            builder.AddContent(6, " " + loadingText);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "title", refreshTitle);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onRefresh));
            builder.AddAttribute(11, "class", "text-[11px] text-muted-foreground inline-flex items-center gap-1 hover:text-foreground");
            builder.OpenComponent<LucideIcon>(12);
            builder.AddComponentParameter(13, "Name", "refresh-cw");
            builder.AddComponentParameter(14, "Size", 11);
            builder.CloseComponent();
            builder.AddContent(15, " refresh");
            builder.CloseElement();
        }
    }

    private void RenderCombo(
        RenderTreeBuilder builder,
        string value,
        Action<ChangeEventArgs> onChange,
        IEnumerable<string> items,
        Func<string, string> label)
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "value", value);
        builder.AddAttribute(2, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
        // All three combos are disabled while the catalog loads, so no pick is made against a
        // stale list.
        builder.AddAttribute(3, "disabled", _loading);
        builder.AddAttribute(4, "class", SelectClass);
        foreach (var item in items)
        {
            AddOption(builder, 5, item, label(item));
        }
        builder.CloseElement();
    }

    // Load the image catalog and the device list side by side.
    protected override async Task OnInitializedAsync()
        => await Task.WhenAll(ReloadAsync(forceRefresh: false), ReloadDevicesAsync());

    /// <summary>
    /// Parameterless overload so the refresh button can take it as a Func&lt;Task&gt;.
    /// </summary>
    private Task ReloadAsync() => ReloadAsync(forceRefresh: true);

    /// <summary>
    /// The spinner is raised before the await and cleared in finally, so it also clears if the call
    /// throws. The exception still reaches the caller.
    /// </summary>
    private async Task ReloadDevicesAsync()
    {
        _loadingDevices = true;
        StateHasChanged();
        try
        {
            _devices = await Provisioning.ListAndroidDeviceDefinitionsAsync();
            // Snap a stale profile (config from a previous release) to a real one.
            if (_devices.Count > 0 && !_devices.Any(d => d.Id == DeviceProfile))
            {
                await DeviceProfileChanged.InvokeAsync(
                    (_devices.FirstOrDefault(d => d.Id == "pixel_9") ?? _devices[0]).Id);
            }
        }
        finally
        {
            _loadingDevices = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// A null value becomes an empty string.
    /// </summary>
    private Task OnDeviceProfileChanged(ChangeEventArgs e)
        => DeviceProfileChanged.InvokeAsync(e.Value?.ToString() ?? "");

    /// <summary>
    /// Used for both the initial load and the refresh button. Only the button passes forceRefresh
    /// true.
    /// </summary>
    private async Task ReloadAsync(bool forceRefresh)
    {
        _loading = true;
        StateHasChanged();
        try
        {
            _catalog = [.. await Provisioning.ListAndroidSystemImagesAsync(forceRefresh)];
            // Seeding before Recombine means a loaded catalog can replace a SystemImage that it
            // does not list with its first entry.
            SeedSelectionFrom(SystemImage);
            Recombine();
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Compared as text, not as numbers: android-36 comes before android-35, and android-9 comes
    /// before android-35.
    /// </summary>
    private IEnumerable<string> Apis => _catalog.Select(i => i.Api).Distinct()
        .OrderByDescending(a => a, StringComparer.OrdinalIgnoreCase);

    private IEnumerable<string> Tags =>
        _catalog.Where(i => i.Api == _api).Select(i => i.Tag).Distinct();

    private IEnumerable<string> Abis =>
        _catalog.Where(i => i.Api == _api && i.Tag == _tag).Select(i => i.Abi).Distinct();

    // Picks dropdown values matching the current package id; if the package is
    // absent from the catalog, falls back to the first entries so the combined
    // value is still a valid pair.
    private void SeedSelectionFrom(string package)
    {
        var current = AndroidSystemImage.TryParse(package);
        if (current != null && _catalog.Any(i => i == current))
        {
            _api = current.Api; _tag = current.Tag; _abi = current.Abi;
        }
        else
        {
            _api = Apis.FirstOrDefault() ?? "";
            _tag = Tags.FirstOrDefault() ?? "";
            _abi = Abis.FirstOrDefault() ?? "";
        }
    }

    /// <summary>
    /// Order matters: Tags reads _api and Abis reads both _api and _tag, so the tag and ABI must be
    /// reset in this order before Recombine.
    /// </summary>
    private void OnApiChanged(ChangeEventArgs e)
    {
        _api = e.Value?.ToString() ?? "";
        _tag = Tags.FirstOrDefault() ?? "";
        _abi = Abis.FirstOrDefault() ?? "";
        Recombine();
    }

    /// <summary>
    /// Picking a tag resets the ABI to the first one offered for the new API and tag pair.
    /// </summary>
    private void OnTagChanged(ChangeEventArgs e)
    {
        _tag = e.Value?.ToString() ?? "";
        _abi = Abis.FirstOrDefault() ?? "";
        Recombine();
    }

    private void OnAbiChanged(ChangeEventArgs e)
    {
        _abi = e.Value?.ToString() ?? "";
        Recombine();
    }

    /// <summary>
    /// Raises SystemImageChanged only when all three parts are non-empty, so a half-filled pick
    /// such as an API with no tags is never sent. The id has the form system-images;api;tag;abi,
    /// e.g. system-images;android-35;google_apis;arm64-v8a. The returned task is not awaited.
    /// </summary>
    private void Recombine()
    {
        if (_api.Length > 0 && _tag.Length > 0 && _abi.Length > 0)
            _ = SystemImageChanged.InvokeAsync(
                $"system-images;{_api};{_tag};{_abi}");
    }

    /// <summary>
    /// Turns android-35 into Android 35. Values without that prefix are shown as they are.
    /// </summary>
    private static string ApiLabel(string api) => api.StartsWith("android-", StringComparison.OrdinalIgnoreCase)
        ? "Android " + api["android-".Length..]
        : api;

    /// <summary>
    /// Maps the SDK tag to something a human can pick from; unknown/experimental
    /// tags pass through verbatim so nothing is hidden.
    /// </summary>
    private static string TagLabel(string tag) => tag switch
    {
        "google_apis" => "Google APIs",
        "google_apis_playstore" => "Google Play",
        "default" => "Default (AOSP)",
        "android-wear" => "Wear OS",
        "android-tv" => "Android TV",
        _ => tag
    };

    /// <summary>
    /// On Apple Silicon (macOS arm64) only the arm64-v8a images can run.
    /// </summary>
    private static bool IsAppleSilicon =>
        OperatingSystem.IsMacOS() && System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
            == System.Runtime.InteropServices.Architecture.Arm64;
}
#pragma warning restore SA1650
