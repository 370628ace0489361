using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Shared;

namespace BridaVan.Devices.Services;

/// <summary>
/// Brings profiles' instances up and down through their provisioners, and keeps the leases that
/// remember them across launches.
/// </summary>
public sealed partial class MaterializationService : IAsyncDisposable
{
    /// <summary>How often the leases this process holds are probed.</summary>
    private static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(30);

    /// <summary>The operation ids every instance shares.</summary>
    private static readonly string[] SharedVerbs = { "create", "start", "stop", "delete" };

    /// <summary>Consecutive probes finding an instance down before it counts as down.</summary>
    private const int DownStreakThreshold = 2;

    private readonly IReadOnlyDictionary<string, IProvisioner> _byId;
    private readonly IReadOnlyDictionary<string, IInstanceDiscovery> _discoveries;
    private readonly ILeaseStore _store;
    private readonly ProjectRootTracker? _projectRoot;
    private readonly IInstanceLocks _locks;
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatLoop;
    private readonly SetupService? _setups;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, HeldLease> _leases = new();
    private readonly Dictionary<string, IInstance> _instances = new();
    private readonly Dictionary<string, (string Instance, IDisposable Lock)> _held = new();
    private readonly Dictionary<string, ProvisionProgress> _phases = new();
    private readonly Dictionary<string, int> _downStreak = new();
    private readonly Dictionary<string, ComingUp> _comingUp = new(StringComparer.Ordinal);

    public MaterializationService(
        IEnumerable<IProvisioner> provisioners,
        ILeaseStore? store = null,
        ProjectRootTracker? projectRoot = null,
        IInstanceLocks? locks = null,
        IEnumerable<IInstanceDiscovery>? discoveries = null,
        SetupService? setups = null)
    {
        // Duplicate provider ids throw here, since ToDictionary refuses repeated keys.
        _byId = provisioners.ToDictionary(p => p.ProviderId);
        _discoveries = (discoveries ?? []).ToDictionary(d => d.DiscoveryId, StringComparer.Ordinal);
        _store = store ?? new InMemoryLeaseStore();
        _locks = locks ?? new InProcessInstanceLocks();
        _projectRoot = projectRoot;
        if (_projectRoot != null)
            _projectRoot.Changed += OnProjectRootChanged;
        _setups = setups;
        if (_setups != null)
            _setups.Changed += OnSetupChanged;
    }

    private void OnSetupChanged() => Changed?.Invoke();

    /// <summary>Fires when the set of materialized instances changes, from any origin.</summary>
    public event Action? Changed;

    /// <summary>The leases this process holds now.</summary>
    public IReadOnlyList<ProvisionLease> GetActiveLeases()
    {
        lock (_leases)
            return _leases.Values.Where(h => h.Holder == LeaseHolder.ThisProcess).Select(h => h.Lease).ToList();
    }

    /// <summary>The lease this process holds for a profile, if any.</summary>
    public ProvisionLease? LeaseFor(string profileId)
    {
        lock (_leases)
            return _leases.GetValueOrDefault(profileId) is { Holder: LeaseHolder.ThisProcess } held ? held.Lease : null;
    }

    /// <summary>What a running bring-up is doing now, for the view to show instead of a bare spinner.</summary>
    public ProvisionProgress? PhaseFor(string profileId)
    {
        lock (_phases)
            return _phases.TryGetValue(profileId, out var phase) ? phase : null;
    }

    /// <summary>
    /// Asks the provisioner what a profile's leased instance is now and returns its detail. A busy
    /// one is reported from its own record, and a probe that fails leaves the last detail standing.
    /// </summary>
    public async Task<InstanceDetail?> RefreshInstanceAsync(string profileId, CancellationToken cancellationToken = default)
    {
        if (LeaseFor(profileId) is not { } lease || !_byId.TryGetValue(lease.Provisioner, out var provider))
            return null;
        var instance = LiveInstance(lease, provider);
        // Rechecking a busy instance could overwrite the state its own running operation is
        // reporting.
        if (instance.IsBusy())
            return instance.Detail;
        try
        {
            await instance.RecheckAsync(cancellationToken);
            // Only an answer showing the machine up resets the streak; an answer showing it down
            // leaves the count to the heartbeat.
            if (instance.State is InstanceState.Exporting or InstanceState.Running)
                ResetDownStreak(profileId);
        }
        catch (Exception ex) when (ProbeFailed(ex, cancellationToken))
        {
            // A probe that could not be taken leaves the last known detail.
        }
        return instance.Detail;
    }

    /// <summary>True once an absence has been probed often enough to act on, not once.</summary>
    public bool IsConfirmedDown(string profileId)
    {
        lock (_downStreak)
            return _downStreak.TryGetValue(profileId, out var streak) && streak >= DownStreakThreshold;
    }

    /// <summary>
    /// Probes every lease this process holds on an interval, so an instance that went down is
    /// noticed. Call after <see cref="ReconcileLeasesAsync"/>.
    /// </summary>
    public void StartHeartbeat(TimeSpan? interval = null)
    {
        // Only one loop is ever started; calling again does nothing, even with another interval.
        if (_heartbeatLoop != null)
            return;
        _heartbeatCts = new CancellationTokenSource();
        _heartbeatLoop = HeartbeatLoopAsync(interval ?? DefaultHeartbeatInterval, _heartbeatCts.Token);
    }

    /// <summary>Which provider's engine a profile's machine is, or null when the id names none registered here.</summary>
    public IProvisioner? ProviderFor(ProvisionSpec spec) =>
        _byId.GetValueOrDefault(spec.ProvisionerId);

    /// <summary>
    /// Refuses to go on, naming which, when one of the setups the profile needs is absent.
    /// </summary>
    private Task RequireSetUpAsync(DeviceProfile profile, CancellationToken cancellationToken) =>
        SetupService.RequirePresentAsync(_setups?.SetupsOf(profile) ?? Array.Empty<ISetup>(), cancellationToken);

    /// <summary>
    /// What every provisioner suggests as a starting profile; one that cannot answer adds nothing.
    /// </summary>
    public async Task<IReadOnlyList<DeviceProfile>> SuggestDefaultsAsync(CancellationToken cancellationToken = default)
    {
        var all = new List<DeviceProfile>();
        foreach (var provider in _byId.Values)
        {
            try
            {
                all.AddRange(await provider.SuggestDefaultsAsync(cancellationToken));
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // A provisioner that cannot answer adds nothing, and does not hide the
                // suggestions that could be answered.
            }
        }
        return all;
    }

    /// <summary>
    /// What is already out there to adopt, leaving out what is already declared or leased. A
    /// discovery that fails, or whose setup is missing with a known failure, is reported rather
    /// than returned empty, and it does not stop the other discoveries.
    /// </summary>
    public async Task<DiscoveryResult> DiscoverInstanceCandidatesAsync(
        IReadOnlyCollection<DeviceProfile> declared,
        CancellationToken cancellationToken = default)
    {
        var found = new List<InstanceCandidate>();
        var failed = new List<DiscoveryFailure>();
        foreach (var discovery in _discoveries.Values)
        {
            // A discovery whose program is not set up cannot answer; its last failure is
            // reported when it has one.
            if (await NotPresentSetupAsync(discovery, cancellationToken) is { } setup)
            {
                // A missing setup with no recorded failure skips its discovery without reporting.
                if (setup.Status is SetupStatus.Missing { LastFailure: { } lastFailure })
                    failed.Add(new DiscoveryFailure(discovery.DiscoveryId, setup.Label + ": " + lastFailure));
                continue;
            }
            try
            {
                foreach (var candidate in await discovery.DiscoverInstanceCandidatesAsync(cancellationToken))
                    if (!await IsKnownAsync(candidate, discovery, declared, cancellationToken))
                        found.Add(candidate);
            }
            catch (Exception ex) when (ProbeFailed(ex, cancellationToken))
            {
                failed.Add(new DiscoveryFailure(discovery.DiscoveryId, ex.Message));
            }
        }
        return new DiscoveryResult(found, failed);
    }

    private async Task<ISetup?> NotPresentSetupAsync(IInstanceDiscovery discovery, CancellationToken cancellationToken)
    {
        if (_setups == null)
            return null;
        // Read, not made right: discovering what is already there changes nothing about what
        // the machine needs after it is adopted.
        await SetupService.ReadUncheckedAsync(discovery.Needs, cancellationToken);
        // The first setup not present is the one named in the failure.
        return discovery.Needs.FirstOrDefault(s => !s.IsPresent);
    }

    /// <summary>
    /// Adopts what <see cref="DiscoverInstanceCandidatesAsync"/> found: the discovery builds the
    /// profile, it is saved, and when the candidate takes a lease one is recorded for the
    /// instance as made elsewhere, so it is not created a second time.
    /// </summary>
    public async Task<DeviceProfile> AddDiscoveredDeviceAsync(
        InstanceCandidate candidate,
        string profileId,
        Func<DeviceProfile, Task> save,
        CancellationToken cancellationToken = default)
    {
        if (!_discoveries.TryGetValue(candidate.Source, out var discovery))
            throw new InvalidOperationException($"No discovery '{candidate.Source}' is registered, so '{candidate.Name}' cannot be adopted.");
        if (candidate.Blocker is { } blocker)
            throw new InvalidOperationException($"'{candidate.Name}' cannot be adopted yet: {blocker}");

        var profile = await discovery.BuildDeviceProfileAsync(candidate, profileId, cancellationToken);
        await save(profile);
        // The profile is saved even when no lease follows, for example when the candidate takes
        // none or its provisioner is not registered here.
        if (!candidate.TakesLease || profile.Provision is not { } spec || ProviderFor(spec) is not { } provider)
            return profile;

        var lease = new ProvisionLease(
            DeviceRef.ForInstance(DeviceRef.ForProfile(profileId), provider.ProviderId, candidate.Handle),
            Array.Empty<ClientSpec>(), spec.Lifecycle.OnDisconnect, CreatedBy.External, spec);
        // Recorded as created externally, so deleting the profile later refuses to delete the
        // machine, and unadopting is allowed.
        await SetLeaseAsync(profileId, lease, cancellationToken);
        await RefreshInstanceAsync(profileId, cancellationToken);
        return profile;
    }

    /// <summary>
    /// Forgets an instance without touching it, for a machine made outside this app and adopted.
    /// </summary>
    /// <remarks>
    /// An instance this app created is deleted rather than forgotten, so it is refused here.
    /// </remarks>
    public async Task UnadoptAsync(string profileId, CancellationToken cancellationToken = default)
    {
        // Only a lease this process holds is checked; with none, the call still removes any record
        // and tracking for the profile.
        if (LeaseFor(profileId) is { CreatedBy: CreatedBy.AppUser } lease)
            throw new InvalidOperationException($"{lease.Instance.Value} was created by BridaVan Desktop, so it is deleted rather than forgotten.");
        await RemoveLeaseAsync(profileId, cancellationToken);
        Untrack(profileId);
    }

    /// <summary>
    /// Forgets every instance one provisioner holds leases for in this process, leaving each
    /// instance itself as is, and returns the profiles whose leases went.
    /// </summary>
    public async Task<IReadOnlyList<string>> ForgetInstancesOfAsync(string provisionerId, CancellationToken cancellationToken = default)
    {
        List<string> profileIds;
        lock (_leases)
            profileIds = _leases.Values
                .Where(h => h.Holder == LeaseHolder.ThisProcess && h.Lease.Instance.Provisioner == provisionerId)
                .Select(h => h.Lease.ProfileId)
                .ToList();
        foreach (var profileId in profileIds)
        {
            await RemoveLeaseAsync(profileId, cancellationToken);
            Untrack(profileId);
        }
        return profileIds;
    }

    private async Task<bool> IsKnownAsync(InstanceCandidate candidate, IInstanceDiscovery discovery, IReadOnlyCollection<DeviceProfile> declared, CancellationToken cancellationToken)
    {
        var known = declared;
        if (candidate.TakesLease)
        {
            // A machine some lease names is known even when no declared profile claims it.
            List<ProvisionLease> leases;
            lock (_leases)
                leases = _leases.Values.Select(h => h.Lease).ToList();
            // Leases held by other processes and ones with no provisioner here count too, so their
            // machines are not offered for adoption.
            return leases.Exists(l => Names(l.Instance, candidate))
                   || declared.Any(p => DeclaresInstance(p, candidate));
        }
        var adopted = await discovery.BuildDeviceProfileAsync(candidate, "candidate", cancellationToken);
        // Without a lease, a candidate counts as known when a declared profile already has the
        // client it would build; "candidate" is only a placeholder id for that comparison.
        return known.Any(p => p.Client != null && p.Client == adopted.Client);
    }

    private bool DeclaresInstance(DeviceProfile profile, InstanceCandidate candidate) =>
        profile.Provision is { } spec
        && spec.ProvisionerId == candidate.Provisioner
        && ProviderFor(spec) is { } provider
        && provider.Resolve(spec, DeviceRef.ForProfile(profile.Id)).Ref is DeviceRef.InstanceRef instance
        && Names(instance, candidate);

    private static bool Names(DeviceRef.InstanceRef instance, InstanceCandidate candidate) =>
        instance.Provisioner == candidate.Provisioner && instance.InstanceId == candidate.Handle;

    /// <summary>
    /// Brings a profile's instance up and waits until every client it exports is reachable, so a
    /// connection right after this returns meets a device rather than an offer. Idempotent for a
    /// profile already up: the provisioner's own start is a no-op there, and a profile coming up
    /// twice at once is still one bring-up, not two racing over the same hypervisor.
    /// </summary>
    public Task<ProvisionLease> UpAsync(
        DeviceProfile profile,
        IProgress<ProvisionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ComingUp up;
        var first = false;
        lock (_comingUp)
        {
            if (_comingUp.TryGetValue(profile.Id, out var running))
            {
                // A different spec, or a bring-up whose waiters have all left, is not joined:
                // this caller waits for it to end and then comes up on its own.
                if (!Equals(running.Spec, profile.Provision) || !running.TryEnter(progress))
                    return UpAfterAsync(running, profile, progress, cancellationToken);
                up = running;
            }
            else
            {
                up = new ComingUp(profile.Provision, progress);
                _comingUp[profile.Id] = up;
                first = true;
            }
        }
        // The wait is registered before the body starts, so a body that finishes synchronously
        // still has its result observed by this caller.
        var result = up.WaitAsync(progress, cancellationToken);
        // Only the caller that opened the bring-up starts its body, once, under the shared token.
        if (first)
            up.Start(UpCoreAsync(profile, up.Progress, up.Token), () => Forget(profile.Id, up));
        return result;
    }

    /// <summary>
    /// Removes a finished bring-up from the session, so the record of it only ever holds ones that
    /// are still in progress.
    /// </summary>
    private void Forget(string profileId, ComingUp up)
    {
        lock (_comingUp)
            if (_comingUp.TryGetValue(profileId, out var running) && ReferenceEquals(running, up))
                _comingUp.Remove(profileId);
    }

    /// <summary>
    /// Waits for the bring-up already running, whatever its outcome, then comes up on its own.
    /// </summary>
    private async Task<ProvisionLease> UpAfterAsync(
        ComingUp running,
        DeviceProfile profile,
        IProgress<ProvisionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Waits for the earlier bring-up without taking on its outcome: a fault or cancellation
        // there is not this caller's, so the continuation swallows it, and only this caller's own
        // token can end the wait early.
        await running.Up.ContinueWith(_ => { }, cancellationToken, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return await UpAsync(profile, progress, cancellationToken);
    }

    private async Task<ProvisionLease> UpCoreAsync(
        DeviceProfile profile,
        IProgress<ProvisionProgress>? progress,
        CancellationToken cancellationToken)
    {
        var spec = profile.Provision ?? throw new InvalidOperationException($"Profile '{profile.Id}' has no provisioning spec.");
        var provider = ProviderFor(spec) ?? throw new NotSupportedException($"No provisioner '{spec.ProvisionerId}' is registered (profile '{profile.Id}').");

        await RequireSetUpAsync(profile, cancellationToken);

        var report = MakeProgress(profile.Id, progress);
        try
        {
            // A lease another process held for this profile moves to this process first.
            await TakeOverHeldElsewhereAsync(profile.Id, cancellationToken);
            // The lease is the only memory across launches: an appliance survives this program
            // quitting, so reconnecting reads it back and uses the machine that is already up
            // rather than starting a second one alongside.
            var instance = await ExistingOrCreatedAsync(profile, spec, provider, report, cancellationToken);
            Claim(profile.Id, instance);
            // Recorded before starting, so if the start fails or the program quits, the next
            // launch still knows which machine it made.
            await SetLeaseAsync(profile.Id, LeaseOf(instance, spec, Array.Empty<ClientSpec>()), cancellationToken);
            // A program may create stopped, so the state is re-read before starting: starting an
            // instance that is already up would fail, and its exports are read once it is up.
            await RefreshInstanceAsync(profile.Id, cancellationToken);
            if (instance.State != InstanceState.Running)
            {
                var start = OperationFor(instance, "start");
                await instance.InvokeOperationAsync(start, report, cancellationToken);
                await instance.WaitForAsync(start, instance.LimitOf(start), cancellationToken);
            }
            // The exports are made sure of before the lease records them.
            await instance.EnsureExportAsync(cancellationToken);
            var lease = LeaseOf(instance, spec, instance.ClientSpecs);
            await SetLeaseAsync(profile.Id, lease, cancellationToken);
            return lease;
        }
        finally
        {
            try
            {
                // Whether it came up or not, the view learns what the instance is now.
                await RefreshInstanceAsync(profile.Id, cancellationToken);
            }
            finally
            {
                // The phase is cleared last, so the view never shows no phase while the instance's
                // state is still being read.
                ClearPhase(profile.Id);
            }
        }
    }

    /// <summary>
    /// Which machine the profile is about: the one its lease names if it still answers, else the
    /// one the provisioner resolves for the profile, created when it is not there, and discarded
    /// first when the lifecycle asks for a fresh one.
    /// </summary>
    private async Task<IInstance> ExistingOrCreatedAsync(
        DeviceProfile profile,
        ProvisionSpec spec,
        IProvisioner provider,
        IProgress<ProvisionProgress>? report,
        CancellationToken cancellationToken)
    {
        // A leased instance that does not answer its probe is treated like no lease: the profile's
        // own resolved instance is used instead.
        var leased = await LeasedInstanceAsync(profile.Id, spec, provider, cancellationToken);
        var instance =
            leased
            ?? await ClaimedRecheckAsync(profile.Id, provider.Resolve(spec, DeviceRef.ForProfile(profile.Id)), cancellationToken);
        Track(profile.Id, instance);

        // An instance that is mid-transition does not answer operations, so it settles first.
        await instance.WaitForSettledAsync(SettleLimitOf(instance), cancellationToken);

        if (spec.Lifecycle.OnConnect == CreatePolicy.CreateFresh &&
            instance.State != InstanceState.NotCreated)
        {
            await DiscardAsync(instance, report, cancellationToken);
            // What the program would find now is not the machine that was just destroyed.
            instance = await ClaimedRecheckAsync(profile.Id, provider.Resolve(spec, DeviceRef.ForProfile(profile.Id)), cancellationToken);
            Track(profile.Id, instance);
        }
        // A leased machine found gone is looked up again by the profile's own name, in case the
        // lease was what turned out to be wrong.
        else if (instance.State == InstanceState.NotCreated && ReferenceEquals(instance, leased))
        {
            instance = await ClaimedRecheckAsync(profile.Id, provider.Resolve(spec, DeviceRef.ForProfile(profile.Id)), cancellationToken);
            Track(profile.Id, instance);
        }

        if (instance.State == InstanceState.Error)
        {
            // An instance in error is reported with the provisioner's own summary when it has one.
            var reason = instance.Detail?.Summary is { Length: > 0 } summary ? summary : "the provisioner reports an error";
            // The handle is preferred in the message; the ref's value stands in when the instance
            // has none.
            throw new InstanceUnusableException(provider.ProviderId, instance.Handle ?? instance.Ref.Value, reason);
        }

        if (instance.State != InstanceState.NotCreated)
            return instance;
        // Only a create this app made is a create it can repeat: an instance a person made by hand
        // may be gone because they deleted it, and creating it here again would quietly bring
        // back the machine they removed.
        RequireCreatedHere(instance, "so it cannot be created again now that it is gone. Create it again where it was made, or remove this device.");
        var create = OperationFor(instance, "create");
        await instance.InvokeOperationAsync(create, report, cancellationToken);
        await instance.WaitForSettledAsync(instance.LimitOf(create), cancellationToken);
        return instance;
    }

    /// <summary>
    /// Destroys the machine a prior run left behind, to start again, whose progress is relayed
    /// like any other operation's so a long destroy is felt rather than waited through.
    /// </summary>
    private static async Task DiscardAsync(
        IInstance instance,
        IProgress<ProvisionProgress>? report,
        CancellationToken cancellationToken)
    {
        // Before touching it at all: a create-on-connect lifecycle discarding someone else's machine
        // would destroy their work and then quietly give them a fresh one they never asked for.
        RequireCreatedHere(instance, "so a Fresh lifecycle cannot replace it. Set the profile's lifecycle to reuse it, or declare how to create it.");
        report?.Report(new ProvisionProgress("Discarding the previous machine…", instance.Handle));
        try
        {
            await DestroyAsync(instance, cancellationToken);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A discard that fails does not stop the bring-up; the state read next decides.
        }
    }

    /// <summary>Stops a machine when it can be stopped, then removes it.</summary>
    private static async Task DestroyAsync(IInstance instance, CancellationToken cancellationToken)
    {
        // The stop is skipped when it is not offered in the current state; the state read after it
        // decides whether delete is needed.
        if (instance.Declared("stop") is { } stop && instance.CanInvoke(stop))
        {
            await instance.InvokeOperationAsync(stop, null, cancellationToken);
            await instance.WaitForSettledAsync(instance.LimitOf(stop), cancellationToken);
        }
        // A stop can leave nothing behind, in which case there is nothing to delete.
        if (instance.State == InstanceState.NotCreated)
            return;
        var delete = OperationFor(instance, "delete");
        await instance.InvokeOperationAsync(delete, null, cancellationToken);
        await instance.WaitForAsync(delete, instance.LimitOf(delete), cancellationToken);
    }

    /// <summary>Refuses a machine this app does not own, with what running anyway would mean.</summary>
    private static void RequireCreatedHere(IInstance instance, string consequence)
    {
        if (instance.CreatedBy == CreatedBy.AppUser)
            return;
        throw new InvalidOperationException($"{instance.Ref.Value} was not created by BridaVan Desktop, {consequence}");
    }

    /// <summary>How long an instance mid-transition may take to settle: its running operation's limit, none when idle.</summary>
    private static TimeSpan SettleLimitOf(IInstance instance) =>
        instance.CurrentOperation is { } running ? instance.LimitOf(running) : TimeSpan.Zero;

    /// <summary>Destroys a profile's instance and forgets its lease, used when a profile is deleted while up.</summary>
    public async Task DeleteInstanceAsync(DeviceProfile profile, CancellationToken cancellationToken = default)
    {
        if (profile.Provision is not { } spec || ProviderFor(spec) is not { } provider)
            return;
        var instance = LeaseFor(profile.Id) is { } lease && lease.Provisioner == provider.ProviderId
            ? LiveInstance(lease, provider)
            : provider.Resolve(spec, DeviceRef.ForProfile(profile.Id));
        Track(profile.Id, instance);
        // Claimed first, so no other process acts on it while it is deleted.
        Claim(profile.Id, instance);
        await instance.RecheckAsync(cancellationToken);
        if (instance.State == InstanceState.NotCreated)
        {
            await RemoveLeaseAsync(profile.Id, cancellationToken);
            return;
        }
        // Only a machine this app made is a machine this app deletes.
        RequireCreatedHere(instance, "so the app does not delete it. Delete it with its own tool, or declare how to create it in the profile.");
        await DestroyAsync(instance, cancellationToken);
        await RemoveLeaseAsync(profile.Id, cancellationToken);
    }

    /// <summary>
    /// The provider's entity bound to a profile, as tracked: the one object every action reads,
    /// whose <see cref="IInstance.Changed"/> every surface binds to, so an action running from
    /// the table first is already the one the dialog watches.
    /// </summary>
    public IInstance? InstanceFor(string profileId)
    {
        lock (_instances)
            return _instances.GetValueOrDefault(profileId);
    }

    /// <summary>
    /// Asks the provisioner what is there now and holds the answer as the profile's instance;
    /// when it cannot be asked, the instance already tracked is returned.
    /// </summary>
    public async Task<IInstance?> ReadInstanceAsync(DeviceProfile profile, CancellationToken cancellationToken = default)
    {
        if (profile.Provision is not { } spec || ProviderFor(spec) is not { } provider)
            return null;
        var instance = InstanceOf(profile, spec, provider);
        try
        {
            await instance.RecheckAsync(cancellationToken);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return InstanceFor(profile.Id);
        }
        Track(profile.Id, instance);
        return instance;
    }

    /// <summary>
    /// Runs one named operation on a profile's instance, relaying its phases, then records what
    /// it accomplished.
    /// </summary>
    public async Task InvokeInstanceOperationAsync(
        DeviceProfile profile,
        string operationId,
        IProgress<ProvisionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var spec = profile.Provision ?? throw new InvalidOperationException($"Profile '{profile.Id}' has no provisioning spec.");
        var provider = ProviderFor(spec) ?? throw new NotSupportedException($"No provisioner '{spec.ProvisionerId}' is registered.");

        var instance = InstanceOf(profile, spec, provider);
        Claim(profile.Id, instance);
        Track(profile.Id, instance);
        await instance.RecheckAsync(cancellationToken);

        var report = MakeProgress(profile.Id, progress);
        try
        {
            await instance.InvokeOperationAsync(OperationFor(instance, operationId), report, cancellationToken);
            // Held again before the outcome is recorded.
            Claim(profile.Id, instance);
            await RecordAsync(profile, spec, instance, operationId, cancellationToken);
        }
        finally
        {
            ClearPhase(profile.Id);
            // What the provisioner reports now, whatever the phases said.
            await RefreshInstanceAsync(profile.Id, cancellationToken);
        }
    }

    /// <summary>Records what an operation accomplished: gone, or still there with its exports.</summary>
    private async Task RecordAsync(
        DeviceProfile profile,
        ProvisionSpec spec,
        IInstance instance,
        string operationId,
        CancellationToken cancellationToken)
    {
        if (instance.State == InstanceState.NotCreated)
        {
            await RemoveLeaseAsync(profile.Id, cancellationToken);
            return;
        }
        // Only a running machine's exports are recorded; any other state records none.
        var exported = instance.State == InstanceState.Running ? instance.ClientSpecs : Array.Empty<ClientSpec>();
        await SetLeaseAsync(profile.Id, LeaseOf(instance, spec, exported), cancellationToken);
        if (operationId == "stop")
            Release(profile.Id);
    }

    private IInstance InstanceOf(DeviceProfile profile, ProvisionSpec spec, IProvisioner provider)
    {
        return LeaseFor(profile.Id) is { } lease && lease.Provisioner == provider.ProviderId
            ? LiveInstance(lease, provider, spec)
            : provider.Resolve(spec, DeviceRef.ForProfile(profile.Id));
    }

    /// <summary>
    /// Renames the instance a profile names, through its provisioner, when this app created it.
    /// </summary>
    public async Task RenameInstanceAsync(DeviceProfile profile, string newName, CancellationToken cancellationToken = default)
    {
        if (profile.Provision is not { } spec || ProviderFor(spec) is not { } provider)
            return;
        var instance = provider.Resolve(spec, DeviceRef.ForProfile(profile.Id));
        if (instance.Ref is not DeviceRef.InstanceRef)
            return;
        // Only a machine this app created is one it renames.
        RequireCreatedHere(instance, "so the app does not rename it. Rename it with its own tool.");
        var renamed = instance.Ref;
        await instance.RenameAsync(newName, cancellationToken);
        // A lease on the renamed machine follows it to its new name.
        if (LeaseFor(profile.Id) is { } lease && lease.Instance == renamed && instance.Ref is DeviceRef.InstanceRef now)
            await SetLeaseAsync(profile.Id, lease with {Instance = now}, cancellationToken);
    }

    /// <summary>
    /// Takes a lease down and lets its teardown policy run against the instance it named. A
    /// teardown that fails is swallowed: the lease still follows the policy.
    /// </summary>
    public async Task DownAsync(ProvisionLease lease, CancellationToken cancellationToken = default)
    {
        // Without a registered provider the instance is left as it is. Under Destroy the lease
        // is removed outright; otherwise it is kept without exports.
        if (_byId.TryGetValue(lease.Provisioner, out var provider))
        {
            var instance = LiveInstance(lease, provider);
            try
            {
                await ApplyTeardownAsync(instance, lease.Policy, cancellationToken);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // A teardown that could not be done leaves the lease to the policy below.
            }
        }
        if (lease.Policy == TeardownPolicy.Destroy)
        {
            await RemoveLeaseAsync(lease.ProfileId, cancellationToken);
            return;
        }
        // The lock is released even under KeepRunning, so another process can then take over the
        // machine left running.
        Release(lease.ProfileId);
        // Stored without exports: a connection must bring the machine up again before it gets any
        // clients.
        await SetLeaseAsync(lease.ProfileId, lease with {Exported = Array.Empty<ClientSpec>()}, cancellationToken);
        // What actually happened under the declared policy is read rather than assumed.
        await RefreshInstanceAsync(lease.ProfileId, cancellationToken);
    }

    /// <summary>
    /// Applies one teardown policy to an instance. Pause and Stop run the instance's own stop,
    /// and only when it declares one that can run now; Destroy stops and deletes it.
    /// </summary>
    private static async Task ApplyTeardownAsync(
        IInstance instance,
        TeardownPolicy policy,
        CancellationToken cancellationToken)
    {
        if (policy == TeardownPolicy.KeepRunning)
            return;
        // Asked of the machine first: its stop can already have happened outside this run.
        await instance.RecheckAsync(cancellationToken);
        switch (policy)
        {
            case TeardownPolicy.Stop or TeardownPolicy.Pause:
                // Only the stop is started here, not waited on; the refresh in DownAsync reads the
                // result.
                if (instance.Declared("stop") is { } stop && instance.CanInvoke(stop))
                    await instance.InvokeOperationAsync(stop, progress: null, cancellationToken);
                break;
            case TeardownPolicy.Destroy:
                await DestroyAsync(instance, cancellationToken);
                break;
        }
    }

    /// <summary>
    /// Settles the stored leases against what their instances are doing now. A lease whose
    /// instance another process holds, or whose provisioner is not registered here, is kept as
    /// it is; the rest are reconciled and held by this process.
    /// </summary>
    public async Task ReconcileLeasesAsync(CancellationToken cancellationToken = default)
    {
        Dictionary<string, HeldLease> before;
        lock (_leases)
            before = new Dictionary<string, HeldLease>(_leases);
        var leases = await _store.LoadAsync(cancellationToken);
        var kept = new List<HeldLease>();
        foreach (var lease in leases)
        {
            if (!_byId.TryGetValue(lease.Provisioner, out var provider))
            {
                // No provisioner of its kind is here to ask, so the lease is kept untouched.
                kept.Add(new HeldLease(lease, LeaseHolder.NoProvisionerHere));
                continue;
            }
            // The lock is held only while this lease is reconciled and is disposed at the end of
            // each iteration; leases are claimed again when they are acted on.
            using var claim = _locks.TryAcquire(lease.Instance);
            if (claim == null)
            {
                // Another process holds this instance, so this one does not act on it.
                kept.Add(new HeldLease(lease, LeaseHolder.AnotherProcess));
                continue;
            }
            ProvisionLease? reconciled;
            try
            {
                // A provisioner that is Managed keeps a machine that is up; any other kind has it
                // taken down by the lease's policy.
                reconciled = await ReconcileLeaseAsync(lease, provider, cancellationToken);
            }
            catch (Exception ex) when (ProbeFailed(ex, cancellationToken))
            {
                // A probe that cannot be taken is not evidence that the machine is gone: the
                // lease stays as it was, for the next reconcile to settle.
                reconciled = lease;
            }
            if (reconciled != null)
                kept.Add(new HeldLease(reconciled, LeaseHolder.ThisProcess));
        }
        // Leases held elsewhere and ones with no provisioner here are saved back as well, so this
        // process never drops another's record.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            lock (_leases)
            {
                // A lease written while this reconcile ran is newer than the one loaded for it.
                foreach (var (profileId, current) in _leases)
                {
                    if (before.TryGetValue(profileId, out var earlier) && ReferenceEquals(earlier, current))
                        continue;
                    kept.RemoveAll(h => h.Lease.ProfileId == profileId);
                    kept.Add(current);
                }
            }
            await _store.SaveAsync(kept.Select(h => h.Lease).ToList(), cancellationToken);
            lock (_leases)
            {
                _leases.Clear();
                foreach (var held in kept)
                    _leases[held.Lease.ProfileId] = held;
            }
        }
        finally
        {
            _gate.Release();
        }
        // Every entity of the previous run describes a session this process no longer holds.
        UntrackAll();
        lock (_downStreak)
            _downStreak.Clear();
        Changed?.Invoke();
    }

    private async Task<ProvisionLease?> ReconcileLeaseAsync(
        ProvisionLease lease,
        IProvisioner provider,
        CancellationToken cancellationToken)
    {
        var instance = provider.Reconstruct(lease);
        await instance.RecheckAsync(cancellationToken);
        if (instance.State == InstanceState.NotCreated)
            return null;
        var up = instance.State is InstanceState.Exporting or InstanceState.Running;
        if (up && provider.Category != ProviderCategory.Managed)
        {
            // A machine left running from a previous launch is taken down by its lease's policy.
            await DownAsync(lease, cancellationToken);
            // DownAsync has already stored the lease under its policy, so the stored lease is
            // returned, or null when Destroy removed it.
            return LeaseFor(lease.ProfileId);
        }
        // A machine that is not up exports nothing.
        return up ? lease : lease with {Exported = Array.Empty<ClientSpec>()};
    }

    /// <summary>
    /// The instance a profile's lease names when it is running, with its exports made sure of.
    /// Null when this process holds no lease for it, when its provisioner is not registered here,
    /// or when it is not running.
    /// </summary>
    public async Task<IInstance?> RunningInstanceAsync(string profileId, CancellationToken cancellationToken = default)
    {
        if (LeaseFor(profileId) is not { } lease || !_byId.TryGetValue(lease.Provisioner, out var provider))
            return null;
        var instance = LiveInstance(lease, provider);
        // A busy instance answers from its own state; only an idle one is asked again.
        if (!instance.IsBusy())
            await instance.RecheckAsync(cancellationToken);
        if (instance.State != InstanceState.Running)
            return null;
        await instance.EnsureExportAsync(cancellationToken);
        return instance;
    }

    private static InstanceOperation OperationFor(IInstance instance, string operationId)
    {
        if (instance.Declared(operationId) is not { } operation || !instance.CanInvoke(operation))
            throw new InvalidOperationException($"{instance.Ref.Value} does not offer '{operationId}' while it is {instance.State}.");
        return operation;
    }

    /// <summary>The tracked instance when it is the lease's, else one rebuilt from the lease and tracked.</summary>
    private IInstance LiveInstance(ProvisionLease lease, IProvisioner provider, ProvisionSpec? spec = null)
    {
        // The tracked instance is reused only when it names the lease's instance, so every view
        // keeps bound to one object.
        if (InstanceFor(lease.ProfileId) is { Ref: DeviceRef.InstanceRef tracked } instance && tracked.Equals(lease.Instance))
            return instance;
        // A spec from the caller fills in only when the lease has none of its own.
        var rebuilt = provider.Reconstruct(lease with {LaunchedWith = lease.LaunchedWith ?? spec});
        Track(lease.ProfileId, rebuilt);
        return rebuilt;
    }

    private void Track(string profileId, IInstance instance)
    {
        IInstance? previous;
        lock (_instances)
        {
            previous = _instances.GetValueOrDefault(profileId);
            // Tracking the same object again neither re-subscribes nor raises Changed.
            if (ReferenceEquals(previous, instance))
                return;
            _instances[profileId] = instance;
        }
        // The old instance is unsubscribed so its later changes no longer raise this service's
        // Changed.
        if (previous != null)
            previous.Changed -= OnInstanceChanged;
        instance.Changed += OnInstanceChanged;
        Changed?.Invoke();
    }

    private void Untrack(string profileId)
    {
        IInstance? removed;
        lock (_instances)
        {
            if (!_instances.Remove(profileId, out removed))
                return;
        }
        removed.Changed -= OnInstanceChanged;
        Changed?.Invoke();
    }

    private void UntrackAll()
    {
        List<IInstance> instances;
        lock (_instances)
        {
            instances = _instances.Values.ToList();
            _instances.Clear();
        }
        foreach (var instance in instances)
            instance.Changed -= OnInstanceChanged;
    }

    private void OnInstanceChanged() => Changed?.Invoke();

    /// <summary>The instance this process's lease names for a profile, when it still answers a probe.</summary>
    private async Task<IInstance?> LeasedInstanceAsync(string profileId, ProvisionSpec spec, IProvisioner provider, CancellationToken cancellationToken)
    {
        if (LeaseFor(profileId) is not { } lease || lease.Provisioner != provider.ProviderId)
            return null;
        // Rebuilt with the current spec rather than the one launched with, so a profile whose spec
        // changed is driven by its new spec.
        var leased = provider.Reconstruct(lease with {LaunchedWith = spec});
        Claim(profileId, leased);
        return await TryRecheckAsync(leased, cancellationToken) ? leased : null;
    }

    private async Task<IInstance> ClaimedRecheckAsync(string profileId, IInstance instance, CancellationToken cancellationToken)
    {
        Claim(profileId, instance);
        await instance.RecheckAsync(cancellationToken);
        return instance;
    }

    /// <summary>True for a probe that could not be taken, as opposed to one the caller cancelled.</summary>
    private static bool ProbeFailed(Exception ex, CancellationToken cancellationToken) =>
        Boundary.Tolerates(ex) || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested;

    private static async Task<bool> TryRecheckAsync(IInstance instance, CancellationToken cancellationToken)
    {
        try
        {
            await instance.RecheckAsync(cancellationToken);
            return true;
        }
        catch (Exception ex) when (ProbeFailed(ex, cancellationToken))
        {
            return false;
        }
    }

    private static ProvisionLease LeaseOf(IInstance instance, ProvisionSpec spec, IReadOnlyList<ClientSpec> exported) =>
        new(instance.Ref as DeviceRef.InstanceRef ?? throw new InvalidOperationException($"{instance.Ref.Value} names no instance, so nothing can lease it."),
            exported, spec.Lifecycle.OnDisconnect, instance.CreatedBy, spec);

    private async Task HeartbeatLoopAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            // WaitForNextTickAsync throws when the token is cancelled; the catch below turns that
            // into a quiet stop.
            while (await timer.WaitForNextTickAsync(cancellationToken))
                await ProbeActiveLeasesAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Stopped on dispose.
        }
    }

    /// <summary>Probes every idle instance this process holds, telling the view once one is confirmed down.</summary>
    private async Task ProbeActiveLeasesAsync(CancellationToken cancellationToken)
    {
        var confirmedDown = false;
        foreach (var lease in GetActiveLeases())
        {
            if (!_byId.TryGetValue(lease.Provisioner, out var provider))
                continue;
            var instance = LiveInstance(lease, provider);
            if (instance.IsBusy())
                continue;
            try
            {
                await instance.RecheckAsync(cancellationToken);
            }
            catch (Exception ex) when (ProbeFailed(ex, cancellationToken))
            {
                continue;
            }
            // A probe that failed is skipped without touching the streak: not being able to ask is
            // not evidence of absence.
            if (CountDownStreak(lease.ProfileId, instance.State))
                confirmedDown = true;
        }
        if (confirmedDown)
            Changed?.Invoke();
    }

    /// <summary>Counts a probe's answer, true exactly when it makes the absence confirmed.</summary>
    private bool CountDownStreak(string profileId, InstanceState state)
    {
        // Stopped counts as down along with gone and failing, since a held lease expects its
        // machine running.
        var down = state is InstanceState.NotCreated or InstanceState.Stopped or InstanceState.Error;
        lock (_downStreak)
        {
            // An answer that is up resets the streak, so only consecutive down answers add up; for
            // example down, up, down gives 1, never 2.
            var streak = down ? _downStreak.GetValueOrDefault(profileId) + 1 : 0;
            _downStreak[profileId] = streak;
            // True only on reaching exactly the threshold, so the view is told once per absence
            // and not on every later probe.
            return streak == DownStreakThreshold;
        }
    }

    private void ResetDownStreak(string profileId)
    {
        lock (_downStreak)
            _downStreak[profileId] = 0;
    }

    private Relay MakeProgress(string profileId, IProgress<ProvisionProgress>? outer) =>
        new(this, profileId, outer);

    private void ClearPhase(string profileId)
    {
        lock (_phases)
            _phases.Remove(profileId);
        Changed?.Invoke();
    }

    private async Task SetLeaseAsync(string profileId, ProvisionLease lease, CancellationToken cancellationToken)
    {
        // The gate serialises writes to the store, so two saves cannot persist snapshots out of
        // order and lose a lease.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The map is updated before the snapshot is taken, so the saved list always includes
            // this lease.
            lock (_leases)
                _leases[profileId] = new HeldLease(lease, LeaseHolder.ThisProcess);
            await _store.SaveAsync(LeasesToPersist(), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
        // Changed is raised after the gate is released, so a handler that reads or writes leases
        // cannot deadlock against it.
        Changed?.Invoke();
    }

    private async Task RemoveLeaseAsync(string profileId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            lock (_leases)
                _leases.Remove(profileId);
            // Removing a lease also releases its lock and forgets its down streak, so a profile
            // brought up later starts from zero.
            Release(profileId);
            lock (_downStreak)
                _downStreak.Remove(profileId);
            await _store.SaveAsync(LeasesToPersist(), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke();
    }

    /// <summary>Every lease known here, which is what the shared store records.</summary>
    private List<ProvisionLease> LeasesToPersist()
    {
        lock (_leases)
            return _leases.Values.Select(h => h.Lease).ToList();
    }

    /// <summary>True when another process holds the instance of a profile's lease.</summary>
    public bool IsHeldElsewhere(string profileId)
    {
        lock (_leases)
            return _leases.GetValueOrDefault(profileId) is { Holder: LeaseHolder.AnotherProcess };
    }

    /// <summary>
    /// Takes the lock on a profile's instance for this process. One this process already holds
    /// is left alone, so claiming is as safe to repeat as the operations it is taken under.
    /// </summary>
    /// <remarks>
    /// Another process holding the instance is refused, so two programs never drive one machine.
    /// </remarks>
    private void Claim(string profileId, IInstance instance)
    {
        if (instance.Ref is not DeviceRef.InstanceRef refs)
            return;
        var key = ClaimKey(refs);
        // The claim is keyed by provisioner and instance id: the same instance claimed again is a
        // no-op, and a different instance for the same profile releases the old lock first.
        lock (_held)
            if (_held.TryGetValue(profileId, out var current) && current.Instance == key)
                return;
        // The lock on the previous instance goes before the new one is tried, so a refused claim
        // leaves this profile holding no lock.
        Release(profileId);
        var acquired = _locks.TryAcquire(refs)
                       ?? throw new InvalidOperationException($"{refs.Value} is in use by another BridaVan process. Disconnect it there, or close that process, then try again.");
        lock (_held)
            _held[profileId] = (key, acquired);
    }

    private static string ClaimKey(DeviceRef.InstanceRef instance) => instance.Provisioner + "/" + instance.InstanceId;

    private void Release(string profileId)
    {
        (string Instance, IDisposable Lock) held;
        lock (_held)
        {
            if (!_held.Remove(profileId, out held))
                return;
        }
        held.Lock.Dispose();
    }

    /// <summary>
    /// Takes over a lease another process held for a profile, once its instance's lock can be had.
    /// </summary>
    private async Task TakeOverHeldElsewhereAsync(string profileId, CancellationToken cancellationToken)
    {
        ProvisionLease? taken;
        lock (_leases)
        {
            var held = _leases.GetValueOrDefault(profileId);
            taken = held is { Holder: LeaseHolder.AnotherProcess } ? held.Lease : null;
        }
        if (taken == null)
            return;
        // The lock taken here is recorded as this profile's claim, so a later Claim on the same
        // instance reuses it rather than trying to acquire it a second time.
        var claim = _locks.TryAcquire(taken.Instance)
                    ?? throw new InvalidOperationException($"{taken.Instance.Value} is in use by another BridaVan process. Disconnect it there, or close that process, then try again.");
        lock (_held)
            _held[profileId] = (ClaimKey(taken.Instance), claim);
        await SetLeaseAsync(profileId, taken, cancellationToken);
    }

    /// <summary>
    /// Reconciles the leases again when a project root is set.
    /// </summary>
    private void OnProjectRootChanged(string? root)
    {
        if (root == null)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs on the thread pool so that the root change event returns without waiting
                // for probes.
                await ReconcileLeasesAsync();
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // The next reconcile tries again.
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        if (_projectRoot != null)
            _projectRoot.Changed -= OnProjectRootChanged;
        if (_setups != null)
            _setups.Changed -= OnSetupChanged;
        UntrackAll();
        // The heartbeat is stopped before the gate is disposed, so a probe cannot reach a lease
        // write after the gate is gone.
        if (_heartbeatCts != null)
            await _heartbeatCts.CancelAsync();
        if (_heartbeatLoop != null)
            try
            {
                await _heartbeatLoop;
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // Nothing further a disposing process can do with a probe that failed.
            }
        _heartbeatCts?.Dispose();
        _gate.Dispose();
        List<IDisposable> held;
        lock (_held)
        {
            // Locks are copied out and disposed outside the lock, so dispose does not hold _held
            // while locks are released.
            held = _held.Values.Select(h => h.Lock).ToList();
            _held.Clear();
        }
        foreach (var heldLock in held)
            heldLock.Dispose();
    }

    /// <summary>Who takes responsibility for a lease's instance, worked out at reconcile time.</summary>
    private enum LeaseHolder
    {
        ThisProcess,
        AnotherProcess,
        NoProvisionerHere
    }

    private sealed record HeldLease(ProvisionLease Lease, LeaseHolder Holder);

    /// <summary>
    /// One bring-up of a profile in progress, shared by every caller that asked for that profile
    /// before it finished: the machine is created, started and exported once, not once per
    /// caller. A caller whose own token is cancelled leaves it, and the bring-up itself is
    /// cancelled only when no one is left waiting for it.
    /// </summary>
    private sealed class ComingUp : IDisposable
    {
        private readonly List<IProgress<ProvisionProgress>> _sinks = new();
        private readonly TaskCompletionSource<ProvisionLease> _done =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly CancellationTokenSource _stop = new();
        private int _waiting;
        private bool _left;
        private bool _ended;

        public ComingUp(ProvisionSpec? spec, IProgress<ProvisionProgress>? progress)
        {
            Spec = spec;
            // The caller that opens the bring-up counts as its first waiter.
            _waiting = 1;
            if (progress != null)
                _sinks.Add(progress);
        }

        /// <summary>Which provision section the bring-up belongs to, which joining callers cannot change.</summary>
        public ProvisionSpec? Spec { get; }

        public Task<ProvisionLease> Up => _done.Task;

        /// <summary>The one token the body runs under, cancelled only when nobody waits on it any longer.</summary>
        public CancellationToken Token => _stop.Token;

        /// <summary>Progress reported to every caller's sink, including ones that join later.</summary>
        public IProgress<ProvisionProgress>? Progress => new FanOut(this);

        /// <summary>
        /// Binds a body to the session, removing the session and then answering every caller
        /// at once when it returns or throws.
        /// </summary>
        public void Start(Task<ProvisionLease> up, Action ended)
        {
            // ExecuteSynchronously with CancellationToken.None makes sure the callers are always
            // answered, even when the body was cancelled or faulted.
            _ = up.ContinueWith(outcome =>
            {
                ended();
                if (outcome.IsCanceled)
                    _done.TrySetCanceled(_stop.Token);
                else if (outcome.Exception is { } exception)
                    _done.TrySetException(exception.InnerExceptions);
                else
                    _done.TrySetResult(outcome.Result);
                // Dispose runs after every caller has its answer; a late Leave then meets a
                // disposed source and ignores it.
                Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>Registers another caller, refused once its last waiter has gone and the body was cancelled.</summary>
        public bool TryEnter(IProgress<ProvisionProgress>? progress)
        {
            lock (_sinks)
            {
                if (_left)
                    return false;
                _waiting++;
                if (progress != null)
                    _sinks.Add(progress);
                return true;
            }
        }

        /// <summary>Waits for the bring-up, taking this caller off it (not cancelling it, for the others) when this caller's own token is the reason for stopping.</summary>
        public async Task<ProvisionLease> WaitAsync(IProgress<ProvisionProgress>? progress, CancellationToken cancellationToken)
        {
            try
            {
                // Only this caller's wait is cancelled by its token; the shared body keeps running
                // for the others.
                return await Up.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                Leave(progress);
                throw;
            }
        }

        private void Leave(IProgress<ProvisionProgress>? progress)
        {
            lock (_sinks)
            {
                if (progress != null)
                    _sinks.Remove(progress);
                // The last waiter to leave cancels the shared body, unless the body has already
                // ended; once _left is set, TryEnter refuses newcomers, so they wait for this
                // bring-up to end and then start their own.
                if (--_waiting > 0 || _ended)
                    return;
                _left = true;
            }
            // Outside the lock, which Dispose also takes.
            try
            {
                _stop.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The body finished first: its result is the one everyone is given.
            }
        }

        public void Dispose()
        {
            lock (_sinks)
            {
                _ended = true;
                // Disposed under the same lock that Leave checks _ended under, so a Leave that has
                // not yet set _left sees the bring-up has ended and does not cancel it.
                _stop.Dispose();
            }
        }

        private sealed class FanOut : IProgress<ProvisionProgress>
        {
            private readonly ComingUp _up;
            public FanOut(ComingUp up) => _up = up;

            public void Report(ProvisionProgress value)
            {
                IProgress<ProvisionProgress>[] sinks;
                // The sinks are copied under the lock and reported outside it, so a sink that
                // reports slowly or calls back does not block callers joining or leaving.
                lock (_up._sinks)
                    sinks = _up._sinks.ToArray();
                foreach (var sink in sinks)
                    sink.Report(value);
            }
        }
    }

    /// <summary>Records each reported phase as the profile's current one, then forwards it.</summary>
    private sealed class Relay : IProgress<ProvisionProgress>
    {
        private readonly MaterializationService _owner;
        private readonly string _profileId;
        private readonly IProgress<ProvisionProgress>? _outer;

        public Relay(MaterializationService service, string profileId, IProgress<ProvisionProgress>? outer)
        {
            _owner = service;
            _profileId = profileId;
            _outer = outer;
        }

        public void Report(ProvisionProgress value)
        {
            lock (_owner._phases)
                _owner._phases[_profileId] = value;
            _outer?.Report(value);
            _owner.Changed?.Invoke();
        }
    }
}
