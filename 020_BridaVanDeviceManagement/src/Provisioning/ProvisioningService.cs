using BridaVan.Drivers;
using BridaVan.Drivers.Provisioning;

namespace BridaVan.DeviceManagement.Provisioning;

/// <summary>
/// Routes provisioning calls to the <see cref="IProvisioner"/> that matches the machine's infrastructure
/// kind. The UI depends on this façade rather than on any concrete provider, so the app keeps working when an
/// optional provider is absent.
/// </summary>
public sealed class ProvisioningService : System.IAsyncDisposable
{
    /// <summary>How often the background heartbeat probes the active leases.</summary>
    private static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(30);

    /// <summary>Per-machine state the app shows: the live lease, the newest phase, and the newest observed state.</summary>
    private readonly Dictionary<string, ProvisionLease> _active = new();
    /// <summary>
    /// The lock on _observed also guards _transitions, _details and _downStreak; _active and
    /// _phases each use their own lock.
    /// </summary>
    private readonly Dictionary<string, MachineState> _observed = new();
    private readonly Dictionary<string, ProvisionProgress> _phases = new();

    private readonly IReadOnlyDictionary<string, IProvisioner> _byId;
    /// <summary>
    /// Pairs each lease mutation with its store save, since a lock cannot be held across the
    /// awaited save; without it two saves could land out of order and persist an older snapshot.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILeaseStore _store;

    /// <summary>How many straight down reads confirm a machine (see <see cref="IsConfirmedDown"/>).</summary>
    private const int DownStreakThreshold = 2;

    /// <summary>Consecutive down reads per profile; cleared by any healthy read.</summary>
    private readonly Dictionary<string, int> _downStreak = new();
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatLoop;

    /// <summary>Per-machine rich detail (device model/name, version) from the provider's inspect, refreshed by the heartbeat.</summary>
    private readonly Dictionary<string, MachineDetail> _details = new();
    /// <summary>Machines mid start/stop/terminate, overriding the observed state while the call is in flight.</summary>
    private readonly Dictionary<string, MachineState> _transitions = new();

    /// <param name="provisioners">All provider implementations to offer, e.g. an Appium provider and an emulator provider.</param>
    /// <param name="registry">Resolves a spec's provider.</param>
    /// <param name="store">Durable home for live leases; when omitted, an in-memory store.</param>
    public ProvisioningService(IEnumerable<IProvisioner> provisioners, TargetProviderRegistry registry, ILeaseStore? store = null)
    {
        // ToDictionary throws ArgumentException when two providers share a ProviderId.
        _byId = provisioners.ToDictionary(p => p.ProviderId);
        _registry = registry;
        _store = store ?? new InMemoryLeaseStore();
    }

    private readonly TargetProviderRegistry _registry;

    /// <summary>Fires (on a worker thread) after the adopted-lease set changes.</summary>
    public event Action? Changed;

    /// <summary>Snapshot of the currently adopted leases.</summary>
    public IReadOnlyList<ProvisionLease> ActiveLeases
    {
        get
        {
            // ToList copies under the lock, so callers can enumerate without holding it.
            lock (_active)
            {
                return _active.Values.ToList();
            }
        }
    }

    /// <summary>The adopted lease for a profile id, or <c>null</c> when none.</summary>
    public ProvisionLease? LeaseFor(string profileId)
    {
        lock (_active)
        {
            return _active.TryGetValue(profileId, out ProvisionLease? lease) ? lease : null;
        }
    }

    /// <summary>The newest native phase line for a profile's in-flight operation, or <c>null</c> when none.</summary>
    public ProvisionProgress? PhaseFor(string profileId)
    {
        lock (_phases)
        {
            return _phases.TryGetValue(profileId, out ProvisionProgress? p) ? p : null;
        }
    }

    /// <summary>
    /// The last observed machine state for a profile, or <c>null</c> before the first probe.
    /// A mid-flight start/stop/terminate call overrides the observation.
    /// </summary>
    public MachineState? MachineStateFor(string profileId)
    {
        lock (_observed)
        {
            // An in-flight transition wins over any observation, even a newer heartbeat read.
            if (_transitions.TryGetValue(profileId, out MachineState inFlight))
            {
                return inFlight;
            }

            return _observed.TryGetValue(profileId, out MachineState state) ? state : null;
        }
    }

    private void SetTransition(string profileId, MachineState? state)
    {
        lock (_observed)
        {
            if (state is { } s)
            {
                _transitions[profileId] = s;
            }
            else
            {
                _transitions.Remove(profileId);
            }
        }

        Changed?.Invoke();
    }

    /// <summary>The rich machine detail (device model/name, version) from the last inspect, or <c>null</c>.</summary>
    public MachineDetail? DetailFor(string profileId)
    {
        lock (_observed)
        {
            return _details.TryGetValue(profileId, out MachineDetail? detail) ? detail : null;
        }
    }

    /// <summary>
    /// Probes and inspects a profile's machine off the heartbeat's clock, updating the observed state and
    /// rich detail so the app shows the machine's true status and device name without waiting for the
    /// background tick - and without racing it, since both paths write under the lock.
    /// </summary>
    public async Task<MachineDetail?> RefreshMachineAsync(string profileId, CancellationToken ct = default)
    {
        ProvisionLease? lease = LeaseFor(profileId);
        // With no adopted lease or no registered provider for it, nothing is probed, no state
        // changes and Changed does not fire.
        if (lease is null || !_byId.TryGetValue(lease.Machine.ProviderId, out IProvisioner? provider))
        {
            return null;
        }

        MachineState? state = null;
        try
        {
            state = await provider.ProbeAsync(lease.Machine, ct);
        }
        catch
        {
            // Keep the last observation on probe failure.
        }

        MachineDetail? detail = null;
        try
        {
            detail = await provider.InspectAsync(lease.Machine, ct);
        }
        catch
        {
            // Detail is optional.
        }

        lock (_observed)
        {
            if (state is { } s)
            {
                _observed[profileId] = s;
                // Only Running or Starting clears the streak here, and a down read never extends
                // it; only the heartbeat counts down reads.
                if (s is MachineState.Running or MachineState.Starting)
                {
                    _downStreak[profileId] = 0;
                }
            }

            if (detail is not null)
            {
                _details[profileId] = detail;
            }
        }

        // Fires even when neither call returned anything new.
        Changed?.Invoke();
        return detail;
    }

    /// <summary>
    /// True once a profile's machine has read down at least <see cref="DownStreakThreshold"/> probes in a row.
    /// Single reads flip spuriously on slow hosts, so one dead read alone does not confirm a machine as down.
    /// </summary>
    public bool IsConfirmedDown(string profileId)
    {
        lock (_observed)
        {
            // Example: heartbeat reads of Down then Stopped give a streak of 2, so this returns
            // true; one Running read resets it to 0.
            return _downStreak.TryGetValue(profileId, out int streak) && streak >= DownStreakThreshold;
        }
    }

    /// <summary>
    /// Starts the background heartbeat that probes active leases on a clock. Idempotent. It keeps the
    /// observed machine states and details fresh so the app shows current status instead of a cached one.
    /// </summary>
    public void StartHeartbeat(TimeSpan? interval = null)
    {
        // A second call leaves the first loop and its interval in place.
        if (_heartbeatLoop is not null)
        {
            return;
        }

        _heartbeatCts = new CancellationTokenSource();
        // The loop task starts running here and is awaited only in DisposeAsync.
        _heartbeatLoop = HeartbeatLoopAsync(interval ?? DefaultHeartbeatInterval, _heartbeatCts.Token);
    }

    /// <summary>The provider that would handle <paramref name="target"/>, or <c>null</c> if none matches.</summary>
    public IProvisioner? ProviderFor(TargetSpec target)
    {
        return _byId.TryGetValue(_registry.ResolveProvider(target), out IProvisioner? provider) ? provider : null;
    }

    /// <summary>Setup state of a target with a not-linked default when no provider matches it.</summary>
    public Task<ProviderReadiness> CheckReadinessAsync(TargetSpec target, CancellationToken ct = default)
    {
        IProvisioner? provider = ProviderFor(target);
        if (provider is null)
        {
            return Task.FromResult(new ProviderReadiness(false, $"No provider for {target.Type}/{target.Platform}."));
        }

        return provider.CheckReadinessAsync(target, ct);
    }

    /// <summary>Installed options for a target with none when no provider matches it.</summary>
    public Task<ProvisionOptions> DiscoverOptionsAsync(TargetSpec target, CancellationToken ct = default)
    {
        IProvisioner? provider = ProviderFor(target);
        if (provider is null)
        {
            return Task.FromResult(ProvisionOptions.Empty);
        }

        return provider.DiscoverOptionsAsync(target, ct);
    }

    /// <summary>Starter profiles from every provider, e.g. the emulators installed on this machine.</summary>
    public async Task<IReadOnlyList<DeviceProfile>> SuggestDefaultsAsync(CancellationToken ct = default)
    {
        List<DeviceProfile> all = new();
        foreach (IProvisioner provider in _byId.Values)
        {
            try
            {
                // Providers are queried one after another, so a slow one delays the rest.
                all.AddRange(await provider.SuggestDefaultsAsync(ct));
            }
            catch
            {
                // One provider's discovery failure must not hide the others' defaults.
            }
        }

        return all;
    }

    /// <summary>
    /// Null when the id is not registered or its provider is not of type T; the list methods then
    /// return empty results.
    /// </summary>
    private T? ProviderAs<T>(string providerId) where T : class, IProvisioner =>
        _byId.TryGetValue(providerId, out IProvisioner? p) ? p as T : null;

    /// <summary>The Android AVD provider's installed system images (empty when it isn't present).</summary>
    public Task<IReadOnlyList<AndroidSystemImage>> ListAndroidSystemImagesAsync(bool forceRefresh = false, CancellationToken ct = default) =>
        ProviderAs<AndroidEmulatorProvisioner>("android")?.ListSystemImagesAsync(forceRefresh, ct)
        ?? Task.FromResult<IReadOnlyList<AndroidSystemImage>>(Array.Empty<AndroidSystemImage>());

    /// <summary>
    /// The Android device definitions the AVD provider knows. Empty when the AVD provider isn't present.
    /// </summary>
    public Task<IReadOnlyList<AndroidDeviceDefinition>> ListAndroidDeviceDefinitionsAsync(CancellationToken ct = default) =>
        ProviderAs<AndroidEmulatorProvisioner>("android")?.ListDeviceDefinitionsAsync(ct)
        ?? Task.FromResult<IReadOnlyList<AndroidDeviceDefinition>>(Array.Empty<AndroidDeviceDefinition>());

    /// <summary>The iOS simulator provider's installed device types (empty when it isn't present).</summary>
    public Task<IReadOnlyList<IosDeviceType>> ListIosDeviceTypesAsync(bool forceRefresh = false, CancellationToken ct = default) =>
        ProviderAs<IosSimulatorProvisioner>("ios")?.ListDeviceTypesAsync(forceRefresh, ct)
        ?? Task.FromResult<IReadOnlyList<IosDeviceType>>(Array.Empty<IosDeviceType>());

    /// <summary>The iOS simulator provider's installed runtimes (empty when it isn't present).</summary>
    public Task<IReadOnlyList<IosRuntime>> ListIosRuntimesAsync(bool forceRefresh = false, CancellationToken ct = default) =>
        ProviderAs<IosSimulatorProvisioner>("ios")?.ListRuntimesAsync(forceRefresh, ct)
        ?? Task.FromResult<IReadOnlyList<IosRuntime>>(Array.Empty<IosRuntime>());

    /// <summary>
    /// The cloud provider's reported instance types and VM images for a provider selection (enum value)
    /// — empty when no cloud provider is linked.
    /// </summary>
    public Task<(IReadOnlyList<BridaVan.DeviceManagement.Provisioning.Idp.InstanceTypeInfo> InstanceTypes,
        IReadOnlyList<BridaVan.DeviceManagement.Provisioning.Idp.VmImageInfo> VmImages)> GetIdpCatalogAsync(int cloudProvider, CancellationToken ct = default) =>
        ProviderAs<IdpProvisioner>("idp")?.GetCatalogAsync(cloudProvider, ct)
        ?? Task.FromResult(((IReadOnlyList<BridaVan.DeviceManagement.Provisioning.Idp.InstanceTypeInfo>)Array.Empty<BridaVan.DeviceManagement.Provisioning.Idp.InstanceTypeInfo>(),
            (IReadOnlyList<BridaVan.DeviceManagement.Provisioning.Idp.VmImageInfo>)Array.Empty<BridaVan.DeviceManagement.Provisioning.Idp.VmImageInfo>()));

    /// <summary>The cloud provider's persisted VM presets — empty when no cloud provider is linked.</summary>
    public Task<IReadOnlyList<BridaVan.DeviceManagement.Provisioning.Idp.VmPresetResponse>> ListIdpPresetsAsync(CancellationToken ct = default) =>
        ProviderAs<IdpProvisioner>("idp")?.ListPresetsAsync(ct)
        ?? Task.FromResult<IReadOnlyList<BridaVan.DeviceManagement.Provisioning.Idp.VmPresetResponse>>(Array.Empty<BridaVan.DeviceManagement.Provisioning.Idp.VmPresetResponse>());

    /// <summary>
    /// Creates (if needed) and starts the profile's target, then records the resulting lease. The native
    /// phase text streams through <paramref name="progress"/>. Idempotent for a running target.
    /// Throws when the profile has no provisioning spec or no provider claims the target.
    /// </summary>
    public async Task<ProvisionLease> EnsureStartedAsync(
        DeviceProfile profile,
        IProgress<ProvisionProgress>? progress = null,
        CancellationToken ct = default)
    {
        ProvisionSpec spec = profile.Provision
            ?? throw new InvalidOperationException($"Profile '{profile.Id}' has no provisioning spec.");
        IProvisioner provider = ProviderFor(spec.Target)
            ?? throw new NotSupportedException($"No provider registered for {spec.Target.Type}/{spec.Target.Platform} " +
                                               $"(profile '{profile.Id}').");

        IProgress<ProvisionProgress> relay = MakeProgress(profile.Id, progress);
        // Create + start, then refresh the observation — both in `finally` so the state settles even on
        // failure and the in-flight transition clears.
        SetTransition(profile.Id, MachineState.Starting);
        try
        {
            ProvisionMachine machine = await ResolveMachineAsync(profile.Id, spec, provider, relay, ct);

            // Adopt an identity immediately (endpoint pending) so a page switch mid-start can't forget
            // the machine — the next visit reconnects to it rather than creating a fresh one.
            await SetLeaseAsync(profile.Id,
                new ProvisionLease(profile.Id, machine,
                    new ProvisionEndpoint(null, null, null, null), spec.Lifecycle.OnDisconnect), ct);
            // RefreshMachineAsync returns early without an adopted lease, so it can only observe
            // the machine once the pending lease above is set.
            await RefreshMachineAsync(profile.Id, ct);

            // If StartAsync throws, the pending lease with an empty endpoint stays adopted, so the
            // next call finds it in ResolveMachineAsync.
            ProvisionEndpoint endpoint = await provider.StartAsync(machine, spec, relay, ct);
            var lease = new ProvisionLease(profile.Id, machine, endpoint, spec.Lifecycle.OnDisconnect);
            await SetLeaseAsync(profile.Id, lease, ct);
            return lease;
        }
        finally
        {
            SetTransition(profile.Id, null);
            // The transition is cleared first, so the Changed raised by this refresh already shows
            // the observed state.
            await RefreshMachineAsync(profile.Id, ct);
            ClearPhase(profile.Id);
        }
    }

    /// <summary>
    /// The machine to start the profile against, honouring the on-connect policy: reuse an adopted machine
    /// that still probes up (<see cref="CreatePolicy.Reuse"/>); otherwise discard the adopted machine unless
    /// the spec names a durable handle, and create the machine.
    /// </summary>
    private async Task<ProvisionMachine> ResolveMachineAsync(
        string profileId, ProvisionSpec spec, IProvisioner provider,
        IProgress<ProvisionProgress> relay, CancellationToken ct)
    {
        ProvisionLease? adopted;
        lock (_active)
        {
            adopted = _active.TryGetValue(profileId, out ProvisionLease? a) ? a : null;
        }

        // Only the profile's own machine (same provider) is reusable or disposable.
        ProvisionLease? stale = adopted is not null && adopted.Machine.ProviderId == provider.ProviderId ? adopted : null;

        // Reuse path: an adopted machine that still probes up IS the profile's machine — start it as is.
        if (stale is not null && spec.Lifecycle.OnConnect == CreatePolicy.Reuse)
        {
            try
            {
                // Any state other than Down counts as reusable, Stopped included; the returned
                // machine is then passed to StartAsync.
                if (await provider.ProbeAsync(stale.Machine, ct) != MachineState.Down)
                {
                    return stale.Machine;
                }
            }
            catch
            {
                // Probe failed - fall through to replace.
            }
        }

        // Without a durable handle in the spec, the adopted machine is shed best-effort.
        if (stale is not null && provider.ResolveHandle(spec) is null)
        {
            await DiscardMachineAsync(stale.Machine, provider, relay, ct);
        }

        // Creating covers only the create call; the finally hands back Starting, which
        // EnsureStartedAsync clears in its own finally.
        SetTransition(profileId, MachineState.Creating);
        try
        {
            return await provider.CreateAsync(spec, relay, ct);
        }
        finally
        {
            SetTransition(profileId, MachineState.Starting);
        }
    }

    /// <summary>Best-effort stop + terminate of a machine the app no longer uses.</summary>
    private async Task DiscardMachineAsync(
        ProvisionMachine machine, IProvisioner provider, IProgress<ProvisionProgress> relay, CancellationToken ct)
    {
        try
        {
            // A machine already Down is left alone and nothing is reported.
            if (await provider.ProbeAsync(machine, ct) == MachineState.Down)
            {
                return;
            }

            relay.Report(new ProvisionProgress("Discarding the previous machine…", machine.Handle));
            await provider.StopAsync(machine, ct);
            await provider.TerminateAsync(machine, ct);
        }
        catch
        {
            // Best-effort: an unremovable stale machine must not block starting the fresh one.
        }
    }

    /// <summary>
    /// Installs the profile's declared packages onto its running target, idempotently.
    /// Returns <c>true</c> when anything was installed, <c>false</c> when everything
    /// was already present (or the spec declared none).
    /// </summary>
    public async Task<bool> InstallPackagesAsync(
        DeviceProfile profile, IProgress<ProvisionProgress>? progress = null, CancellationToken ct = default)
    {
        ProvisionSpec spec = profile.Provision
            ?? throw new InvalidOperationException($"Profile '{profile.Id}' has no provisioning spec.");
        IProvisioner provider = ProviderFor(spec.Target)
            ?? throw new NotSupportedException(
                $"No provider registered for {spec.Target.Type}/{spec.Target.Platform}.");

        IProgress<ProvisionProgress> relay = MakeProgress(profile.Id, progress);
        try
        {
            // The finally clears the phase whether the install succeeds or throws.
            return await provider.InstallPackagesAsync(spec, relay, ct);
        }
        finally
        {
            ClearPhase(profile.Id);
        }
    }

    /// <summary>
    /// Deletes the profile's machine, best-effort: a machine that won't stop or terminate doesn't block
    /// removing the profile. Idempotent for an already-absent machine.
    /// </summary>
    public Task DeleteMachineAsync(DeviceProfile profile, CancellationToken ct = default) =>
        TerminateMachineAsync(profile, bestEffort: true, ct);

    /// <summary>
    /// Stops and terminates the profile's machine; a failing stop or terminate propagates. An already-down
    /// machine is left untouched and only its lease is dropped.
    /// </summary>
    public Task TerminateMachineAsync(DeviceProfile profile, CancellationToken ct = default) =>
        TerminateMachineAsync(profile, bestEffort: false, ct);

    private async Task TerminateMachineAsync(DeviceProfile profile, bool bestEffort, CancellationToken ct)
    {
        ProvisionSpec? spec = profile.Provision;
        if (spec is null)
        {
            return;
        }

        IProvisioner? provider = ProviderFor(spec.Target);
        if (provider is null)
        {
            return;
        }

        ProvisionMachine? machine;
        lock (_active)
        {
            // An adopted lease's machine takes precedence over the spec's handle.
            machine = _active.TryGetValue(profile.Id, out ProvisionLease? lease) ? lease.Machine : null;
        }

        // Without an adopted lease, the spec's durable handle identifies the machine.
        if (machine is null)
        {
            string? handle = provider.ResolveHandle(spec);
            // An empty handle counts as none.
            if (handle is { Length: > 0 })
            {
                machine = new ProvisionMachine(provider.ProviderId, handle);
            }
        }

        // With no machine to identify, only the lease is dropped.
        if (machine is null)
        {
            await RemoveLeaseAsync(profile.Id, ct);
            return;
        }

        // A probe failure does not prevent termination; only a confirmed Down read skips it.
        try
        {
            // Nothing running → nothing to close (covers removal of an already-removed device).
            if (await provider.ProbeAsync(machine, ct) == MachineState.Down)
            {
                await RemoveLeaseAsync(profile.Id, ct);
                return;
            }
        }
        catch
        {
            // Unprobeable - fall through to the terminate attempt.
        }

        // Stop the machine before terminating it.
        SetTransition(profile.Id, MachineState.Terminating);
        try
        {
            await provider.StopAsync(machine, ct);
            await provider.TerminateAsync(machine, ct);
        }
        catch when (bestEffort)
        {
            // Best-effort: a machine that won't stop/remove must not block removing the profile.
        }
        finally
        {
            SetTransition(profile.Id, null);
        }

        await RemoveLeaseAsync(profile.Id, ct);
    }

    /// <summary>
    /// Renames the profile's existing machine in place. No-op when the profile has no spec, no provider
    /// matches it, or no machine handle resolves.
    /// </summary>
    public async Task RenameMachineAsync(DeviceProfile profile, string newHandle, CancellationToken ct = default)
    {
        ProvisionSpec? spec = profile.Provision;
        if (spec is null)
        {
            return;
        }

        IProvisioner? provider = ProviderFor(spec.Target);
        // The machine is named by the spec's handle, not by the adopted lease.
        string? handle = provider?.ResolveHandle(spec);
        if (provider is null || string.IsNullOrEmpty(handle))
        {
            return;
        }

        await provider.RenameAsync(new ProvisionMachine(provider.ProviderId, handle), newHandle, ct);

        // An adopted lease on the renamed machine follows it to the new handle.
        ProvisionLease? adopted = LeaseFor(profile.Id);
        if (adopted is not null && adopted.Machine.ProviderId == provider.ProviderId && adopted.Machine.Handle == handle)
        {
            await SetLeaseAsync(profile.Id,
                adopted with { Machine = new ProvisionMachine(provider.ProviderId, newHandle) }, ct);
        }
    }

    /// <summary>
    /// Applies the lease's teardown policy to its machine, then drops the lease (terminate) or keeps it
    /// without an endpoint and refreshes the observation.
    /// </summary>
    public async Task TeardownAsync(ProvisionLease lease, CancellationToken ct = default)
    {
        // A lease whose provider is not registered skips the machine action but still has its
        // lease updated below.
        if (_byId.TryGetValue(lease.Machine.ProviderId, out IProvisioner? provider))
        {
            // KeepRunning maps to null, which clears any transition instead of setting one.
            SetTransition(lease.ProfileId, lease.Policy switch
            {
                TeardownPolicy.Stop or TeardownPolicy.StopOnExit => MachineState.Stopping,
                TeardownPolicy.Terminate => MachineState.Terminating,
                _ => null // KeepRunning - nothing is happening to the machine
            });

            try
            {
                switch (lease.Policy)
                {
                    case TeardownPolicy.KeepRunning:
                        break;
                    case TeardownPolicy.Stop:
                    case TeardownPolicy.StopOnExit:
                        await provider.StopAsync(lease.Machine, ct);
                        break;
                    case TeardownPolicy.Terminate:
                        await provider.StopAsync(lease.Machine, ct);
                        await provider.TerminateAsync(lease.Machine, ct);
                        break;
                }
            }
            catch
            {
                // Best-effort teardown: a machine that won't stop must not block closing the session.
            }
            finally
            {
                SetTransition(lease.ProfileId, null);
            }
        }

        // The lease is removed for Terminate even when the stop or terminate above failed and the
        // error was swallowed.
        if (lease.Policy == TeardownPolicy.Terminate)
        {
            await RemoveLeaseAsync(lease.ProfileId, ct);
            return;
        }

        // Every other policy, KeepRunning included, keeps the lease but drops its endpoint; the
        // machine stays adopted for ResolveMachineAsync to reuse or discard on the next start.
        await SetLeaseAsync(lease.ProfileId, lease with { Endpoint = new ProvisionEndpoint(null, null, null, null) }, ct);

        // One last observation so the app shows the machine's settled state.
        await RefreshMachineAsync(lease.ProfileId, ct);
    }

    /// <summary>
    /// Reloads the persisted lease set and re-probes each entry's machine. Leases whose machine is down or
    /// cannot be probed are dropped; a live app-owned machine is closed per its lease's teardown policy and
    /// kept only when its lease remains afterwards.
    /// </summary>
    public async Task ReconcileLeasesAsync(CancellationToken ct = default)
    {
        IReadOnlyList<ProvisionLease> loaded = await _store.LoadAsync(ct);
        List<ProvisionLease> survivors = new();
        foreach (ProvisionLease lease in loaded)
        {
            // A lease whose provider is not registered is not carried over, so the save below
            // drops it from the store.
            if (!_byId.TryGetValue(lease.Machine.ProviderId, out IProvisioner? provider))
            {
                continue;
            }

            try
            {
                MachineState state = await provider.ProbeAsync(lease.Machine, ct);
                if (state == MachineState.Down)
                {
                    continue;
                }

                // Live machines from non-Service providers are closed now; a live Service lease is
                // kept as loaded, endpoint included.
                bool live = state is MachineState.Starting or MachineState.Running;
                if (live && provider.Category != ProviderCategory.Service)
                {
                    // TeardownAsync saves to the store and rewrites _active for this lease in the
                    // middle of the loop, and its result is read back below. A Terminate policy
                    // removes the lease, so nothing is retained; the other policies keep it with
                    // an empty endpoint.
                    await TeardownAsync(lease, ct);
                    if (LeaseFor(lease.ProfileId) is { } retained)
                    {
                        survivors.Add(retained);
                    }

                    continue;
                }

                // Non-live states such as Stopped keep the lease with its endpoint cleared.
                survivors.Add(live ? lease : lease with { Endpoint = new ProvisionEndpoint(null, null, null, null) });
            }
            catch
            {
                // An unreadable probe drops the lease.
            }
        }

        // The store is saved before the in-memory set is replaced, so it ends up holding exactly
        // the survivors and overwrites the per-lease saves TeardownAsync made during the loop.
        await _store.SaveAsync(survivors, ct);

        lock (_active)
        {
            _active.Clear();
            foreach (ProvisionLease lease in survivors)
            {
                _active[lease.ProfileId] = lease;
            }
        }

        lock (_observed)
        {
            // Observations, streaks and details are dropped, including those TeardownAsync just
            // refreshed. MachineStateFor returns null until the next probe unless a transition is
            // set.
            _observed.Clear();
            _downStreak.Clear();
            _details.Clear();
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// The background loop: every tick probe and inspect each active lease's machine, updating the observed
    /// state, detail and down streak. Errors are swallowed: one unreadable probe must not kill the loop.
    /// </summary>
    private async Task HeartbeatLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            // The first probe comes one interval after start, not immediately. Cancellation makes
            // WaitForNextTickAsync throw OperationCanceledException, which ends the loop below.
            while (await timer.WaitForNextTickAsync(ct))
            {
                await ProbeActiveLeasesAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Service disposed - stop ticking.
        }
    }

    private async Task ProbeActiveLeasesAsync(CancellationToken ct)
    {
        bool changed = false;
        // Iterates a snapshot, so leases added or removed during a tick are seen on the next one.
        foreach (ProvisionLease lease in ActiveLeases)
        {
            if (!_byId.TryGetValue(lease.Machine.ProviderId, out IProvisioner? provider))
            {
                continue;
            }

            MachineState state;
            try
            {
                state = await provider.ProbeAsync(lease.Machine, ct);
            }
            catch
            {
                // A failed probe leaves this lease's state, detail and streak untouched for this
                // tick.
                continue;
            }

            // Same tick doubles as the rich inspect (device model/name), best-effort.
            MachineDetail? detail = null;
            try
            {
                detail = await provider.InspectAsync(lease.Machine, ct);
            }
            catch
            {
                // Detail is optional; a failed inspect must not skip the state update below.
            }

            lock (_observed)
            {
                if (detail is not null)
                {
                    // Only Summary is compared, so a detail that differs elsewhere is stored
                    // without raising Changed.
                    bool detailChanged = !_details.TryGetValue(lease.ProfileId, out MachineDetail? prev) || prev.Summary != detail.Summary;
                    _details[lease.ProfileId] = detail;
                    if (detailChanged)
                    {
                        changed = true;
                    }
                }

                bool stateChanged = !_observed.TryGetValue(lease.ProfileId, out MachineState prevState) || prevState != state;
                _observed[lease.ProfileId] = state;

                // Down-like reads extend the streak; any other read clears it.
                bool down = state is MachineState.Down or MachineState.Stopped or MachineState.Unauthorized;
                // Worked example with a threshold of 2: reads of Running, Down, Down, Down give
                // streaks 0, 1, 2, 3. The first Down notifies as a state change, the second as the
                // streak reaching 2, and the third not at all. Stopped and Unauthorized count as
                // down here as well.
                int streak = down ? (_downStreak.TryGetValue(lease.ProfileId, out int n) ? n : 0) + 1 : 0;
                _downStreak[lease.ProfileId] = streak;

                // Notify on a state change and once when the streak reaches the confirming threshold,
                // but not on every tick while it merely grows.
                if (stateChanged || streak == DownStreakThreshold)
                {
                    changed = true;
                }
            }
        }

        if (changed)
        {
            // At most one Changed per tick, however many leases changed.
            Changed?.Invoke();
        }
    }

    private IProgress<ProvisionProgress> MakeProgress(string profileId, IProgress<ProvisionProgress>? outer)
    {
        // Progress<T> captures the SynchronizationContext current at construction and posts each
        // report there, or to the thread pool when there is none, so the phase update and Changed
        // run asynchronously to Report.
        return new Progress<ProvisionProgress>(p =>
        {
            lock (_phases)
            {
                _phases[profileId] = p;
            }

            outer?.Report(p);
            Changed?.Invoke();
        });
    }

    private void ClearPhase(string profileId)
    {
        lock (_phases)
        {
            _phases.Remove(profileId);
        }

        Changed?.Invoke();
    }

    private async Task SetLeaseAsync(string profileId, ProvisionLease lease, CancellationToken ct)
    {
        // Cancellation while waiting throws before _active changes.
        await _gate.WaitAsync(ct);
        try
        {
            lock (_active)
            {
                _active[profileId] = lease;
            }

            // The saved list is a fresh snapshot taken after the change, so the store always
            // receives the whole adopted set, not a diff.
            await _store.SaveAsync(ActiveLeases, ct);
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke();
    }

    private async Task RemoveLeaseAsync(string profileId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            lock (_active)
            {
                _active.Remove(profileId);
            }

            // Transitions are not touched, so an in-flight Terminating still shows until its
            // caller clears it.
            lock (_observed)
            {
                _observed.Remove(profileId);
                _downStreak.Remove(profileId);
                _details.Remove(profileId);
            }

            await _store.SaveAsync(ActiveLeases, ct);
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke();
    }

    /// <summary>Stops the heartbeat and waits for its loop to exit. Safe to call when no heartbeat was started.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop's pending wait ends, then await the loop before the token
        // source is disposed.
        _heartbeatCts?.Cancel();
        if (_heartbeatLoop is not null)
        {
            try
            {
                await _heartbeatLoop;
            }
            catch
            {
                // The loop already swallows probe errors; cancellation lands here as well.
            }
        }

        _heartbeatCts?.Dispose();
        // Lease calls that reach the gate after this throw ObjectDisposedException.
        _gate.Dispose();
    }
}
