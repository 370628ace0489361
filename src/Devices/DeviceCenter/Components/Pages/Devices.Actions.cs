using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Services;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Devices.Materialization.IosSimulator;
using BridaVan.Devices.Services;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Services;
using BridaVan.Projects.Devices;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BridaVan.Devices.DeviceCenter.Components.Pages;

public partial class Devices : ComponentBase, IDisposable
{
    // Verify the controller. On an environment that means every grid computer — the
    // environment is up only while its whole set is reachable, and the refusing members
    // are named. Every computer is probed TCP-only, one after another; nothing is
    // connected, so the run's controller stays free.
    private async Task ProbeAsync(EnvironmentProfile p)
    {
        // The id is marked busy and the page re-rendered before the first await, so the row's
        // controls disable while the probe runs. The finally block always releases it, even after
        // a failure.
        _busyIds.Add(p.Id);
        StateHasChanged();
        try
        {
            // Members without an AgentOS client or with an empty host are dropped before probing,
            // so they count neither as reachable nor as unreachable. An environment with no such
            // members reports "0/0 reachable" and counts as up.
            var computers = DeviceProfiles.MembersOf(p)
                .Select(m => (m.Name, Spec: m.Client as AgentOSClientSpec))
                .Where(c => c.Spec?.Host is { Length: > 0 })
                .ToList();

            var unreachable = new List<string>();
            foreach (var (name, spec) in computers)
            {
                // The probes are awaited one at a time, so an environment's probe takes roughly
                // the sum of its members' timeouts. The spec is non-null here because the filter
                // above kept only entries with a host.
                if (!await AgentOSClient.ProbeAsync(spec!.Host, spec.Port))
                {
                    unreachable.Add(name);
                }
            }

            // For example, 3 computers with 1 unreachable gives "2/3 reachable — name
            // unreachable".
            var up = computers.Count - unreachable.Count;
            _probes[p.Id] = new ProbeResult(
                unreachable.Count == 0,
                DateTimeOffset.Now,
                unreachable.Count == 0
                    ? $"{up}/{computers.Count} reachable"
                    : $"{up}/{computers.Count} reachable — {string.Join(", ", unreachable)} unreachable");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Probe failed");
            // A thrown probe records a failed result with no message, so the row shows down rather
            // than a stale earlier result.
            _probes[p.Id] = new ProbeResult(false, DateTimeOffset.Now, null);
        }
        finally
        {
            _busyIds.Remove(p.Id);
            StateHasChanged();
        }
    }

    // Verify a single device's controller: open TCP to its host:port and drop it. Only
    // reachability is checked — the controller's authentication and single-tenancy aren't
    // (verification must not steal the run's controller).
    private async Task ProbeAsync(Profile p, AgentOSClientSpec client)
    {
        _busyIds.Add(p.Id);
        StateHasChanged();
        try
        {
            var up = await AgentOSClient.ProbeAsync(client.Host, client.Port);
            _probes[p.Id] = new ProbeResult(up, DateTimeOffset.Now, null);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Probe failed");
            _probes[p.Id] = new ProbeResult(false, DateTimeOffset.Now, null);
        }
        finally
        {
            _busyIds.Remove(p.Id);
            StateHasChanged();
        }
    }

    private async Task ConnectAsync(Profile p)
    {
        // Collapsing the details first means the row re-renders with the new connection state
        // rather than the stale expanded view.
        _expandedDetails.Remove(p.Id);
        try
        {
            // No surface context.
            await Drivers.ConnectAsync(p);
            ToastService.Success($"Connected '{p.Name}'.");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The driver recorded this connect's result — the row already shows it.
        }
    }

    private async Task DisconnectAsync(Profile p)
    {
        try
        {
            await Drivers.DisconnectAsync(p.Id);
            ToastService.Success($"Disconnected '{p.Name}'.");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, $"Couldn't disconnect '{p.Name}'");
        }
    }

    // "host:port" of the profile's granted export, for the companion testing-dir hints.
    private string? LeaseAddress(Profile p)
    {
        // Only the first AgentOS spec among the lease's exports is used. With no lease, no such
        // export or an empty host, the result is null and no address is shown.
        var exportHost = Provisioning.LeaseFor(p.Id)?.Exported.OfType<AgentOSClientSpec>().FirstOrDefault();
        return exportHost is { Host.Length: > 0 } ? $"{exportHost.Host}:{exportHost.Port}" : null;
    }

    // Stop this process's own connection, then connect again from the profile.
    private async Task ReconnectAsync(Profile p)
    {
        _expandedDetails.Remove(p.Id);
        try
        {
            await Drivers.ReconnectAsync(p);
            ToastService.Success($"Reconnected '{p.Name}'.");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The driver recorded a failed result for the row, so the standard inline
            // error already renders it.
        }
    }

    // The skewed-controller recovery: stop whatever is listening on the controller port,
    // start the current binary, then the regular connect.
    private async Task RestartControllerAsync(Profile p)
    {
        _expandedDetails.Remove(p.Id);
        try
        {
            await ControllerRestart.RestartAsync(p);
            ToastService.Success($"Restarted the AgentOS controller — '{p.Name}' is connected again.");
        }
        catch (ControllerRestartException ex)
        {
            ToastService.Error(ex.Message, "Couldn't restart the controller");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Controller stopped, but connecting failed");
        }
    }

    // Run one of the device's concrete instance's management operations. A failure
    // lands, with the instance's own message, in a toast naming the operation and device.
    private async Task InvokeOperationAsync(Profile p, InstanceOperation operation)
    {
        // The confirmation dialog is dismissed before the operation starts, so it cannot be
        // confirmed twice while the first run is in flight.
        _confirmOperation = null;
        _busyIds.Add(p.Id);
        StateHasChanged();

        try
        {
            // Only device profiles have instance operations. Other profiles return silently, with
            // the finally block still clearing the busy state.
            if (p is not DeviceProfile device)
            {
                return;
            }

            await Drivers.InvokeInstanceOperationAsync(device, operation.Id);
            // A verb that failed before is resolved now — the inline "last operation"
            // error clears on the next success, as the busy state does.
            Drivers.ClearConnectError(p.Id);
            _expandedDetails.Remove(p.Id);
            // After a delete the instance no longer exists, so its expanded instance panel is
            // closed as well.
            if (operation.Id == "delete")
            {
                _expandedInstanceIds.Remove(p.Id);
            }

            ToastService.Success($"{operation.Label}: done for '{p.Name}'.");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, $"{operation.Label} failed for '{p.Name}'");
        }
        finally
        {
            _busyIds.Remove(p.Id);
            StateHasChanged();
        }
    }

    // Turn whatever a connect/reconnect threw into the row's error. When a missing
    // controller is in the cause chain, say where to get AgentOS. A message that carries
    // terminal lines after the fix marker splits them off into the row's copy-paste block.
    private static ConnectError ToConnectError(Exception ex)
    {
        // The whole InnerException chain is walked, so a ControllerNotFoundException wrapped by
        // the driver or restart service is still recognised. The first match decides, and the
        // fix-marker split below never runs for it.
        for (var cause = ex; cause is not null; cause = cause.InnerException)
        {
            if (cause is ControllerNotFoundException)
            {
                // Intel Mac: there's no AgentOS download to point to — say it plainly.
                if (AgentOsAvailability.IsIntelMac)
                {
                    return new ConnectError(
                        "AgentOS is not yet available for Intel Macs. Run desktop tests on a Mac with Apple Silicon, " +
                        "on Windows or on Linux. If you have an AgentOS build for this Mac, set its path in " +
                        "Settings → AgentOS.",
                        ControllerNotFound: false);
                }

                return new ConnectError(
                    "BridaVan AgentOS was not found on this machine. Install it from " +
                    "https://docs.product.example/docs/agentos/installation/standalone, or set " +
                    "the BridaVan AgentOS path in Settings.",
                    ControllerNotFound: true);
            }
        }

        // The marker is matched with its surrounding blank lines and ordinally, so only a
        // line-exact "[terminal-fix]" splits the message. Everything before it becomes the row's
        // message, everything after it the copy-paste block; without the marker the whole message
        // stays the message and there is no block.
        const string marker = "\n\n[terminal-fix]\n";
        var message = ex.Message;
        var index = message.IndexOf(marker, StringComparison.Ordinal);
        return index >= 0
            ? new ConnectError(message[..index], false, message[(index + marker.Length)..])
            : new ConnectError(message, false);
    }

    // Best-effort clipboard write; the copy button flashes a check mark briefly to
    // confirm. The fix-block copy keys it per profile (one block per device row).
    private Task CopyValueAsync(string key, string value) => CopyFixAsync(key, value);

    private async Task CopyFixAsync(string profileId, string text)
    {
        try
        {
            // The key is marked copied only after the clipboard write returns. A rejected write is
            // caught below, so no check mark appears and no error is shown.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _copiedIds.Add(profileId);
            StateHasChanged();
            // The check mark stays for 1.5 seconds. Overlapping copies with the same key share one
            // set entry, so the first delay to finish clears it for both.
            await Task.Delay(1500);
            _copiedIds.Remove(profileId);
            StateHasChanged();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
        }
    }

    // The device-card's kind-default glyph.
    private static string DefaultIconFor(Profile p) => p.Kind switch
    {
        "web-browser" => "globe",
        "android" => "smartphone",
        "environment" => "layers",
        "ios" => "smartphone",
        "companion" => CompanionIcon,
        _ => "cloud",
    };

    // The expanded row's detail line: what this device IS (spec, backend, location),
    // read-only.
    private string DetailLine(Profile p) => ClientOf(p) switch
    {
        AgentOSClientSpec agentOs => AgentOsDetail(p, agentOs),
        WebClientSpec web => WebDetail(web),
        AndroidClientSpec android => ProvisionOf(p) is not null
            ? $"android emulator · {InstanceHandle(p) ?? "?"}"
            : $"{android.Serial} · android",
        IosClientSpec iosSim => IosSimLabel(p, iosSim),
        CompanionClientSpec companion => CompanionLabel(companion),
        _ when p is EnvironmentProfile environment => MembersLabel(environment),
        _ => "",
    };

    // The desktop spec's line: the local controller (endpoint · the pinned display) for a
    // machine-local device, or the provisioned remote VM's provider · host:port.
    private string AgentOsDetail(Profile p, AgentOSClientSpec agentOs)
    {
        if (ProvisionOf(p) is not IdpProvisionSpec idp)
        {
            // A device without a driver display pin, or with a non-AgentOS driver, shows display
            // 1.
            return $"{agentOs.Host}:{agentOs.Port} · display {(DriverOf(p) is AgentOSDriverSpec driver ? driver.Display?.Id ?? 1 : 1)}";
        }

        // The lease suffix is left out while no address has been granted, leaving just the
        // provider.
        var via = LeaseAddress(p) is { } lease ? $" · {lease}" : "";
        return $"remote vm · {IdpProviderLabel(idp.CloudProvider)}{via}";
    }

    // A browser window's line: the browser, optionally headless, a pinned window size,
    // and the start URL when one is pinned.
    private static string WebDetail(WebClientSpec web)
    {
        var headless = web.Headless ? " · headless" : "";
        var start = web.StartUrl is { Length: > 0 } ? $" · {web.StartUrl}" : "";
        var size = web.WindowSize is { } w ? $" · {w.Width}×{w.Height} window" : "";
        return $"{web.Browser}{headless}{size}{start}";
    }

    // The device-card title: companion rows are reached via RCC, and the row says so.
    // The persisted profile name never changes.
    private static string ListName(Profile p) =>
        ClientOf(p) is CompanionClientSpec ? $"{p.Name} (via RCC)" : p.Name;

    // The companion client's one-line detail: the platform, then the endpoint.
    private static string CompanionLabel(CompanionClientSpec companion) =>
        $"companion · {(companion.Platform == CompanionPlatform.Android ? "android" : "ios")} · {companion.CompanionHost}:{companion.CompanionPort}";

    // A provisioned device's spec with its handle replaced by a fresh instance handle;
    // other specs stay as they are.
    private static ProvisionSpec WithHandle(ProvisionSpec spec, string instanceHandle) => spec switch
    {
        AndroidProvisionSpec android => android with { AvdName = instanceHandle },
        IosProvisionSpec ios => ios with { SimName = instanceHandle },
        _ => spec,
    };

    /// <summary>
    /// Provisioned simulators show their instance handle, or "?" when none is known yet.
    /// Unprovisioned ones show the managed companion form or the host:port form. The UDID is
    /// omitted when it is empty.
    /// </summary>
    private static string IosSimLabel(Profile p, IosClientSpec iosSim) => ProvisionOf(p) is not null
        ? $"ios simulator · {InstanceHandle(p) ?? "?"}"
        : iosSim.Managed
            ? $"managed companion · ios simulator · {iosSim.Udid}"
            : iosSim.Udid.Length > 0 ? $"{iosSim.Host}:{iosSim.Port} · ios simulator · {iosSim.Udid}" : $"{iosSim.Host}:{iosSim.Port} · ios simulator";

    [Inject]
    private IServiceProvider Sp { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private ToastService ToastService { get; set; } = default!;

    [Inject]
    private SetupHintDismissals SetupHints { get; set; } = default!;

    [Inject]
    private ProjectManager Projects { get; set; } = default!;

    [Inject]
    private DeviceStateResolver DeviceStates { get; set; } = default!;

    [Inject]
    private SetupService Setups { get; set; } = default!;

    [Inject]
    private MaterializationService Provisioning { get; set; } = default!;

    [Inject]
    private ControllerRestartService ControllerRestart { get; set; } = default!;

    [Inject]
    private DriverService Drivers { get; set; } = default!;

    [Inject]
    private ProjectDevices ProjectDeviceProfiles { get; set; } = default!;

    [Inject]
    private ProjectProfileBinder ProfileBinder { get; set; } = default!;

    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = default!;

    /// <summary>
    /// Per-row state is keyed by profile id throughout, so two rows never share busy, probe,
    /// expanded or copied state.
    /// </summary>
    private readonly LoopHandlers _loop = new();
    private readonly HashSet<string> _busyIds = new();
    private readonly Dictionary<string, ProbeResult> _probes = new();
    private string _deviceQuery = "";
    private readonly HashSet<string> _expandedDetails = new();
    private readonly HashSet<string> _copiedIds = new();
    private readonly HashSet<string> _reactingToDeath = new();
    private IReadOnlyList<ISetup> _setupList = Array.Empty<ISetup>();
    private bool _deleteAlsoEmulator = true;
    private readonly HashSet<string> _instanceReads = new();
    private readonly HashSet<string> _expandedInstanceIds = new();
    private string _renameOldHandle = "";
    private string _renameNewHandle = "";

    /// <summary>
    /// Spinning and Title default to off and none, so plain primary actions need only a label, an
    /// icon and an action.
    /// </summary>
    private sealed record RowPrimary(string Label, string Icon, Func<Task> Run, bool Spinning = false, string? Title = null);

    private sealed record RowProbe(Func<Task> Run, string? Title = null);

    private sealed partial record ConnectError(string Message, bool ControllerNotFound, string? Detail = null);
}
