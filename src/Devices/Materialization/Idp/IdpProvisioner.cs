using System.Net;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using static BridaVan.Devices.Declarations.DeviceRef;

using BridaVan.DeviceManagement.Provisioning.Idp;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>
/// The IDP provisioner: creates, stops, deletes, reads and inspects virtual machines through the
/// IDP API, and offers the VMs IDP already knows for adoption.
/// </summary>
public sealed class IdpProvisioner(
    IdpApiClient client,
    IIdpCredentials credentials,
    AgentOsProbe answers,
    Func<string, int, TimeSpan, IProgress<string>?, CancellationToken, Task<bool>>? reachable = null)
    : IProvisioner, IInstanceDiscovery
{
    /// <summary>The provisioner identity stored under a profile's Provision key.</summary>
    public const string Id = "idp";

    /// <summary>What a freshly created VM answers on until the profile says otherwise.</summary>
    public const int DefaultAgentOsPort = 26000;

    internal const string NoBaseUrlMessage =
        "IDP is not configured: the API endpoint is missing. Enter it in Settings → IDP or run "
        + "'bridavan config set idp.endpoint <url>', then restart and try again.";

    internal const string NoApiKeyMessage =
        "The IDP API key is not set. Add it in Settings → IDP, or run 'bridavan config set idp.apiKey', then try again.";

    private const int MegabytesPerGigabyte = 1024;

    /// <summary>How long a VM that already has an address gets to answer before a start is submitted.</summary>
    static readonly TimeSpan QuickAliveProbe = TimeSpan.FromSeconds(4);

    static readonly TimeSpan OrphanCleanupTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How often a running VM is asked for its address.</summary>
    static readonly TimeSpan AddressPollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Injecting the reachability check lets the answer wait be replaced; otherwise the
    /// dial-and-heartbeat loop below is used with the probe.
    /// </summary>
    readonly Func<string, int, TimeSpan, IProgress<string>?, CancellationToken, Task<bool>> _reachable =
        reachable ?? ((host, port, within, progress, cancellationToken)
            => WaitForAnswerAsync(answers, host, port, within, progress, cancellationToken));

    public string ProviderId => Id;
    public ProviderCategory Category => ProviderCategory.VirtualMachine;

    public bool Supports(TargetSpec target) => target.Type == TargetType.VirtualMachine;
    public IInstance Resolve(ProvisionSpec spec, ProfileRef profile) => new IdpInstance(this, spec, profile, CreatedBy.Operation);
    public IInstance Reconstruct(ProvisionLease lease) => new IdpInstance(this, lease);

    static IdpProvisionSpec Own(ProvisionSpec spec)
        => spec as IdpProvisionSpec
           ?? throw new ArgumentException($"{nameof(IdpProvisioner)} was handed a {spec.GetType().Name}.", nameof(spec));

    /// <summary>
    /// Created lazily once and shared, so both Needs members return the same declaration instance.
    /// </summary>
    IdpAccessSetup? _access;

    /// <summary>The single access-setup declaration this provisioner needs for this profile.</summary>
    public IdpAccessSetup Access => _access ??= new IdpAccessSetup(this);

    /// <summary>The setup this profile needs: the IDP access declaration.</summary>
    public IReadOnlyList<ISetup> Needs(ProvisionSpec spec) => [Access];

    /// <inheritdoc />
    /// <remarks>
    /// Reports the one declaration without touching the network.
    /// </remarks>
    IReadOnlyList<ISetup> IInstanceDiscovery.Needs => [Access];

    /// <summary>
    /// Reads the persisted IDP configuration (endpoint and API key) without validating them.
    /// </summary>
    internal async Task<IdpConfiguration> ReadConfigurationAsync(CancellationToken cancellationToken)
    {
        var hasEndpoint = await HasEndpointAsync(cancellationToken);
        var key = await credentials.GetApiKeyAsync(cancellationToken);

        // The key counts as present only when it is non-null and non-empty; unlike the endpoint, a
        // key of spaces still counts.
        return new IdpConfiguration(hasEndpoint, key is { Length: > 0 });
    }

    async Task<bool> HasEndpointAsync(CancellationToken cancellationToken)
        => !string.IsNullOrWhiteSpace(await credentials.GetEndpointAsync(cancellationToken));

    /// <summary>
    /// The prerequisites for the given configuration, including the link to the console
    /// where a key is made. Derived from the persisted configuration alone, without validating it.
    /// </summary>
    internal IReadOnlyList<Prerequisite> PrerequisitesOf(IdpConfiguration configuration)
    {
        var hasEndpoint = configuration.HasEndpoint;
        var hasKey = configuration.HasApiKey;

        return
        [
            new Prerequisite(
                Label: "IDP endpoint configured",
                IsFulfilled: hasEndpoint,
                Kind: PrerequisiteKind.Required,
                Detail:
                    "The IDP API endpoint ships with the app per environment (dev/prod). If it's missing, enter it in "
                    + "Settings → IDP or run 'bridavan config set idp.endpoint <url>', then restart."),

            new Prerequisite(
                Label: "Add your IDP API key",
                IsFulfilled: hasKey,
                Kind: PrerequisiteKind.Required,
                Detail:
                    $"Generate a key in the IDP web console under API Keys, then paste it into Settings → IDP "
                    + $"(or run 'bridavan config set idp.apiKey').",
                Url: credentials.ConsoleUrl,
                LinkLabel: "open IDP"),
        ];
    }

    /// <summary>
    /// The options an IDP VM offers the wizard, with the provider's current catalogue as the
    /// pickable choices. Without an endpoint there are none; a catalogue that fails to load
    /// leaves the choices empty.
    /// </summary>
    public async Task<ProvisionOptions> DiscoverOptionsAsync(
        TargetSpec target,
        CancellationToken cancellationToken = default)
    {
        if (!await HasEndpointAsync(cancellationToken))
        {
            return ProvisionOptions.Empty;
        }

        IReadOnlyList<InstanceTypeInfo> machineTypes = [];
        IReadOnlyList<VmImageInfo> images = [];

        try
        {
            var cloud = await client.GetCloudOptionsAsync(ct: cancellationToken);
            // A null response and null lists both become empty choices. Entries without a name are
            // dropped below, while the first entry is still taken as the selection even when it
            // has no name, in which case the selection is null.
            machineTypes = cloud?.InstanceTypes ?? [];
            images = cloud?.Images ?? [];
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // Offline or no access yet: the options come back without choices.
        }

        return new ProvisionOptions([
            new OptionGroup(
                Key: "MachineType",
                Label: "Machine type",
                Kind: OptionKind.Choice,
                Choices:
                [
                    ..machineTypes.Where(m => m.Name is not null).Select(
                        m => new OptionValue(m.Name!, InstanceLabel(m), Offline: true)),
                ],
                Default: machineTypes.FirstOrDefault()?.Name,
                Required: true),

            new OptionGroup(
                Key: nameof(IdpProvisionSpec.SourceImage),
                Label: "Image",
                Kind: OptionKind.Choice,
                Choices:
                [
                    ..images.Where(i => i.Name is not null).Select(
                        i => new OptionValue(i.Name!, i.Description ?? i.Name!, Offline: true)),
                ],
                Default: images.FirstOrDefault()?.Name,
                Required: true),

            new OptionGroup(
                Key: nameof(IdpProvisionSpec.DiskSizeGb),
                Label: "Disk (GB)",
                Kind: OptionKind.Text,
                Choices: [],
                Default: "60",
                Required: false),

            new OptionGroup(
                Key: nameof(IdpProvisionSpec.TerminationMinutes),
                Label: "Auto-terminate after (min)",
                Kind: OptionKind.Text,
                Choices: [],
                Default: null,
                Required: false),
        ]);
    }

    /// <summary>
    /// No default profiles are suggested for IDP VMs.
    /// </summary>
    public Task<IReadOnlyList<DeviceProfile>> SuggestDefaultsAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<DeviceProfile>>([]);

    /// <summary>
    /// The provider's machine types and images. No endpoint means an empty catalogue,
    /// and so does a catalogue that fails to load.
    /// </summary>
    public async Task<(
        IReadOnlyList<InstanceTypeInfo> InstanceTypes,
        IReadOnlyList<VmImageInfo> Images)> GetCatalogAsync(
        int provider,
        CancellationToken cancellationToken = default)
    {
        // With no endpoint there is no request at all; a tolerated failure also gives an empty
        // pair, so callers cannot tell the two cases apart.
        if (!await HasEndpointAsync(cancellationToken))
        {
            return ([], []);
        }

        try
        {
            var cloud = await client.GetCloudOptionsAsync(provider, cancellationToken);

            return (cloud?.InstanceTypes ?? [], cloud?.Images ?? []);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            return ([], []);
        }
    }

    static string IdOf(InstanceRef instance)
    {
        // A reference from another provisioner is rejected before any request, so its id is never
        // sent to IDP.
        if (instance.Provisioner != Id)
        {
            throw new ArgumentException(
                $"{instance.Value} belongs to the {instance.Provisioner} provisioner, not {Id}.",
                nameof(instance));
        }

        return instance.InstanceId;
    }

    /// <summary>
    /// The size presets configured in IDP. Empty without an endpoint rather than placing a request.
    /// </summary>
    public async Task<IReadOnlyList<VmPresetResponse>> ListPresetsAsync(CancellationToken cancellationToken = default)
    {
        if (!await HasEndpointAsync(cancellationToken))
        {
            return [];
        }

        try
        {
            return await client.GetPresetsAsync(cancellationToken);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            return [];
        }
    }

    /// <summary>
    /// Phases passed in by a caller are used as they are; otherwise new ones are made, with the
    /// spec's timeout when there is a spec.
    /// </summary>
    static OperationPhases PhasesOf(
        OperationPhases? phases,
        InstanceOperation operation,
        string subject,
        ProvisionSpec? spec)
        => phases ?? new OperationPhases(
            Id,
            $"'{subject}'",
            operation,
            spec?.TimeoutMs);

    /// <summary>
    /// Place the create request and wait for its job to finish; returns the new VM's id.
    /// </summary>
    internal async Task<string> CreateAsync(
        ProvisionSpec spec,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        phases = PhasesOf(phases, IdpInstanceOperations.Create, "the new VM", spec);

        await EnsureConfiguredAsync(cancellationToken);

        var own = Own(spec);
        var request = new CreateVmRequest
        {
            CloudProvider = own.CloudProvider,
            MachineType = NullIfEmpty(own.InstanceType),
            SourceImage = NullIfEmpty(own.SourceImage),
            DiskSizeGb = own.DiskSizeGb,
            TerminationMinutes = own.TerminationMinutes,
            PresetId = NullIfEmpty(own.PresetId),
            PresetName = NullIfEmpty(own.PresetName),
        };

        string? jobId = null;
        JobResponse job;

        try
        {
            // The job id is captured outside the lambda so the catch below can tell whether IDP
            // accepted the create before the failure.
            job = await phases.RunAsync(IdpPhases.CreateJob, null, async token =>
            {
                jobId = await client.CreateVmAsync(request, token);

                return await client.WaitForJobAsync(jobId, phases.Limit(IdpPhases.CreateJob), Relay(phases), token);
            }, cancellationToken);
        }
        catch (Exception exception) when (jobId is not null && (Boundary.Tolerates(exception) || exception is OperationCanceledException))
        {
            // IDP already accepted the create: whatever VM the job made is removed
            // before the failure goes on to the caller.
            await DeleteOrphanAsync(jobId);

            // Rethrowing after cleanup keeps the caller's view of the failure unchanged, including
            // a cancellation.
            throw;
        }

        if (string.IsNullOrWhiteSpace(job.VmInstanceId))
        {
            throw new IdpApiException("IDP create job finished without a VM id.");
        }

        return job.VmInstanceId;
    }

    async Task DeleteOrphanAsync(string jobId)
    {
        // The cleanup runs on its own thirty-second token, not the caller's, because the caller's
        // token may be the very one that was cancelled.
        using var bounded = new CancellationTokenSource(OrphanCleanupTimeout);

        try
        {
            // The job is read again because a failure during the wait leaves its VM id unknown; no
            // id yet means there is nothing to delete.
            var vmId = (await client.GetJobAsync(jobId, bounded.Token))?.VmInstanceId;

            if (vmId is { Length: > 0 })
            {
                await client.DeleteVmAsync(vmId, bounded.Token);
            }
        }
        catch (Exception exception) when (Boundary.Tolerates(exception) || exception is OperationCanceledException)
        {
            // Best effort: the create's original failure is what the caller sees.
        }
    }

    /// <summary>
    /// A terminated VM cannot be started again, so this throws; a null VM or any other state
    /// passes.
    /// </summary>
    static void RequireNotTerminated(string instanceHandle, VmResponse? vm)
    {
        if (vm?.State != VmState.Terminated)
        {
            return;
        }

        throw new IdpApiException(
            $"VM '{instanceHandle}' no longer exists (IDP state {vm.State} = terminated). Press Start again to create a new one.");
    }

    /// <summary>
    /// Start the VM unless it is already coming up, wait for its address, then for AgentOS on it;
    /// returns the AgentOS client at that address with the VM's login.
    /// </summary>
    internal async Task<InstanceExport> StartAsync(
        InstanceRef instance,
        ProvisionSpec spec,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);
        phases = PhasesOf(phases, IdpInstanceOperations.Start, instanceHandle, spec);
        await EnsureConfiguredAsync(cancellationToken);
        var vm = await client.GetVmAsync(instanceHandle, cancellationToken);
        RequireNotTerminated(instanceHandle, vm);
        var recognised = vm is not null && KnownState(vm.State) is not null;
        if (!await AlreadyComingUpAsync(vm, spec, recognised, cancellationToken))
        {
            await SubmitStartAsync(instanceHandle, vm, recognised, phases, cancellationToken);
        }

        var up = await WaitForVmAsync(instanceHandle, phases, cancellationToken);
        var port = PortFor(spec);
        await WaitForAgentOsAsync(up.ReachableHost!, port, phases, cancellationToken);
        return ExportOf(up.ReachableHost!, port, up);
    }

    async Task<bool> AlreadyComingUpAsync(
        VmResponse? vm,
        ProvisionSpec spec,
        bool recognised,
        CancellationToken cancellationToken)
        => vm?.State is VmState.Running or VmState.Starting
            || (!recognised && vm?.ReachableHost is { } host
                && await _reachable(host, PortFor(spec), QuickAliveProbe, null, cancellationToken));

    async Task SubmitStartAsync(
        string instanceHandle,
        VmResponse? vm,
        bool recognised,
        OperationPhases phases,
        CancellationToken cancellationToken)
    {
        try
        {
            await phases.RunAsync(IdpPhases.StartJob, vm?.ReachableHost, async token =>
            {
                var jobId = await client.StartVmAsync(instanceHandle, token);

                await client.WaitForJobAsync(jobId, phases.Limit(IdpPhases.StartJob), Relay(phases), token);
            }, cancellationToken);
        }
        catch (IdpApiException exception) when (!recognised && vm?.ReachableHost is not null)
        {
            // The VM appears to be running already: the rejection is noted on the
            // operation instead of failing it.
            phases.Detail($"Start rejected, the VM appears to be running already: {exception.Message}");
        }
    }

    /// <summary>
    /// An IDP VM's Agent OS is not up the moment the VM is: wait for its port to answer
    /// within the phase's limit, reporting progress as the wait goes on.
    /// </summary>
    async Task WaitForAgentOsAsync(
        string host,
        int port,
        OperationPhases phases,
        CancellationToken cancellationToken)
    {
        phases.Enter(IdpPhases.AgentOs, HostPort(host, port));

        // Each report from the wait becomes a heartbeat on the phase, so the elapsed seconds
        // appear while the port stays silent.
        var progress = new Progress<string>(phases.Heartbeat);

        if (!await _reachable(host, port, phases.Limit(IdpPhases.AgentOs), progress, cancellationToken))
        {
            throw phases.TimedOut(IdpPhases.AgentOs);
        }
    }

    async Task<VmResponse> WaitForVmAsync(
        string vmId,
        OperationPhases phases,
        CancellationToken cancellationToken)
    {
        phases.Enter(IdpPhases.Address);

        var deadline = DateTimeOffset.UtcNow + phases.Limit(IdpPhases.Address);

        // The address is polled every three seconds until the phase limit. A null response and a
        // VM with no reachable host both count as not ready yet.
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var vm = await client.GetVmAsync(vmId, cancellationToken);

            if (vm is { ReachableHost: not null })
            {
                return vm;
            }

            await Task.Delay(AddressPollInterval, cancellationToken);
        }

        // Reached only after the deadline passes with no address.
        throw phases.TimedOut(IdpPhases.Address);
    }

    /// <summary>
    /// Ask IDP to stop the VM and wait for the job.
    /// </summary>
    internal async Task StopAsync(
        InstanceRef instance,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);

        phases = PhasesOf(phases, IdpInstanceOperations.Stop, instanceHandle, null);

        await EnsureConfiguredAsync(cancellationToken);

        await phases.RunAsync(IdpPhases.StopJob, null, async token =>
        {
            var jobId = await client.StopVmAsync(instanceHandle, token);

            await client.WaitForJobAsync(jobId, phases.Limit(IdpPhases.StopJob), Relay(phases), token);
        }, cancellationToken);
    }

    /// <summary>
    /// Ask IDP to terminate the VM and wait for the job.
    /// </summary>
    internal async Task DeleteAsync(
        InstanceRef instance,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);

        phases = PhasesOf(phases, IdpInstanceOperations.Delete, instanceHandle, null);

        await EnsureConfiguredAsync(cancellationToken);

        await phases.RunAsync(IdpPhases.DeleteJob, null, async token =>
        {
            var jobId = await client.DeleteVmAsync(instanceHandle, token);

            await client.WaitForJobAsync(jobId, phases.Limit(IdpPhases.DeleteJob), Relay(phases), token);
        }, cancellationToken);
    }

    /// <summary>
    /// The instance's state, asked of IDP. A VM IDP does not know is unknown; one this operation
    /// created that IDP still reports as creating counts as stopped; a state IDP has not defined
    /// is a failure.
    /// </summary>
    internal async Task<InstanceState> ReadAsync(
        InstanceRef instance,
        bool createdBySelf,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);

        await EnsureConfiguredAsync(cancellationToken);

        var vm = await client.GetVmAsync(instanceHandle, cancellationToken);

        if (vm is null)
        {
            return InstanceState.Unknown;
        }

        // A VM this operation created and that IDP still reports as creating is read as stopped;
        // for any other caller it maps through KnownState as creating.
        if (vm.State == VmState.Creating && createdBySelf)
        {
            return InstanceState.Stopped;
        }

        // A state number outside 0 to 7 maps to no known state and reads as failed instead of
        // throwing.
        return KnownState(vm.State) ?? InstanceState.Failed;
    }

    /// <summary>IDP's VM state in the instance vocabulary; null for a state IDP has not defined.</summary>
    static InstanceState? KnownState(int state) => state switch
    {
        VmState.Creating => InstanceState.Creating,
        VmState.Running => InstanceState.Running,
        VmState.Stopped => InstanceState.Stopped,
        VmState.Starting => InstanceState.Starting,
        VmState.Stopping => InstanceState.Stopping,
        VmState.Terminating => InstanceState.Destroying,
        VmState.Terminated => InstanceState.Terminated,
        VmState.Error => InstanceState.Failed,
        _ => null,
    };

    /// <summary>IDP's VM state as the console spells it; null for a state IDP has not defined.</summary>
    static string? KnownStateName(int state) => state switch
    {
        VmState.Creating => "creating",
        VmState.Running => "running",
        VmState.Stopped => "stopped",
        VmState.Starting => "starting",
        VmState.Stopping => "stopping",
        VmState.Terminating => "terminating",
        VmState.Terminated => "terminated",
        VmState.Error => "error",
        _ => null,
    };

    /// <inheritdoc />
    public string DiscoveryId => Id;

    /// <inheritdoc />
    public async Task<IReadOnlyList<InstanceCandidate>> DiscoverInstanceCandidatesAsync(
        CancellationToken cancellationToken = default)
    {
        // Without an endpoint and a key the list is empty.
        if (!await IsConfiguredAsync(cancellationToken))
        {
            return [];
        }

        var vms = await client.ListVmsAsync(cancellationToken);

        var candidates = new List<InstanceCandidate>();

        // A deleted VM lingers in the list as terminated: it is not offered.
        candidates.AddRange(vms.Where(
            vm => vm.Id.Length > 0 && vm.State != VmState.Terminated).Select(vm => new InstanceCandidate(
                Id,
                vm.Id,
                string.IsNullOrWhiteSpace(vm.Name) ? vm.Id : vm.Name!,
                "agent-os",
                Id,
                VmDetail(vm),
                null)));

        return candidates;
    }

    /// <inheritdoc />
    public Task<DeviceProfile> BuildDeviceProfileAsync(
        InstanceCandidate candidate,
        string profileId,
        CancellationToken cancellationToken = default)
    {
        // The host is left empty and the port defaults to 26000; the adopted profile is always on,
        // and cloud provider 2 is fixed here.
        var profile = new DeviceProfile
        {
            Kind = "agent-os",
            Id = profileId,
            Name = candidate.Name,
            Description = candidate.Detail is { } detail
                ? $"IDP VM, adopted ({detail})"
                : "IDP VM, adopted",
            Icon = "server",
            Client = new AgentOSClientSpec(
                Host: "",
                Port: DefaultAgentOsPort),
            Provision = new IdpProvisionSpec(
                Lifecycle: Lifecycle.AlwaysOn,
                TimeoutMs: null,
                CloudProvider: 2),
        };

        return Task.FromResult(profile);
    }

    static string VmDetail(VmResponse vm)
    {
        // A state number with no known name is shown as "state" followed by the number, for
        // example "state 9".
        var state = KnownStateName(vm.State) ?? $"state {vm.State}";

        return string.IsNullOrWhiteSpace(vm.MachineType) ? $"IDP VM · {state}" : $"IDP VM · {vm.MachineType} · {state}";
    }

    /// <summary>
    /// IDP's own answer for a handle the provisioner minted. Null while the service can't be
    /// asked — configuration or transport alike.
    /// </summary>
    internal async Task<InstanceDetail?> InspectAsync(
        InstanceRef instance,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);

        // Missing configuration yields null instead of an exception, the same as a transport
        // failure that the boundary tolerates below.
        if (!await IsConfiguredAsync(cancellationToken))
        {
            return null;
        }

        VmResponse? vm;

        try
        {
            vm = await client.GetVmAsync(instanceHandle, cancellationToken);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            return null;
        }

        // A null VM from IDP is reported as gone with just the handle, unlike the null return,
        // which means IDP could not be asked.
        if (vm is null)
        {
            return new InstanceDetail("gone (404)", [new InstanceDetailField("VM id", instanceHandle)]);
        }

        return new InstanceDetail(
            Summary: $"IDP state {vm.State} · {vm.ReachableHost ?? "no address"}",
            Fields: DetailFields(vm));
    }

    static List<InstanceDetailField> DetailFields(VmResponse vm)
    {
        var fields = new List<InstanceDetailField>
        {
            new("IDP state (raw)", KnownStateName(vm.State) is { } name ? $"{vm.State} ({name})" : vm.State.ToString()),
            new("DNS hostname", vm.DnsHostname ?? "—"),
            new("IP address", vm.IpAddress ?? "—"),
            new("Dialling", $"{vm.ReachableHost ?? "—"} (DNS name preferred over IP)"),
            new("VM id", vm.Id),
        };

        AddIfSet(fields, "Name", vm.Name);
        AddIfSet(fields, "Machine type", vm.MachineType);
        AddIfSet(fields, "Zone", vm.Zone);
        AddIfSet(fields, "Image", vm.SourceImage);

        // The termination time is shown in the local time zone, to the minute.
        if (vm.ScheduledTerminationAt is { } terminationAt)
        {
            fields.Add(new InstanceDetailField("Auto-terminates", terminationAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
        }

        AddIfSet(fields, "Error", vm.ErrorMessage);

        return fields;
    }

    static void AddIfSet(List<InstanceDetailField> fields, string label, string? value)
    {
        if (value is { Length: > 0 })
        {
            fields.Add(new InstanceDetailField(label, value));
        }
    }

    /// <summary>The client spec for the VM's address, with its administrator login as secrets.</summary>
    static InstanceExport ExportOf(string host, int port, VmResponse vm)
    {
        var secrets = new List<InstanceSecret>();
        var username = NullIfEmpty(vm.AdminUsername);
        if (username is not null)
        {
            secrets.Add(new InstanceSecret(
                "username",
                username,
                "Administrator username for the VM."));
        }

        var password = NullIfEmpty(vm.Password);
        if (password is not null)
        {
            secrets.Add(new InstanceSecret(
                "password",
                password,
                "Administrator password for the VM."));
        }

        return new InstanceExport(
            [new AgentOSClientSpec(host, port)],
            secrets);
    }

    /// <summary>The port the read address will dial: the profile's own first.</summary>
    static int PortFor(ProvisionSpec spec) => Own(spec).Port ?? DefaultAgentOsPort;

    /// <summary>
    /// The key is read only when an endpoint exists, and a whitespace-only endpoint counts as
    /// missing.
    /// </summary>
    async Task<bool> IsConfiguredAsync(CancellationToken cancellationToken)
        => await HasEndpointAsync(cancellationToken)
           && await credentials.GetApiKeyAsync(cancellationToken) is { Length: > 0 };

    /// <summary>Throws unless both the endpoint and the API key are set.</summary>
    async Task EnsureConfiguredAsync(CancellationToken cancellationToken)
    {
        // The endpoint is checked first, so with both settings missing the endpoint message is the
        // one reported.
        if (!await HasEndpointAsync(cancellationToken))
        {
            throw new IdpApiException(NoBaseUrlMessage);
        }

        var key = await credentials.GetApiKeyAsync(cancellationToken);

        if (key is not { Length: > 0 })
        {
            throw new IdpApiException(NoApiKeyMessage);
        }
    }

    static IProgress<string> Relay(OperationPhases phases) => new Progress<string>(detail => phases.Detail(detail));

    /// <summary>
    /// Memory is shown in gigabytes with at most one decimal, for example 6144 MB is shown as 6 GB
    /// and 3584 MB as 3.5 GB.
    /// </summary>
    static string InstanceLabel(InstanceTypeInfo m) => $"{m.Name} · {m.VCpus} vCPU · {m.MemoryMb / (double)MegabytesPerGigabyte:0.#} GB";

    static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Host and port as one string: bracketed when it is an IPv6 literal, where a
    /// plain <c>host:port</c> would be ambiguous.
    /// </summary>
    static string HostPort(string host, int port)
        => IPAddress.TryParse(host, out var address) ? new IPEndPoint(address, port).ToString() : $"{host}:{port}";

    /// <summary>
    /// Dial until <paramref name="answers" /> accepts or the window closes, reporting the
    /// elapsed time each second, so a window spent dialling is never silent. A dial still
    /// running when the window closes is left behind.
    /// </summary>
    static async Task<bool> WaitForAnswerAsync(
        AgentOsProbe answers,
        string host,
        int port,
        TimeSpan within,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.UtcNow;
        var deadline = started + within;

        void Heartbeat()
            => progress?.Report(
                $"{HostPort(host, port)} — {(DateTimeOffset.UtcNow - started).TotalSeconds:0}s");

        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var dial = answers(host, port, cancellationToken);

            // The inner loop wakes at least once a second, whether or not the dial has finished,
            // so the heartbeat keeps going during a slow connect; the delay ignores the token so a
            // cancellation is seen through the dial itself or at the next pass of the outer loop.
            while (!dial.IsCompleted && DateTimeOffset.UtcNow < deadline)
            {
                await Task.WhenAny(dial, Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None));

                Heartbeat();
            }

            // The window closed with the dial still pending: it is not awaited, and the wait
            // reports no answer.
            if (!dial.IsCompleted)
            {
                return false;
            }

            // A dial that completed but answered false is a refusal, not a timeout, so the loop
            // dials again after a short pause as long as time remains.
            if (await dial)
            {
                return true;
            }

            // A refusal answers at once: wait before dialling again rather than in a hot
            // loop, reporting at the same cadence while waiting.
            var nextDial = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(2);

            // Stopping at the deadline as well keeps the pause from running past the window; with
            // two seconds between dials and a window of four, a VM gets about two dials.
            while (DateTimeOffset.UtcNow < nextDial && DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

                Heartbeat();
            }
        }

        return false;
    }

    /// <summary>IDP's own state vocabulary (see the console), spelled once.</summary>
    private static class VmState
    {
        public const int Creating = 0;
        public const int Running = 1;
        public const int Stopped = 2;
        public const int Starting = 3;
        public const int Stopping = 4;
        public const int Terminating = 5;
        public const int Terminated = 6;
        public const int Error = 7;
    }
}
