using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Drivers.Adb;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Drivers.AgentOS.Companion;
using BridaVan.Devices.Drivers.Idb;
using BridaVan.Devices.Drivers.Playwright;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Devices.Materialization.IosSimulator;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using BridaVan.DesignSystem;
using BridaVan.Persistence;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.Devices.DeviceCenter.Components.Pages;

/// <summary>
/// The device profiles in the folder open in the Run/Capture project — a profile is the server's
/// settings, not a button, so the page connects nothing; running a test against an off profile
/// connects as it starts. The emulators are listed beside their profile, which says what you're
/// about to boot, and a machine is created and removed from each profile's own card. The folder's
/// <c>agent-os/setup.yml</c> heads the page; each profile's own received requirements sit with its
/// <c>on_connect</c> on its card.
/// </summary>
public partial class Devices : ComponentBase, IDisposable
{
    /// <summary>
    /// Each subscription here has a matching unsubscribe in Dispose; adding an event to one list
    /// without the other leaves the page rooted by the service after it is gone.
    /// </summary>
    protected override void OnInitialized()
    {
        DeviceProfiles.Changed += OnProfilesChanged;
        Drivers.Changed += OnSurfaceChanged;
        ControllerRestart.Changed += OnSurfaceChanged;
        Provisioning.Changed += OnProvisioningChanged;
        Projects.Changed += OnProjectChanged;
        Setups.Changed += OnSetupsChanged;
    }

    public void Dispose()
    {
        DeviceProfiles.Changed -= OnProfilesChanged;
        Drivers.Changed -= OnSurfaceChanged;
        ControllerRestart.Changed -= OnSurfaceChanged;
        Provisioning.Changed -= OnProvisioningChanged;
        Projects.Changed -= OnProjectChanged;
        Setups.Changed -= OnSetupsChanged;
    }

    private void OnSetupsChanged()
    {
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// async void because the event signature returns nothing; the try/catch is what keeps a failed
    /// reaction from escaping onto the synchronization context and taking the circuit down.
    /// </summary>
    private async void OnProvisioningChanged()
    {
        try
        {
            // InvokeAsync moves the work onto the renderer's context, since Changed can fire from
            // any thread and both the disconnect bookkeeping and StateHasChanged must run there.
            await InvokeAsync(ReactAndRenderAsync);
        }
        // One failed reaction, with nothing awaiting this event: dropped, the next change or
        // render picks it up
        catch { }
    }

    private async Task ReactAndRenderAsync()
    {
        await ReactToStoppedVmsAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Disconnects profiles whose provisioned machine is confirmed down, so the page doesn't keep
    /// showing a dead machine as connected. Reactions are single-flight per profile — a stop event
    /// and the refresh it triggers both land here, and the second must not tear down what is already
    /// reacting.
    /// </summary>
    private async Task ReactToStoppedVmsAsync()
    {
        foreach (Profile p in DeviceProfiles.Profiles)
        {
            if (ProvisionOf(p) is null) continue;
            var connection = Drivers.TryGetConnection(p.Id);
            // The Add is last on purpose: it only claims the profile once the connection is ready
            // and the machine is confirmed down, so a profile that fails either test is never
            // marked as reacting.
            if (connection is { IsReady: true } && Provisioning.IsConfirmedDown(p.Id) && _reactingToDeath.Add(p.Id))
                try
                {
                    await connection.DisconnectAsync();
                    ToastService.Error(
                        $"'{p.Name}' stopped responding — its {InstanceNoun(p)} was stopped or terminated (e.g. IDP auto-termination). Start it again to reconnect.",
                        "Machine stopped");
                }
                catch (Exception error) when (Boundary.Tolerates(error))
                {
                }
                finally
                {
                    // Released in finally so a failed or tolerated disconnect doesn't leave the
                    // profile claimed forever, which would block every later reaction to its
                    // death.
                    _reactingToDeath.Remove(p.Id);
                }
        }
    }

    /// <summary>
    /// The segment's AgentOS host requirement — the one requirement the app itself relies on.
    /// </summary>
    private ISetup? AgentOs => Setups.Find("agentos");

    /// <summary>The AgentOS requirement the header's single action adds and toggles — the
    /// header reads the same segment the cards render their rows from, so the two agree.</summary>
    private IReadOnlyList<ISetup> AgentOsSetups => AgentOs is { } agentOs ? [agentOs] : [];

    private Task OpenAgentOsSetupAsync() =>
        RequestDetailAsync(DeviceDetail.AgentOsSetup, null);

    /// <summary>
    /// The single action to the right of <c>&lt;Devices/&gt;</c>: opens the host-wide AgentOS
    /// requirement's setup dialog. None while the segment has no AgentOS requirement.
    /// </summary>
    private IReadOnlyList<PageAction> HeaderActions()
    {
        // No AgentOS requirement in the segment means no header action at all, not a disabled one.
        if (AgentOs is not { } agentOs) return [];
        var label = agentOs.IsPresent ? "AgentOS installed" : "Get AgentOS";
        var icon = agentOs.IsPresent ? "circle-check" : "download";
        // The action stays visible but disabled when the host can't run AgentOS, so the label
        // still says whether it's installed.
        return [new PageAction(label, OpenAgentOsSetupAsync, icon,
            agentOs.Status is SetupStatus.Unsupported)];
    }

    private Profile? DeleteTarget =>
        _deleteConfirmId is { } id ? DeviceProfiles.FindById(id) : null;

    private Profile? OperationTarget =>
        _confirmOperation is (var id, _) ? DeviceProfiles.FindById(id) : null;

    private Profile? ReplaceTarget =>
        _replaceConfirmId is { } id ? DeviceProfiles.FindById(id) : null;

    private Profile? RenameTarget =>
        _renameProfileId is { } id ? DeviceProfiles.FindById(id) : null;

    /// <summary>
    /// Opens the profile's setup dialog.
    /// </summary>
    private Task OpenSetupAsync(Profile p) =>
        p is DeviceProfile device
            ? RequestDetailAsync(DeviceDetail.Setup, device)
            : Task.CompletedTask;

    /// <summary>
    /// Whether the profile has a setup action in flight — the trigger reads "Setting
    /// up…" and stays disabled while this holds, so a second install can't
    /// start underneath the dialog that's running the first.
    /// </summary>
    private bool IsSettingUp(Profile p) => SetupsOf(p).Any(s => s.IsBusy());

    /// <summary>
    /// The requirements a profile received from its project — its own segment. A non-device profile has none.
    /// </summary>
    private IReadOnlyList<ISetup> SetupsOf(Profile p) =>
        p is DeviceProfile device ? Setups.SetupsOf(device) : [];

    private static ProvisionSpec? ProvisionOf(Profile p) => (p as DeviceProfile)?.Provision;

    private static ClientSpec? ClientOf(Profile p) => (p as DeviceProfile)?.Client;

    private static DriverSpec? DriverOf(Profile p) => (p as DeviceProfile)?.Driver;

    /// <summary>
    /// The dialog's title names what's being prepared, whichever body is rendering.
    /// </summary>
    private string SetupTitle() =>
        _setupProfile?.Provision switch
        {
            AndroidProvisionSpec => "Set up Android emulator",
            IosProvisionSpec => "Set up iOS simulator",
            IdpProvisionSpec => "Set up remote VM",
            _ => "Set up " + (_setupProfile?.Name ?? "device"),
        };

    /// <summary>
    /// The driver's name as a wait stage: "AgentOS", "adb", "idb", "Playwright".
    /// Null when the spec isn't one the page can read.
    /// </summary>
    private static string? DriverStageName(Profile p) => DriverOf(p) switch
    {
        AgentOSDriverSpec => "AgentOS",
        AndroidDriverSpec => "adb",
        IosDriverSpec => "idb",
        WebDriverSpec => "Playwright",
        _ => null,
    };

    /// <summary>
    /// Disconnect-and-connect again, for whatever the device needed fixing: a driver whose state resists
    /// one read, a desktop/remote client stuck on a lost connection (its process restarted), an
    /// emulator whose display stopped drawing (frame-follow fault).
    /// </summary>
    private bool OffersReconnect(Profile p, DeviceState state) =>
        p is DeviceProfile
        && DeviceDisplay.OffersReconnect(
            state,
            leased: Provisioning.LeaseFor(p.Id) is not null,
            environmentDrives: EnvironmentDrives(p));

    /// <summary>
    /// Whether the profile's connection belongs to its environment rather than to the page.
    /// </summary>
    private bool EnvironmentDrives(Profile p) =>
        Drivers.EnvironmentConnectionOf(p.Id) is not null;

    private string ReconnectTitle(Profile p, bool provisioned)
    {
        if (DriverOf(p) is WebDriverSpec)
            return "Restart the browser — its pages are lost";
        if (!provisioned)
            return $"Drop the connection to '{p.Name}' and connect again";

        var endpoint = LeaseAddress(p);
        return $"Reconnect{(endpoint is null ? "" : $" at {endpoint}")} — keeps the {InstanceNoun(p)} running";
    }

    /// <summary>
    /// The provision step as a wait stage: "Starting the Android emulator…".
    /// </summary>
    private static string? ProvisionStageName(Profile p) => ProvisionOf(p) switch
    {
        AndroidProvisionSpec => "Android emulator",
        IosProvisionSpec => "iOS simulator",
        IdpProvisionSpec => "IDP",
        _ => "Machine",
    };

    /// <summary>
    /// The noun of a profile's provisioned machine for user-facing prose ("starts the
    /// emulator", "untouched").
    /// </summary>
    private static string InstanceNoun(Profile p) => ProvisionOf(p) switch
    {
        AndroidProvisionSpec => "emulator",
        IosProvisionSpec => "simulator",
        IdpProvisionSpec => "VM",
        _ => "machine",
    };

    /// <summary>
    /// The handle of the instance this profile names in its recipe — the one
    /// instance the recipe refers to, owned or adopted. <c>null</c> when the recipe names none.
    /// </summary>
    private static string? InstanceHandle(Profile p) => ProvisionOf(p) switch
    {
        AndroidProvisionSpec android => android.AvdName,
        IosProvisionSpec ios => ios.SimName,
        _ => null,
    };

    /// <summary>
    /// The identifier to show and copy for a profile's instance: the recipe's name, else the
    /// lease's instance id.
    /// </summary>
    private string? InstanceIdentifier(Profile p) =>
        InstanceHandle(p) ?? Provisioning.LeaseFor(p.Id)?.Instance.InstanceId;

    /// <summary>
    /// The display for a provisioned environment's cloud.
    /// </summary>
    private static string IdpProviderLabel(int? cloudProvider) => cloudProvider switch
    {
        0 => "Google Cloud",
        1 => "AWS",
        2 => "Azure",
        _ => "IDP",
    };

    /// <summary>
    /// First-render reads of device status, gathered and awaited here instead of a detached task in
    /// <c>OnInitialized</c> (AUI075): a render that beat a detached read saw empty state and only recovered via
    /// the next <c>OnStatusChanged</c>. Two bounded mechanisms each run until done, not once per process:
    /// <list type="bullet">
    /// <item>Setup state per declared requirement: all of them on the first render, afterwards only those
    /// still unchecked.</item>
    /// <item>Instances of provisioned profiles whose requirements are present and whose instance hasn't been
    /// read yet, each read once.</item>
    /// </list>
    /// The page re-renders only when something was read.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Enabling native drag is a one-off per page instance; later renders skip it.
        if (firstRender)
            try
            {
                await JS.InvokeVoidAsync("taskSearch.enableNativeDrag");
            }
            // JS missing or the runtime gone: native drag stays off, the page stays up.
            catch (Exception error) when (error is JSException or JSDisconnectedException) { }

        // Setup read per declared requirement, not per profile: requirements are shared across profiles,
        // and a section's state must read once while every card still binds to the shared segment's instance.
        var declared = DeviceProfiles.Profiles.SelectMany(SetupsOf).Distinct().ToList();
        // Afterwards only Unchecked requirements are re-read, so a requirement that already has a
        // status isn't read again on every render; a new profile's requirements join this list by
        // arriving Unchecked.
        List<ISetup> pending = firstRender
            ? declared
            : declared.Where(s => s.Status is SetupStatus.Unchecked).ToList();
        await SetupService.ReadEachAsync(pending);

        // Only provisioned profiles whose every provisioning requirement is present are read,
        // since an instance can't be looked up before its tooling exists; a profile missing one is
        // picked up on a later render once it becomes present.
        List<DeviceProfile> unread = DeviceProfiles.Profiles.OfType<DeviceProfile>()
            .Where(p => p.Provision is { } provision
                        && Setups.SetupsOf(provision).All(s => s.IsPresent)
                        && Provisioning.InstanceFor(p.Id) is null
                        && _instanceReads.Add(p.Id))
            .ToList();
        // _instanceReads.Add both filters and claims, so each profile's instance is read at most
        // once per page even when the read comes back empty.
        foreach (DeviceProfile p in unread)
            await Provisioning.ReadInstanceAsync(p);

        // Re-rendering only when something was read keeps this from looping: StateHasChanged
        // triggers another OnAfterRenderAsync, which then finds nothing pending and stops.
        if (pending.Count + unread.Count > 0) await InvokeAsync(StateHasChanged);
    }

    private void OnProfilesChanged() => InvokeAsync(StateHasChanged);

    private void OnSurfaceChanged() => InvokeAsync(StateHasChanged);

    private void OnProjectChanged() => InvokeAsync(StateHasChanged);

    private Task OpenAddDialogAsync() => RequestDetailAsync(DeviceDetail.Editor, null);

    /// <summary>
    /// Opens the editor seeded with the profile. The page holds no device connections, so no
    /// editability gate applies.
    /// </summary>
    private Task OpenEditDialogAsync(Profile p) => RequestDetailAsync(DeviceDetail.Editor, p);

    /// <summary>
    /// Opens the surface, letting the list confirm a switch away first; without a list it opens at once.
    /// </summary>
    private Task RequestDetailAsync(DeviceDetail detail, Profile? target)
    {
        // Without the list mounted there's nothing to confirm a switch away, so the surface opens
        // at once.
        if (_list is null)
        {
            ShowDetail(detail, target);
            return Task.CompletedTask;
        }

        return _list.OpenAsync(KeyOf(detail, target), EventCallback.Factory.Create(this, () => ShowDetail(detail, target)));
    }

    private void ShowDetail(DeviceDetail detail, Profile? target)
    {
        switch (detail)
        {
            case DeviceDetail.Editor:
                _editTarget = target;
                // Bumping the session gives the editor a fresh instance even when reopened on the
                // same target, so stale input from the last session isn't carried over.
                _editorSession++;
                break;
            case DeviceDetail.Setup:
                // Only a device profile has a setup dialog; open seeded with its requirements.
                if (target is DeviceProfile device)
                {
                    _setupProfile = device;
                    _setupList = Setups.SetupsOf(device);
                }
                break;
        }

        // Set after the target fields so that OpenKey and IsOpenBeside never see the new surface
        // paired with the previous target.
        _detail = detail;
    }

    /// <summary>Identifies a console instance by its surface and target, so reopening the flavor on the same profile
    /// counts as the same instance — switching the target rebuilds it.</summary>
    private static string KeyOf(DeviceDetail detail, Profile? target) => $"{detail}:{target?.Id}";

    /// <summary>The surface currently on screen, as a <see cref="KeyOf"/> identity, or null with the console closed.</summary>
    private string? OpenKey => _detail switch
    {
        DeviceDetail.None => null,
        DeviceDetail.Setup => KeyOf(_detail, _setupProfile),
        DeviceDetail.Editor => KeyOf(_detail, _editTarget),
        _ => KeyOf(_detail, null),
    };

    /// <summary>
    /// Whether the row's profile is the one the open editor or setup dialog is on.
    /// </summary>
    private bool IsOpenBeside(Profile p) => _detail switch
    {
        DeviceDetail.Editor => _editTarget?.Id == p.Id,
        DeviceDetail.Setup => _setupProfile?.Id == p.Id,
        _ => false,
    };

    /// <summary>Keeps the drawer's state coherent when its shadow dismisses.</summary>
    private void OnDetailOpenChanged(bool open)
    {
        if (!open) _detail = DeviceDetail.None;
    }

    /// <summary>
    /// A note that a change won't reach a machine already running: the profile shapes the machine at
    /// creation, so the consequence is stated before the change is made rather than found afterwards.
    /// <c>null</c> — nothing said — for a machine that's off, since such a machine takes what's next.
    /// </summary>
    private string? EditNotice()
    {
        // Only a Running instance gets the note; stopped, missing or unread instances say nothing.
        if (_editTarget is not { } profile
            || Provisioning.InstanceFor(profile.Id) is not { State: InstanceState.Running })
            return null;
        return $"This {InstanceNoun(profile)} is running. A change applies on its next start.";
    }

    /// <summary>
    /// Saves the dialog's profile: an edit saves back under the profile's existing id, an add adds it.
    ///
    /// An edit that changes the profile's name while it names a locally created instance's handle
    /// offers to rename that instance too — leaving the instance behind would orphan it, and
    /// `create`/`start` would mint a second one under the new handle. Adopted instances are the
    /// user's, so the offer never covers them.
    /// </summary>
    private async Task HandleDialogSubmitAsync(Profile profile)
    {
        // Captured before the dialog closes and the list unmounts — the card that
        // handed its row over must get it back, edit or add.
        Profile? wasEdit = _editTarget;
        try
        {
            if (wasEdit is { } original)
            {
                await ProfileBinder.UpdateAsync(original.Id, profile);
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
            // Rethrown after the toast so the dialog sees the failure and stays open; the rename
            // offer below is never made for a failed save.
            throw;
        }

        // The rename offer applies only to an edit of a provisioned device profile whose instance
        // was created by the app and whose name changed by exact, case-sensitive comparison.
        if (wasEdit is { } && profile is DeviceProfile { Provision: not null } device &&
            !IsAdopted(profile) &&
            !string.Equals(wasEdit.Name, profile.Name, StringComparison.Ordinal))
        {
            // An empty old handle, which a recipe naming no instance gives, skips the offer below.
            var oldHandle = InstanceHandle(profile) ?? "";
            // An iOS client derives a simulator name, every other client an AVD name, matching the
            // handle kind InstanceHandle reads.
            var newHandle = device.Client is IosClientSpec
                ? ProfileNaming.DeriveSimName(profile.Name)
                : ProfileNaming.DeriveAvdName(profile.Name);
            // Handles compare case-insensitively, so a name change that derives only a
            // differently-cased handle offers no rename.
            if (oldHandle.Length > 0 && !string.Equals(oldHandle, newHandle, StringComparison.OrdinalIgnoreCase))
            {
                _renameProfile = profile;
                _renameProfileId = profile.Id;
                _renameOldHandle = oldHandle;
                _renameNewHandle = newHandle;
            }
        }
    }

    /// <summary>
    /// Toggles the instance's details panel; expanding re-reads, since adopting another
    /// instance can change what's backing this profile's driver.
    /// </summary>
    private async Task ToggleInstanceDetailsAsync(Profile p)
    {
        // Add returns false when already expanded, so one call both detects and collapses; only
        // expanding triggers the refresh.
        if (!_expandedInstanceIds.Add(p.Id))
        {
            _expandedInstanceIds.Remove(p.Id);
            return;
        }

        await Provisioning.RefreshInstanceAsync(p.Id);
    }

    /// <summary>
    /// Why the profile can't be changed: the device is busy or connected, or its machine is running —
    /// the profile is the recipe that machine was built from.
    /// </summary>
    private static string? ProfileChangeBlockedReason(Profile p, DeviceState state, bool busy)
    {
        // A busy or connected device's reason wins over the running-machine reason, so the user is
        // told the first thing to undo.
        if (EditBlockedReason(p, state, busy) is { } connected) return connected;

        return state.Instance == InstanceState.Running
            ? $"Stop the {InstanceNoun(p)} first — this profile is the recipe it was built from"
            : null;
    }

    private static string? EditBlockedReason(Profile p, DeviceState state, bool busy)
        => busy
            ? BusyReason
            : state.IsConnected
                ? $"{DeviceDisplay.PrimaryLabel(state, DeviceDisplay.LaunchesDevice(p) == true)} this device first"
                : null;

    /// <summary>Delete's tooltip explanation — <see cref="ProfileChangeBlockedReason"/> narrowed to the open
    /// project, so there's a folder to remove the profile from.</summary>
    private string? DeleteBlockedReason(Profile p, DeviceState state, bool busy)
        => ProfileBinder.CanPersist ? ProfileChangeBlockedReason(p, state, busy) : "Open a project to manage device profiles";

    /// <summary>
    /// Deletes a profile: a connected one is refused, one with a provisioned machine asks for
    /// confirmation first, any other goes at once.
    /// </summary>
    private void RequestDelete(Profile p)
    {
        // A connected profile is refused before any confirm, since deleting it would tear its
        // controller out.
        if (DeviceStates.Resolve(p).IsConnected)
        {
            ToastService.Error("Disconnect the profile before deleting it.", "Profile is connected");
            return;
        }

        if (ProvisionOf(p) is not null)
        {
            _deleteConfirmId = p.Id;
            // The confirm opens with the machine's deletion preselected.
            _deleteAlsoEmulator = true;
            return;
        }

        // Not awaited: RequestDelete is synchronous and DeleteAsync reports its own failures as
        // toasts.
        DeleteAsync(p, deleteEmulator: false);
    }

    private async Task DeleteAsync(Profile p, bool deleteEmulator)
    {
        // Cleared first so the confirm dialog closes even when the checks below return early.
        _deleteConfirmId = null;

        // Re-checked — the confirm and the removal are separate events, so a connect started in
        // between would otherwise have its controller torn out under it.
        if (DeviceStates.Resolve(p).IsConnected)
        {
            ToastService.Error("Disconnect the profile before deleting it.", "Profile is connected");
            return;
        }

        Project? project = Projects.Current;
        // Without an open project there's no folder to remove the profile from, so nothing happens
        // and nothing is said.
        if (project is null) return;
        try
        {
            // Disconnected before anything is deleted, so no live connection points at a machine
            // or profile that's gone.
            if (Drivers.TryGetConnection(p.Id) is not null) await Drivers.DisconnectAsync(p.Id);

            bool adopted = IsAdopted(p);
            if (adopted)
                // The recipe stops referring to the operator's instance — the instance stays.
                await Provisioning.UnadoptAsync(p.Id);
            else if (deleteEmulator && p is DeviceProfile { Provision: not null } device &&
                     !await TryDeleteInstanceAsync(device))
                return;

            await ProjectDeviceProfiles.RemoveAsync(ProjectRoot.Of(project.FullPath), p.Id);
            // The per-profile page state goes with the profile; otherwise a later profile reusing
            // the id would show a stale probe, error or expanded panel.
            _probes.Remove(p.Id);
            Drivers.ClearConnectError(p.Id);
            _expandedDetails.Remove(p.Id);
            ToastService.Success(RemovedMessage(p, adopted, deleteEmulator));
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't delete profile");
        }
    }

    /// <summary>
    /// Deletes the profile's instance through the drivers. A refused delete keeps the profile,
    /// so the delete can be tried again.
    /// </summary>
    private async Task<bool> TryDeleteInstanceAsync(DeviceProfile device)
    {
        try
        {
            await Drivers.DeleteInstanceAsync(device);
            return true;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error($"{ex.Message} The profile stays, so you can try again, or remove it without its {InstanceNoun(device)}.",
                $"Couldn't delete the {InstanceNoun(device)}");
            return false;
        }
    }

    /// <summary>
    /// Whether the profile's instance was created by the user rather than by the app, per its
    /// lease or its read instance.
    /// </summary>
    private bool IsAdopted(Profile p) => Provisioning.LeaseFor(p.Id)?.CreatedBy == CreatedBy.User
                                         || Provisioning.InstanceFor(p.Id)?.CreatedBy == CreatedBy.User;

    /// <summary>
    /// The removal toast names what happened to the instance: untouched when adopted,
    /// removed when the operator chose to delete it with the profile.
    /// </summary>
    private static string RemovedMessage(Profile p, bool adopted, bool deleteEmulator)
    {
        if (adopted) return $"Removed '{p.Name}'. Its {InstanceNoun(p)} is untouched.";
        if (!deleteEmulator || ProvisionOf(p) is null) return $"Removed profile '{p.Name}'.";
        return $"Removed '{p.Name}' and its {InstanceNoun(p)}.";
    }

    /// <summary>
    /// Carries out the confirmed rename: changes the instance itself, then points the profile's
    /// recipe at the new handle, keeping its name.
    /// The key is cleared first so the dialog's exit animation can't re-fire this.
    /// </summary>
    private async Task ConfirmRenameEmulatorAsync()
    {
        Profile? profile = _renameProfile;
        // The key is cleared before any await so the dialog closes and a second confirm finds no
        // profile key set; the profile itself was captured above.
        _renameProfileId = null;
        if (profile is not DeviceProfile { Provision: { } provision } device) return;

        try
        {
            // The instance is renamed before the recipe is updated; if the rename fails the recipe
            // keeps the old handle and still points at the existing instance.
            await Provisioning.RenameInstanceAsync(device, _renameNewHandle);
            DeviceProfile updated = device with { Provision = WithHandle(provision, _renameNewHandle) };
            await ProfileBinder.UpdateAsync(profile.Id, updated);
            ToastService.Success($"Renamed {InstanceNoun(profile)} to '{_renameNewHandle}'.");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, $"Couldn't rename {InstanceNoun(profile)}");
        }
    }

    /// <summary>
    /// Closes the rename offer without renaming.
    /// </summary>
    private void DismissRenameEmulator() => _renameProfileId = null;

    /// <summary>
    /// Updates a device probe and then refreshes the list.
    /// </summary>
    /// <param name="profileId">The profile whose endpoint is probed.</param>
    /// <param name="host">The probe target host.</param>
    /// <param name="port">The probe target port.</param>
    private async Task ProbeEndpointAsync(string profileId, string host, int port)
    {
        // The profile is marked busy and rendered before the probe so its controls disable while
        // the probe is in flight.
        _busyIds.Add(profileId);
        StateHasChanged();
        try
        {
            var reachable = await AgentOSClient.ProbeAsync(host, port);
            _probes[profileId] = new ProbeResult(reachable, DateTimeOffset.Now);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Probe failed");
            // A failed probe records unreachable rather than keeping the previous result, so a
            // stale success isn't shown.
            _probes[profileId] = new ProbeResult(false, DateTimeOffset.Now);
        }
        finally
        {
            // Cleared in finally so a thrown or tolerated probe never leaves the profile stuck
            // busy.
            _busyIds.Remove(profileId);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Probes whether the companion helper listens at the profile's companion endpoint.
    /// </summary>
    /// <param name="companion">The companion specification.</param>
    /// <param name="p">The profile whose probe result is recorded.</param>
    private async Task ProbeCompanionAsync(CompanionClientSpec companion, Profile p)
    {
        _busyIds.Add(p.Id);
        StateHasChanged();
        var endpoint = $"{companion.CompanionHost}:{companion.CompanionPort}";
        try
        {
            // A blank host counts as unreachable without probing.
            var reachable = !string.IsNullOrWhiteSpace(companion.CompanionHost)
                            && await CompanionProbe.IsListeningAsync(companion.CompanionHost, companion.CompanionPort);
            _probes[p.Id] = new ProbeResult(reachable, DateTimeOffset.Now,
                reachable
                    ? $"BridaVan Companion reachable at {endpoint}"
                    : $"BridaVan Companion unreachable at {endpoint} — is BridavanRemoteCompanionController running?");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Probe failed");
            _probes[p.Id] = new ProbeResult(false, DateTimeOffset.Now);
        }
        finally
        {
            _busyIds.Remove(p.Id);
            StateHasChanged();
        }
    }

}
