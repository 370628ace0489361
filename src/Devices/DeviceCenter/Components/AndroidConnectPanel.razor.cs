#pragma warning disable CS1591, BL0006

using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Materialization.Adb;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Devices.DeviceCenter.Components;

/// <summary>
/// Android phones for the device list: phones plugged in over USB
/// (authorized already, or still waiting for a tap on the screen),
/// <c>adb</c> missing altogether, or a wireless address to connect to.
/// </summary>
public partial class AndroidConnectPanel : ComponentBase, IDisposable
{
    [Inject] private AdbService Adb { get; set; } = default!;

    /// <summary>
    /// Add a phone to the device list.
    /// </summary>
    [Parameter] public EventCallback<AdbDeviceInfo> OnAdd { get; set; }
    private readonly LoopHandlers _loop = new();
    private Task AddAsync(AdbDeviceInfo device) => OnAdd.InvokeAsync(device);

    private bool _available;
    private bool _checked;
    private IReadOnlyList<AdbDeviceInfo> _devices = [];
    private bool _refreshing;
    private bool _busy;
    private string _wirelessTarget = "";
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        _available = await Adb.IsAvailableAsync();
        // Set even when adb is missing, so the view leaves "Looking…" for the install hint.
        _checked = true;
        if (_available)
            await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Re-entry guard: the rescan button is disabled while this runs, but ConnectWirelessAsync
        // also calls it, so a second scan in flight returns at once instead of overlapping.
        if (_refreshing)
            return;
        _refreshing = true;
        _error = null;
        try
        {
            // On a tolerated failure the previous list stays on screen, with the message shown
            // beside it.
            _devices = await Adb.ListDevicesAsync();
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _error = e.Message;
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task ConnectWirelessAsync()
    {
        var target = _wirelessTarget.Trim();
        // Whitespace-only input counts as empty, matching the Connect button's disabled rule, so a
        // form submit with Enter cannot start a connect either.
        if (_busy || target.Length == 0)
            return;
        _busy = true;
        _error = null;
        try
        {
            var (ok, output) = await Adb.ConnectAsync(target);
            if (!ok)
            {
                // A refused connection is not an exception; the tool's own output becomes the
                // shown error and the typed address is kept for retry.
                _error = output;
                return;
            }

            // Cleared only after a successful connect, before rescanning so the new phone appears.
            _wirelessTarget = "";
            await RefreshAsync();
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _error = e.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private static StatusTone StateTone(AdbDeviceState state) => state switch
    {
        AdbDeviceState.Device => StatusTone.Success,
        AdbDeviceState.Unauthorized => StatusTone.Warning,
        _ => StatusTone.Neutral,
    };

    private static string Hint(AdbDeviceState state) => state switch
    {
        AdbDeviceState.Unauthorized => "accept the prompt on the phone",
        AdbDeviceState.Offline => "offline — wake it up",
        _ => "",
    };

    public void Dispose()
    {
    }
}
