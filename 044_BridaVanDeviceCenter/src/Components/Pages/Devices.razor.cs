using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.Drivers;
using BridaVan.Drivers.AgentOS;
using BridaVan.Drivers.AgentOS.Profiles;
using BridaVan.Drivers.Android;
using BridaVan.Drivers.Ios;
using BridaVan.Drivers.Multi;
using BridaVan.Drivers.Provisioning;
using BridaVan.Drivers.Web;
using BridaVan.DeviceCenter.Components.ProfileEditors;
using BridaVan.DeviceCenter.Services;
using BridaVan.DeviceManagement;
using BridaVan.DeviceManagement.Provisioning;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.DeviceCenter.Components.Pages;

/// <summary>
/// Manage every profile the workspace knows: launchable emulators/VMs,
/// web browsers, Android devices, AgentOS endpoints, multi-surface sets. A
/// profile can be connected, disconnected, set up, edited, deleted and probed
/// from here.
/// </summary>
[Route("/devices")]
public partial class Devices : IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ToastService ToastService { get; set; } = null!;
    [Inject] private ProjectManager Projects { get; set; } = null!;
    [Inject] private DeviceStateResolver DeviceStates { get; set; } = null!;
    [Inject] private ProvisioningService Provisioning { get; set; } = null!;
    [Inject] private SurfaceService Surface { get; set; } = null!;
    [Inject] private ProjectProfileBinder ProfileBinder { get; set; } = null!;
    [Inject] private DeviceProfileService DeviceProfiles { get; set; } = null!;

    /// <summary>
    /// Profile ids with a connect/disconnect in flight.
    /// </summary>
    private readonly HashSet<string> _busyIds = new();

    private Dictionary<string, ProbeResult> _probes = new();

    /// <summary>
    /// Live filter for the device list.
    /// </summary>
    private string _deviceQuery = "";

    private bool _dialogOpen;
    private DeviceProfile? _editTarget;

    /// <summary>
    /// The profile the Setup wizard is open for, or `null`.
    /// </summary>
    private DeviceProfile? _setupProfile;
    private bool _setupOpen;

    /// <summary>
    /// Profile ids whose terminal fix is expanded.
    /// </summary>
    private readonly HashSet<string> _expandedDetails = new();

    /// <summary>
    /// Copy keys whose copy just fired (a profile id, or `id:label` for a machine field).
    /// </summary>
    private readonly HashSet<string> _copiedIds = new();

    /// <summary>
    /// Latest readiness probe per profile id.
    /// </summary>
    private readonly Dictionary<string, ProviderReadiness> _readiness = new();

    /// <summary>
    /// Profile ids whose actual emulator turned out to be gone; only react once each.
    /// </summary>
    private readonly HashSet<string> _reactingToDeath = new();

    /// <summary>
    /// Whether deleting opts in to removing the emulator/simulator too.
    /// </summary>
    private bool _deleteAlsoEmulator = true;

    /// <summary>
    /// The id of the profile whose pending delete is awaiting confirmation.
    /// </summary>
    private string? _deleteConfirmId;

    /// <summary>
    /// Profile ids whose machine report is expanded.
    /// </summary>
    private readonly HashSet<string> _expandedMachineIds = new();

    /// <summary>
    /// The id of the profile whose machine terminate is awaiting confirmation.
    /// </summary>
    private string? _terminateConfirmId;

    /// <summary>
    /// The profile whose machine-rename prompt is open, with the old and new handles.
    /// </summary>
    private DeviceProfile? _renameProfile;
    private string? _renameProfileId;
    private string _renameOldHandle = "";
    private string _renameNewHandle = "";

    /// <summary>
    /// The profile rows to render: name / description / address match `_deviceQuery`.
    /// </summary>
    private List<DeviceProfile> FilteredProfiles
    {
        get
        {
            // The query is trimmed, and an empty one lists every profile. The host:port match
            // applies only to AgentOS standalone profiles.
            var q = _deviceQuery.Trim();
            if (q.Length == 0)
            {
                return DeviceProfiles.Profiles.ToList();
            }
            return DeviceProfiles.Profiles.Where(p =>
                p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (p.Description ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                || (p is AgentOSStandaloneProfile a
                    && $"{a.Host}:{a.Port}".Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }

    /// <summary>
    /// A fresh array is built on every read, giving a snapshot of the ids.
    /// </summary>
    private IReadOnlyCollection<string> _existingIds => DeviceProfiles.Profiles.Select(p => p.Id).ToArray();

    protected override void OnInitialized()
    {
        // Each subscription is undone in Dispose. Otherwise the services would keep calling into a
        // disposed component.
        DeviceProfiles.Changed += OnProfilesChanged;
        Surface.Changed += OnSurfaceChanged;
        Provisioning.Changed += OnProvisioningChanged;
        Projects.Changed += OnProjectChanged;
    }

    public void Dispose()
    {
        DeviceProfiles.Changed -= OnProfilesChanged;
        Surface.Changed -= OnSurfaceChanged;
        Provisioning.Changed -= OnProvisioningChanged;
        Projects.Changed -= OnProjectChanged;
    }

    private async void OnProvisioningChanged()
    {
        try
        {
            // The event can fire off the renderer's context, so the work is marshalled with
            // InvokeAsync. This is async void, so an exception escaping here would not be observed
            // by any caller; it is caught instead.
            await InvokeAsync(ReactAndRenderAsync);
        }
        catch
        {
            // Best-effort — a torn-down circuit isn't an error.
        }
    }

    private async Task ReactAndRenderAsync()
    {
        await ReactToStoppedVmsAsync();
        StateHasChanged();
    }

    private async Task ReactToStoppedVmsAsync()
    {
        foreach (var p in DeviceProfiles.Profiles)
        {
            if (p.Provision == null)
            {
                continue;
            }
            var session = Surface.TryGetActiveSession(p.Id);
            // The claim in _reactingToDeath is taken last, after the ready and confirmed-down
            // checks, so a profile that isn't dead yet is never marked. Changed can fire again
            // while DisconnectAsync is awaited; Add returning false then stops a second disconnect
            // and a duplicate toast.
            if (session is not { IsReady: true } || !Provisioning.IsConfirmedDown(p.Id) || !_reactingToDeath.Add(p.Id))
            {
                continue;
            }
            try
            {
                await session.DisconnectAsync();
                ToastService.Error(
                    $"'{p.Name}' stopped responding — its {MachineNoun(p)} was stopped or terminated (e.g. IDP auto-termination). Start it again to reconnect.",
                    "Machine stopped");
            }
            catch
            {
                // Best-effort.
            }
            finally
            {
                // The claim is released once the reaction ends, so a later death of the same
                // profile is reacted to again.
                _reactingToDeath.Remove(p.Id);
            }
        }
    }

    private void OpenSetup(DeviceProfile p)
    {
        _setupProfile = p;
        _setupOpen = true;
    }

    /// <summary>
    /// This is null when no wizard is open or the profile hasn't been probed yet.
    /// </summary>
    private ProviderReadiness? SetupReadiness() =>
        _setupProfile != null && _readiness.TryGetValue(_setupProfile.Id, out var r) ? r : null;

    private string SetupTitle()
    {
        var target = _setupProfile?.Provision?.Target;
        if (target != null)
        {
            // A platform/form pair not listed here falls through to the VM check, then to the
            // profile name.
            switch (target.Platform, target.Form)
            {
                case (Platform.Android, FormFactor.Emulator):
                    return "Set up Android emulator";
                case (Platform.Ios, FormFactor.Simulator):
                    return "Set up iOS simulator";
            }
            if (target.Type == TargetType.Vm)
            {
                return "Set up remote VM";
            }
        }
        return $"Set up {_setupProfile?.Name ?? "device"}";
    }

    private static string MachineNoun(DeviceProfile p)
    {
        var target = p.Provision?.Target;
        // A null Form still reaches the VM guard, so a VM without a form factor reads "VM".
        return target?.Form switch
        {
            FormFactor.Emulator => "emulator",
            FormFactor.Simulator => "simulator",
            _ when target?.Type == TargetType.Vm => "VM",
            _ => "machine",
        };
    }

    /// <summary>
    /// The handle of the profile's machine — the AVD/simulator NAME (`AvdName`, or `SimName`
    /// for an iOS simulator).
    /// </summary>
    private static string? MachineHandle(DeviceProfile p) =>
        p.Provision?.Options.Get("AvdName") ?? p.Provision?.Options.Get("SimName");

    /// <summary>
    /// The profile's machine handle, falling back to the handle of the machine its lease holds.
    /// </summary>
    private string? MachineIdentifier(DeviceProfile p) =>
        MachineHandle(p) ?? Provisioning.LeaseFor(p.Id)?.Machine.Handle;

    /// <summary>
    /// Human label for the credential set the profile's lease was created with.
    /// </summary>
    private static string IdpProviderLabel(string? cloudProvider) => cloudProvider switch
    {
        "0" => "Google Cloud",
        "1" => "AWS",
        "2" => "Azure",
        _ => "IDP",
    };

    private Task<bool> InstallSetupAsync(IProgress<ProvisionProgress> progress) =>
        Provisioning.InstallPackagesAsync(_setupProfile!, progress);

    private async Task<ProviderReadiness> RecheckSetupAsync()
    {
        // This is valid only while the wizard is open for a provisioned profile.
        var p = _setupProfile!;
        var result = await Provisioning.CheckReadinessAsync(p.Provision!.Target);
        _readiness[p.Id] = result;
        return result;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var missing = DeviceProfiles.Profiles
            .Where(p => p.Provision != null && !_readiness.ContainsKey(p.Id))
            .ToList();
        // Returning here ends the loop: the StateHasChanged below triggers another render, and
        // this check finds nothing left to probe. Without it every render would re-probe.
        if (missing.Count == 0)
        {
            return;
        }
        foreach (var p in missing)
        {
            // Probes run one at a time and are cached per id, so each provisioned profile is
            // checked once until DeleteAsync drops its entry.
            _readiness[p.Id] = await Provisioning.CheckReadinessAsync(p.Provision!.Target);
        }
        await InvokeAsync(StateHasChanged);
    }

    private void OnProfilesChanged() => InvokeAsync(StateHasChanged);

    private void OnSurfaceChanged() => InvokeAsync(StateHasChanged);

    private void OnProjectChanged() => InvokeAsync(StateHasChanged);

    private void OpenAddDialog()
    {
        _editTarget = null;
        _dialogOpen = true;
    }

    private void OpenEditDialog(DeviceProfile p)
    {
        _editTarget = p;
        _dialogOpen = true;
    }

    private async Task HandleDialogSubmit(DeviceProfile profile)
    {
        // _editTarget is captured before any await, so the add/edit decision can't shift if the
        // dialog state changes mid-save.
        var wasEdit = _editTarget;
        try
        {
            if (wasEdit != null)
            {
                await ProfileBinder.UpdateAsync(wasEdit.Id, profile);
                ToastService.Success($"Updated profile '{profile.Name}'.");
            }
            else
            {
                await ProfileBinder.AddAsync(profile);
                ToastService.Success($"Added profile '{profile.Name}'.");
            }
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, "Couldn't save profile");
            // Rethrowing is what keeps the dialog open. A successful save returns normally and
            // lets it close.
            throw; // let AddProfileDialog keep the dialog open
        }

        // Only an edit of a provisioned profile with a case-sensitive name change can offer a
        // rename.
        if (wasEdit != null && profile.Provision != null
            && !string.Equals(wasEdit.Name, profile.Name, StringComparison.Ordinal))
        {
            var current = MachineHandle(profile) ?? "";
            var renamed = profile is IosSimulatorProfile
                ? ProfileNaming.DeriveSimName(profile.Name)
                : ProfileNaming.DeriveAvdName(profile.Name);
            // No prompt appears when the profile has no handle yet, or when the derived name
            // matches the current one ignoring case.
            if (current.Length > 0 && !string.Equals(current, renamed, StringComparison.OrdinalIgnoreCase))
            {
                _renameProfile = profile;
                _renameProfileId = profile.Id;
                _renameOldHandle = current;
                _renameNewHandle = renamed;
            }
        }
    }

    /// <summary>
    /// Expand/collapse the machine report. When it opens, the machine's details are
    /// re-read from the provider.
    /// </summary>
    private async Task ToggleMachineDetails(DeviceProfile p)
    {
        // Add returns false when the report is already expanded, so that case collapses it. The
        // provider is re-read only on expand.
        if (!_expandedMachineIds.Add(p.Id))
        {
            _expandedMachineIds.Remove(p.Id);
            return;
        }
        await Provisioning.RefreshMachineAsync(p.Id);
    }

    /// <summary>
    /// Why the profile can't be changed right now; disables Edit and Delete.
    /// </summary>
    private string? ProfileChangeBlockedReason(DeviceProfile p, DeviceState state, bool busy)
    {
        // The checks run in priority order: busy, then connected, then a running machine. Only the
        // first reason applies.
        if (busy)
        {
            return "Wait for the current operation to finish";
        }
        if (state.IsConnected)
        {
            return $"{DeviceDisplay.PrimaryLabel(state, DeviceDisplay.LaunchesDevice(p))} this device first";
        }
        if (state.Machine is MachineState.Running)
        {
            return $"Stop the {MachineNoun(p)} first — this profile is the recipe it was built from";
        }
        return null;
    }

    /// <summary>
    /// Without a project nothing can be persisted, so deleting is blocked whatever the profile's
    /// state.
    /// </summary>
    private string? DeleteBlockedReason(DeviceProfile p, DeviceState state, bool busy) =>
        ProfileBinder.CanPersist
        ? ProfileChangeBlockedReason(p, state, busy)
        : "Open a project to manage device profiles";

    /// <summary>
    /// Deletes a profile; a provisioned one asks for confirmation first and offers
    /// removing its machine too.
    /// </summary>
    private void RequestDelete(DeviceProfile p)
    {
        // Connected profiles are refused before any confirmation opens. DeleteAsync checks again
        // when it runs.
        if (Surface.TryGetActiveSession(p.Id) != null)
        {
            ToastService.Error("Disconnect the profile before deleting it.", "Profile is connected");
            return;
        }
        if (p.Provision != null)
        {
            _deleteConfirmId = p.Id;
            // The opt-in is reset to true each time the confirmation opens, so an earlier untick
            // doesn't carry over.
            _deleteAlsoEmulator = true; // It was created for the profile; removing the profile usually means retiring it too
            return;
        }
        // The returned task isn't awaited. DeleteAsync reports its own failures through toasts.
        _ = DeleteAsync(p, false);
    }

    /// <summary>
    /// Removes `p` (and its machine, when asked).
    /// </summary>
    private async Task DeleteAsync(DeviceProfile p, bool deleteEmulator)
    {
        // The confirmation is cleared first, so the prompt closes even if the delete fails. The
        // session check repeats because a connect may have started between request and confirm.
        _deleteConfirmId = null;
        if (Surface.TryGetActiveSession(p.Id) != null)
        {
            ToastService.Error("Disconnect the profile before deleting it.", "Profile is connected");
            return;
        }
        try
        {
            // The machine goes before the profile. If removing the machine throws, the profile is
            // kept, so the delete can be retried.
            if (deleteEmulator && p.Provision != null)
            {
                await Provisioning.DeleteMachineAsync(p);
            }
            await ProfileBinder.RemoveAsync(p.Id);
            // The per-id caches are dropped, so a re-added profile with the same id starts fresh.
            _probes.Remove(p.Id);
            Surface.ClearConnectError(p.Id);
            _expandedDetails.Remove(p.Id);
            _readiness.Remove(p.Id);
            ToastService.Success(deleteEmulator && p.Provision != null
                ? $"Removed '{p.Name}' and its {MachineNoun(p)}."
                : $"Removed profile '{p.Name}'.");
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, "Couldn't delete profile");
        }
    }

    /// <summary>
    /// Confirms the machine rename; only reached from the rename prompt's button.
    /// </summary>
    private async Task ConfirmRenameEmulator()
    {
        var p = _renameProfile;
        // The prompt is closed by clearing the id alone, as DismissRenameEmulator does. This
        // happens before the await, so a second click can't start another rename.
        _renameProfileId = null;
        if (p?.Provision == null)
        {
            return;
        }
        try
        {
            // The machine is renamed before the profile is saved. A failure in either step lands
            // in the catch below with the same toast.
            await Provisioning.RenameMachineAsync(p, _renameNewHandle);
            var nameKey = p is IosSimulatorProfile ? "SimName" : "AvdName";
            // The existing options are copied and only the name key is overwritten, so every other
            // option survives the rename.
            var values = new Dictionary<string, string>(p.Provision.Options.Values) { [nameKey] = _renameNewHandle };
            var synced = p.Provision with { Options = new OptionValues(values) };
            // Only these two types are rebuilt; any other profile type is saved unchanged. The
            // copy is field by field, so a property added to either type must be listed here or it
            // is lost on rename.
            DeviceProfile updated = p switch
            {
                AndroidDeviceProfile a => new AndroidDeviceProfile
                {
                    Id = a.Id, Name = a.Name, Description = a.Description, Icon = a.Icon,
                    Serial = a.Serial, Provision = synced,
                },
                IosSimulatorProfile s => new IosSimulatorProfile
                {
                    Id = s.Id, Name = s.Name, Description = s.Description, Icon = s.Icon,
                    Host = s.Host, Port = s.Port, Udid = s.Udid, Managed = s.Managed, Provision = synced,
                },
                _ => p,
            };
            await ProfileBinder.UpdateAsync(p.Id, updated);
            ToastService.Success($"Renamed {MachineNoun(p)} to '{_renameNewHandle}'.");
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, $"Couldn't rename {MachineNoun(p)}");
        }
    }

    private void DismissRenameEmulator() => _renameProfileId = null;

    // ---------------------------------------------------------------------
    // Probe / connect / disconnect

    private async Task ProbeEndpointAsync(string profileId, string host, int port)
    {
        // The busy mark disables Edit and Delete through ProfileChangeBlockedReason. Rendering
        // before the await shows it while the probe runs.
        _busyIds.Add(profileId);
        StateHasChanged();
        try
        {
            var ok = await AgentOSClient.ProbeAsync(host, port);
            _probes[profileId] = new ProbeResult(ok, DateTime.Now);
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, "Probe failed");
            _probes[profileId] = new ProbeResult(false, DateTime.Now);
        }
        finally
        {
            _busyIds.Remove(profileId);
            StateHasChanged();
        }
    }

    private async Task ProbeAsync(MultiComputerProfile p)
    {
        _busyIds.Add(p.Id);
        StateHasChanged();
        try
        {
            var unreachable = new List<string>();
            foreach (var computer in p.Computers)
            {
                // Computers are probed in sequence. A probe that throws aborts the rest and the
                // whole set is recorded as failed.
                if (!await AgentOSClient.ProbeAsync(computer.Host, computer.Port))
                {
                    unreachable.Add(computer.Name);
                }
            }

            // For example, 3 computers with 1 unreachable gives "2/3 reachable — name unreachable"
            // and Ok false.
            var reachable = p.Computers.Count - unreachable.Count;
            _probes[p.Id] = new ProbeResult(
                unreachable.Count == 0,
                DateTime.Now,
                unreachable.Count == 0
                    ? $"{reachable}/{p.Computers.Count} reachable"
                    : $"{reachable}/{p.Computers.Count} reachable — {string.Join(", ", unreachable)} unreachable");
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, "Probe failed");
            _probes[p.Id] = new ProbeResult(false, DateTime.Now);
        }
        finally
        {
            _busyIds.Remove(p.Id);
            StateHasChanged();
        }
    }

    private async Task ProbeAsync(AgentOSStandaloneProfile p)
    {
        _busyIds.Add(p.Id);
        StateHasChanged();
        try
        {
            var ok = await AgentOSClient.ProbeAsync(p.Host, p.Port);
            _probes[p.Id] = new ProbeResult(ok, DateTime.Now);
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, "Probe failed");
            _probes[p.Id] = new ProbeResult(false, DateTime.Now);
        }
        finally
        {
            _busyIds.Remove(p.Id);
            StateHasChanged();
        }
    }

    private async Task ConnectAsync(DeviceProfile p)
    {
        // The old terminal fix is collapsed because a failed connect records a new error in its
        // place.
        _expandedDetails.Remove(p.Id);
        try
        {
            await Surface.ConnectAsync(p);
            ToastService.Success($"Connected '{p.Name}'.");
        }
        catch
        {
            // The failure is recorded as the profile's connect error and shown
            // on its row. Swallow here so the click doesn't surface an
            // unhandled-exception overlay.
        }
    }

    private async Task DisconnectAsync(DeviceProfile p)
    {
        try
        {
            await Surface.DisconnectAsync(p.Id);
            ToastService.Success($"Disconnected '{p.Name}'.");
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, $"Couldn't disconnect '{p.Name}'");
        }
    }

    /// <summary>
    /// The lease's `host:port`; null until the lease completes.
    /// </summary>
    private string? LeaseAddress(DeviceProfile p)
    {
        var endpoint = Provisioning.LeaseFor(p.Id)?.Endpoint;
        // A lease that exists but has no host yet counts as not ready.
        if (endpoint == null || string.IsNullOrEmpty(endpoint.Host))
        {
            return null;
        }
        return $"{endpoint.Host}:{endpoint.Port?.ToString() ?? "?"}";
    }

    /// <summary>
    /// Explicit, user-driven retry for a profile whose surface died or never
    /// landed — drops the dead/stale session and starts a fresh connect.
    /// </summary>
    private async Task ReconnectAsync(DeviceProfile p)
    {
        _expandedDetails.Remove(p.Id);
        try
        {
            await Surface.ReconnectAsync(p);
            ToastService.Success($"Reconnected '{p.Name}'.");
        }
        catch
        {
            // The failure is recorded as the profile's connect error and shown
            // on its row. Swallow here so the click doesn't surface an
            // unhandled-exception overlay.
        }
    }

    /// <summary>
    /// Destroys the REMOTE machine behind `p` — after confirmation only. The profile
    /// stays, so Start then builds a fresh machine. Always loud on failure: the IDP
    /// console may still be running a VM it says is gone.
    /// </summary>
    private async Task TerminateMachineAsync(DeviceProfile p)
    {
        // The confirmation is cleared before the await, so the prompt can't be confirmed twice
        // while terminating.
        _terminateConfirmId = null;
        _busyIds.Add(p.Id);
        StateHasChanged();
        try
        {
            await Surface.TerminateMachineAsync(p);
            Surface.ClearConnectError(p.Id);
            _expandedDetails.Remove(p.Id);
            _expandedMachineIds.Remove(p.Id);
            ToastService.Success($"Terminated the {MachineNoun(p)} behind '{p.Name}'.");
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, $"Couldn't terminate the {MachineNoun(p)} — check the IDP console");
        }
        finally
        {
            _busyIds.Remove(p.Id);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Classifies a connect failure for the retry banner.
    /// </summary>
    private static ConnectError ToConnectError(Exception ex)
    {
        const string TerminalFixMarker = "\n\n[terminal-fix]\n";
        // A missing AgentOS anywhere in the exception chain gets its own banner.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is ControllerNotFoundException)
            {
                return new ConnectError(
                    "BridaVan Agent OS was not found on this machine. Install it from https://docs.devicevendor.example/docs/agentos, or set the BridaVan AgentOS path in Settings.",
                    ControllerNotFound: true);
            }
        }
        var message = ex.Message;
        // A terminal fix may follow the message behind a marker.
        var at = message.IndexOf(TerminalFixMarker, StringComparison.Ordinal);
        // The split happens at the first marker only. For example, "Boot
        // failed\n\n[terminal-fix]\nrun x" gives Message "Boot failed" and Detail "run x". Without
        // a marker the whole message stays as Message.
        return at >= 0
            ? new ConnectError(
                message[..at],
                ControllerNotFound: false,
                Detail: message[(at + TerminalFixMarker.Length)..])
            : new ConnectError(message, ControllerNotFound: false);
    }

    /// <summary>
    /// Copies `value` to the clipboard and flashes the key's tick briefly.
    /// </summary>
    private Task CopyValueAsync(string key, string value) => CopyFixAsync(key, value);

    private async Task CopyFixAsync(string profileId, string text)
    {
        try
        {
            // A clipboard failure throws before the key is added, so no tick is shown.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _copiedIds.Add(profileId);
            StateHasChanged();
            // The tick stays for 1.5 seconds. The key is a profile id or "id:label", so each field
            // flashes on its own.
            await Task.Delay(1500);
            _copiedIds.Remove(profileId);
            StateHasChanged();
        }
        catch
        {
            // Clipboard is unavailable; best-effort.
        }
    }

    private sealed record ConnectError(string Message, bool ControllerNotFound, string? Detail = null);

    private sealed record ProbeResult(bool Ok, DateTime At, string? Detail = null);
}
