using BridaVan.DeviceCenter.Services;
using BridaVan.DeviceManagement;
using BridaVan.DeviceManagement.Adb;
using BridaVan.Drivers.Android;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.DeviceCenter.Components;

public partial class AndroidDevicesSection : IDisposable
{
    [Inject]
    private ToastService ToastService { get; set; } = null!;

    [Inject]
    private ProjectProfileBinder ProfileBinder { get; set; } = null!;

    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = null!;

    [Inject]
    private AdbService Adb { get; set; } = null!;

    private IReadOnlyList<AdbDeviceInfo> _adbDevices = Array.Empty<AdbDeviceInfo>();

    private bool _adbRefreshing;
    private readonly HashSet<string> _adbExpanded = new();
    private readonly Dictionary<string, AdbDeviceDetails> _adbDetails = new();
    private bool _adbBusy;
    private bool _adbAvailable;
    private bool _adbChecked;
    private string _adbConnectTarget = "";

    protected override void OnInitialized()
    {
        DeviceProfiles.Changed += OnProfilesChanged;
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _adbAvailable = await Adb.IsAvailableAsync();
        }
        catch
        {
            _adbAvailable = false;
        }
        // The check is marked done even when it throws, so the markup can tell "not checked yet"
        // apart from "adb not available".
        _adbChecked = true;
        // This render shows the availability result before the device list, which can take longer,
        // arrives.
        StateHasChanged();
        if (_adbAvailable)
        {
            await RefreshAdbAsync();
        }
    }

    /// <summary>
    /// Unsubscribing stops the long-lived profile service from holding this component alive after
    /// it is removed.
    /// </summary>
    public void Dispose() => DeviceProfiles.Changed -= OnProfilesChanged;

    /// <summary>
    /// The event can fire off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnProfilesChanged() => InvokeAsync(StateHasChanged);

    private async Task RefreshAdbAsync()
    {
        _adbRefreshing = true;
        StateHasChanged();
        try
        {
            var devices = await Adb.ListDevicesAsync();
            // The list is replaced as a whole; on failure the previous list stays and only a toast
            // is shown.
            _adbDevices = devices;
            // Evict details (and expanded state) for devices that left.
            // Never auto-read here — it's a shell round-trip each — the user opens a
            // device's details by expanding its row.
            foreach (var serial in _adbDetails.Keys.Except(_adbDevices.Select(d => d.Serial)).ToList())
            {
                _adbDetails.Remove(serial);
                _adbExpanded.Remove(serial);
            }
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, "Couldn't list Android devices");
        }
        finally
        {
            _adbRefreshing = false;
            StateHasChanged();
        }
    }

    /// <summary>Expand/collapse a device's details; reads them the first time.</summary>
    private async Task ToggleAdbDetailsAsync(AdbDeviceInfo d)
    {
        // Add returns false when the serial is already expanded, so a second click on the same row
        // collapses it and reads nothing.
        if (!_adbExpanded.Add(d.Serial))
        {
            _adbExpanded.Remove(d.Serial);
            return;
        }
        // Details that were already read stay cached until the device leaves the list, so
        // expanding the row again makes no new shell round-trip.
        if (_adbDetails.ContainsKey(d.Serial))
        {
            return;
        }

        // This render puts the row into its expanded state while the read is still pending, and
        // the markup shows "Reading device properties…" because no details exist yet.
        StateHasChanged();
        try
        {
            _adbDetails[d.Serial] = await Adb.GetDetailsAsync(d.Serial);
        }
        catch (Exception ex)
        {
            // The row collapses again when the read fails; otherwise it would stay expanded with
            // the reading placeholder and nothing would replace it.
            _adbExpanded.Remove(d.Serial);
            ToastService.Error(ex.Message, $"Couldn't read {d.DisplayName}");
        }
        StateHasChanged();
    }

    private async Task AdbConnectAsync()
    {
        var target = _adbConnectTarget.Trim();
        // A blank target, or one entered while another connect or disconnect is running, is
        // ignored without a message.
        if (target.Length == 0 || _adbBusy) return;
        _adbBusy = true;
        StateHasChanged();
        try
        {
            var (ok, output) = await Adb.ConnectAsync(target);
            if (ok)
            {
                ToastService.Success(output);
                _adbConnectTarget = "";
                await RefreshAdbAsync();
            }
            else
            {
                ToastService.Error(output, $"Couldn't connect {target}");
            }
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, $"Couldn't connect {target}");
        }
        finally
        {
            _adbBusy = false;
            StateHasChanged();
        }
    }

    private async Task AdbDisconnectAsync(AdbDeviceInfo d)
    {
        _adbBusy = true;
        StateHasChanged();
        try
        {
            var (ok, output) = await Adb.DisconnectAsync(d.Serial);
            if (ok)
            {
                // The success toast falls back to a fixed message when adb printed nothing.
                ToastService.Success(output.Length > 0 ? output : $"Disconnected {d.Serial}.");
            }
            else
            {
                ToastService.Error(output, $"Couldn't disconnect {d.Serial}");
            }
            // The list is refreshed after a failed disconnect too, so the rows match whatever
            // state adb is in now.
            await RefreshAdbAsync();
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, $"Couldn't disconnect {d.Serial}");
        }
        finally
        {
            _adbBusy = false;
            StateHasChanged();
        }
    }

    private bool HasAndroidProfile(string serial) =>
        DeviceProfiles.Profiles.OfType<AndroidDeviceProfile>().Any(p => p.Serial == serial);

    /// <summary>
    /// Add a connected Android device as a project device profile — connection only, no
    /// app config.
    /// </summary>
    private async Task AddAndroidProfileAsync(AdbDeviceInfo d)
    {
        var baseId = "android-" + new string(d.Serial.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');
        var id = baseId;
        var n = 1;
        while (DeviceProfiles.Profiles.Any(p => p.Id == id)) id = $"{baseId}-{n++}";

        var profile = new AndroidDeviceProfile
        {
            Id = id,
            Name = d.DisplayName,
            Description = $"Android device via adb ({(d.IsWireless ? "wireless" : "usb")})",
            Icon = "smartphone",
            Serial = d.Serial,
        };
        try
        {
            await ProfileBinder.AddAsync(profile);
            ToastService.Success($"Added Android profile '{profile.Name}'.");
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, "Couldn't add Android profile");
        }
    }

    private static string AdbStatusDotClass(AdbDeviceState state) => state switch
    {
        AdbDeviceState.Device => "bg-emerald-500",
        AdbDeviceState.Unauthorized => "bg-amber-500",
        AdbDeviceState.NoPermissions => "bg-rose-500",
        _ => "bg-muted-foreground/40",
    };

    private static string AdbStatusLabel(AdbDeviceState state) => state switch
    {
        AdbDeviceState.Device => "ready",
        AdbDeviceState.Unauthorized => "unauthorized — confirm on device",
        AdbDeviceState.NoPermissions => "no permissions",
        AdbDeviceState.Offline => "offline",
        _ => "unknown",
    };

    /// <summary>Device property rows for the details panel — only what could be read.</summary>
    private static IEnumerable<(string Key, string Value)> AdbDetailRows(AdbDeviceDetails d)
    {
        // A missing manufacturer or model leaves a stray space, which the Trim removes.
        if (d.Manufacturer is not null || d.Model is not null)
            yield return ("Device", $"{d.Manufacturer} {d.Model}".Trim());
        if (d.AndroidVersion is not null)
            yield return ("Android", d.SdkLevel is null ? d.AndroidVersion : $"{d.AndroidVersion} (SDK {d.SdkLevel})");
        if (d.Resolution is not null) yield return ("Resolution", d.Resolution);
        if (d.Abi is not null) yield return ("ABI", d.Abi);
        if (d.BuildId is not null) yield return ("Build", d.BuildId);
        if (d.BatteryLevel is not null) yield return ("Battery", $"{d.BatteryLevel}%");
    }
}
