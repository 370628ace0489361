using BridaVan.Drivers;
using BridaVan.Drivers.Provisioning;
using BridaVan.DeviceManagement.Provisioning.Idp;

namespace BridaVan.DeviceManagement.Provisioning;

/// <summary>
/// Provisions an Android Emulator through the <b>IDP cloud backend</b>, reached with its own
/// API key. The backend spins the emulator up and publishes an address and port that the
/// AgentOS client then connects to.
///
/// <para>
/// The catalog for the "New emulator" form (machine types, source images) comes from the
/// backend's cloud options rather than being hard-coded here.
/// </para>
/// </summary>
public sealed class IdpProvisioner(
    IdpApiClient client,
    IIdpCredentials credentials,
    Func<string, int, TimeSpan, IProgress<string>?, CancellationToken, Task<bool>>? reachable = null) : IProvisioner
{
    /// <summary>
    /// This is a test seam: callers can pass a reachability check, and the real TCP dial is the
    /// default. It has the same signature as IsReachableAsync.
    /// </summary>
    private readonly Func<string, int, TimeSpan, IProgress<string>?, CancellationToken, Task<bool>> _reachable =
        reachable ?? IsReachableAsync;

    public string ProviderId => "idp";

    public ProviderCategory Category => ProviderCategory.Resource;

    /// <summary>
    /// Generous on purpose — a cold start can take a few minutes.
    /// </summary>
    private static readonly TimeSpan JobTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long to wait for the published agentos endpoint to actually accept connections before
    /// handing the handle back. The backend can publish the address a little before the endpoint
    /// is serving; probing here means the consumer connects on its first attempt instead of
    /// inheriting a refused connection.
    /// </summary>
    private static readonly TimeSpan DefaultAgentOsWait = TimeSpan.FromMinutes(6);

    private static readonly TimeSpan QuickAliveProbe = TimeSpan.FromSeconds(4);

    /// <summary>When this provider is configured (base URL + API key), asks the admin API for the
    /// VM and maps its reported state onto <see cref="MachineState"/>. Returns
    /// <see cref="MachineState.Unknown"/> when not configured or when the VM isn't answered for,
    /// so the caller defers rather than mistaking it for a terminated machine.</summary>
    public async Task<MachineState> ProbeAsync(ProvisionMachine machine, CancellationToken ct = default)
    {
        if (!await IsConfiguredAsync(ct)) return MachineState.Unknown;
        var vm = await client.GetVmAsync(machine.Handle, ct);
        if (vm == null) return MachineState.Unknown; // never answered — defer

        // KnownState sends TERMINATED to Terminated, so a terminated VM is reported as an
        // explicit end state rather than as "defer".
        var known = KnownState(vm.State);
        if (known.HasValue) return known.Value;

        // Unknown state — fall back to whether an address is published.
        return vm.ReachableHost != null ? MachineState.Running : MachineState.Stopped;
    }

    /// <summary>Live upstream view of the VM via the admin API — its census (state, address,
    /// machine type, zone, image, timestamps, error) — or null when it can't be reached.</summary>
    public async Task<MachineDetail?> InspectAsync(ProvisionMachine machine, CancellationToken ct = default)
    {
        if (!await IsConfiguredAsync(ct)) return null;
        VmResponse? vm;
        // Any exception becomes null, but cancellation is swallowed too. A cancelled inspect
        // therefore also reads as "could not query".
        try { vm = await client.GetVmAsync(machine.Handle, ct); }
        catch { return null; }   // fail soft — the UI shows "could not query" rather than crashing
        // A null response is shown as a 404. That is distinct from the null returned above, which
        // means the lookup itself failed.
        if (vm == null) return new MachineDetail("gone (404)", [new("VM id", machine.Handle)]);

        // `IpAddress` is the raw NIC IP; `ReachableHost` (DNS name preferred) is what we
        // actually dial — show both whenever they differ so "Dialling" is explained, not a mystery.
        var fields = new List<MachineField>
        {
            new("IDP state (raw)", KnownStateName(vm.State) is { } stateName ? $"{vm.State} ({stateName})" : vm.State.ToString()),
            new("DNS hostname", vm.DnsHostname ?? "—"),
            new("IP address", vm.IpAddress ?? "—"),
            new("Dialling", $"{vm.ReachableHost ?? "—"} (DNS name preferred over IP)"),
            new("VM id", vm.Id),
        };
        if (vm.Name is { Length: > 0 } name) fields.Add(new("Name", name));
        if (vm.MachineType is { Length: > 0 } machineType) fields.Add(new("Machine type", machineType));
        if (vm.Zone is { Length: > 0 } zone) fields.Add(new("Zone", zone));
        if (vm.SourceImage is { Length: > 0 } image) fields.Add(new("Image", image));
        if (vm.ScheduledTerminationAt is { } scheduled)
            fields.Add(new("Auto-terminates", scheduled.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
        if (vm.ErrorMessage is { Length: > 0 } error) fields.Add(new("Error", error));

        // The headline keeps the raw numeric state, so an unmapped code is still visible.
        return new MachineDetail($"IDP state {vm.State} · {vm.ReachableHost ?? "no address"}",
            fields);
    }

    /// <summary>IDP VM states as reported by the backend.</summary>
    /// <remarks>
    /// 0 = CREATING, 1 = RUNNING, 2 = STOPPED, 3 = STARTING, 4 = STOPPING, 5 = TERMINATING,
    /// 6 = TERMINATED, 7 = ERROR.
    /// </remarks>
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

    /// <summary>Maps the known IDP VM states onto <see cref="MachineState"/>; null = unmapped
    /// (the caller falls back to the address heuristic).</summary>
    private static MachineState? KnownState(int state) => state switch
    {
        VmState.Creating    => MachineState.Creating,
        VmState.Running     => MachineState.Running,
        VmState.Stopped     => MachineState.Stopped,
        VmState.Starting    => MachineState.Starting,
        VmState.Stopping    => MachineState.Stopping,
        VmState.Terminating => MachineState.Terminating,
        VmState.Terminated  => MachineState.Terminated,
        VmState.Error       => MachineState.Error,
        _ => null,
    };

    /// <summary>
    /// This is the display name for the raw state code. It is null for codes outside 0–7, and then
    /// the raw number is shown alone.
    /// </summary>
    private static string? KnownStateName(int state) => state switch
    {
        VmState.Creating    => "creating",
        VmState.Running     => "running",
        VmState.Stopped     => "stopped",
        VmState.Starting    => "starting",
        VmState.Stopping    => "stopping",
        VmState.Terminating => "terminating",
        VmState.Terminated  => "terminated",
        VmState.Error       => "error",
        _ => null,
    };

    private async Task<VmResponse?> WaitForVmAsync(
        string vmId,
        TimeSpan timeout,
        IProgress<ProvisionProgress>? progress,
        CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        // The loop polls every three seconds until an address appears. A null VM, meaning it is
        // not found yet, keeps polling instead of failing. Exceptions from GetVmAsync propagate.
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var vm = await client.GetVmAsync(vmId, ct);
            // The returned VM always has a non-null ReachableHost. StartAsync relies on this for
            // its null-forgiving uses.
            if (vm?.ReachableHost != null) return vm;
            progress?.Report(new ProvisionProgress("Waiting for network…"));
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
        throw new TimeoutException($"IDP VM '{vmId}' started but never published an address.");
    }

    private const int DefaultAgentOsPort = 26000;

    public bool Supports(TargetSpec target) => target.Type == TargetType.AndroidEmulator;

    /// <summary>
    /// Returning null means no handle is known before creation. The real handle is the VM id the
    /// create job reports.
    /// </summary>
    public string? ResolveHandle(ProvisionSpec spec) => null; // IDP picks the instance id

    public async Task<ProviderReadiness> CheckReadinessAsync(TargetSpec target, CancellationToken ct = default)
    {
        if (!Supports(target))
            return new ProviderReadiness(false, $"Unsupported target {target.Type}.");

        var hasBaseUrl = !string.IsNullOrWhiteSpace(credentials.BaseUrl);
        var hasKey = (await credentials.GetApiKeyAsync(ct)) is { Length: > 0 };
        if (hasBaseUrl && hasKey)
            return ProviderReadiness.Ready;

        var steps = new List<SetupStep>
        {
            new("IDP endpoint configured", hasBaseUrl,
                "The IDP API base URL ships with the app per environment (dev/prod). If it's missing, set BRIDAVAN_IDP_BASE_URL or the Idp:BaseUrl config key."),
            new("Add your IDP API key", hasKey,
                "Generate a key in the IDP web console under API Keys, then paste it into Settings → IDP (or set BRIDAVAN_IDP_API_KEY).",
                ConsoleUrl: credentials.ConsoleUrl, LinkLabel: "open IDP"),
        };
        // This message points at the API key even when only the base URL is missing. The per-step
        // list carries the accurate status.
        return new ProviderReadiness(false, "IDP needs an API key — add it in Settings → IDP.", steps);
    }

    /// <summary>
    /// The "New emulator" form: catalog pickers sourced from the backend's cloud options,
    /// with the first entry of each pre-selected so the form is immediately submittable. Without
    /// a base URL the options are empty; if the catalog can't be fetched, the groups are returned
    /// with empty values.
    /// </summary>
    public async Task<ProvisionOptions> DiscoverOptionsAsync(TargetSpec target, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(credentials.BaseUrl)) return ProvisionOptions.Empty;

        // Don't let a failed catalog fetch take the whole "New emulator" form down.
        IReadOnlyList<InstanceTypeInfo> machineTypes = [];
        IReadOnlyList<VmImageInfo> images = [];
        try
        {
            var cloud = await client.GetCloudOptionsAsync(ct: ct);
            machineTypes = cloud?.InstanceTypes ?? [];
            // Missing lists in the response count as an empty catalog.
            images = cloud?.Images ?? [];
        }
        catch { /* fall through with empty catalog — the user can still retry later */ }

        return new ProvisionOptions(
        [
            new OptionGroup("MachineType", "Machine type", OptionKind.Choice,
                machineTypes.Where(m => m.Name is not null)
                    .Select(m => new OptionValue(m.Name!, MachineLabel(m))).ToList(),
                DefaultValue: machineTypes.FirstOrDefault()?.Name),
            new OptionGroup("SourceImage", "Image", OptionKind.Choice,
                images.Where(i => i.Name is not null)
                    .Select(i => new OptionValue(i.Name!, i.Description ?? i.Name!)).ToList(),
                DefaultValue: images.FirstOrDefault()?.Name),
            new OptionGroup("DiskSizeGb", "Disk (GB)", OptionKind.Text, [], DefaultValue: "60", Required: false),
            new OptionGroup("TerminationMinutes", "Auto-terminate after (min)", OptionKind.Text, [], Required: false),
        ]);
    }

    /// <summary>
    /// IDP suggests no device profiles of its own; the result is always empty.
    /// </summary>
    public Task<IReadOnlyList<DeviceProfile>> SuggestDefaultsAsync(CancellationToken ct = default)
    {
        return Task.FromResult<IReadOnlyList<DeviceProfile>>([]);
    }

    /// <summary>
    /// Live-refreshes just the provider-specific catalogs (machine types + source images)
    /// shown by <see cref="DiscoverOptionsAsync"/> for the selected cloud.
    /// <paramref name="provider"/> is the selected cloud provider's wire value. Returns empty lists
    /// when nothing is configured or the fetch fails, so a caller's combos simply stay as they are.
    /// </summary>
    public async Task<(IReadOnlyList<InstanceTypeInfo> instanceTypes, IReadOnlyList<VmImageInfo> images)> GetCatalogAsync(
        int provider, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(credentials.BaseUrl))
            return ([], []);
        try
        {
            var cloud = await client.GetCloudOptionsAsync(provider, ct);
            return (cloud?.InstanceTypes ?? [], cloud?.Images ?? []);
        }
        catch
        {
            return ([], []);
        }
    }

    /// <summary>
    /// The provider's own VM presets, for the preset-grid selection UI. Empty when nothing is
    /// configured or the fetch fails — the catalog pickers in
    /// <see cref="DiscoverOptionsAsync"/> take over instead.
    /// </summary>
    public async Task<IReadOnlyList<VmPresetResponse>> ListPresetsAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(credentials.BaseUrl))
            return [];
        try { return await client.GetPresetsAsync(ct); }
        catch { return []; }
    }

    public async Task<ProvisionMachine> CreateAsync(
        ProvisionSpec spec,
        IProgress<ProvisionProgress>? progress = null,
        CancellationToken ct = default)
    {
        await EnsureConfiguredAsync(ct);
        progress?.Report(new ProvisionProgress("Creating VM…"));

        var request = new CreateVmRequest
        {
            CloudProvider = ParseInt(spec.Options.Get("CloudProvider")) ?? 0,
            MachineType = NullIfEmpty(spec.Options.Get("MachineType")),
            SourceImage = NullIfEmpty(spec.Options.Get("SourceImage")),
            DiskSizeGb = ParseInt(spec.Options.Get("DiskSizeGb")),
            TerminationMinutes = ParseInt(spec.Options.Get("TerminationMinutes")),
            PresetId = NullIfEmpty(spec.Options.Get("PresetId")),
            PresetName = NullIfEmpty(spec.Options.Get("PresetName")),
        };

        var submission = await client.CreateVmAsync(request, ct);
        // The create job's own progress text is discarded. Relay reports only the fixed phase line
        // for each update.
        var job = await client.WaitForJobAsync(submission, JobTimeout, Relay(progress, "Creating VM…"), ct);

        var vmId = job.VmInstanceId;
        // A job that completes without a VM id leaves nothing to start or terminate, so this is
        // treated as a failure.
        if (string.IsNullOrWhiteSpace(vmId))
            throw new IdpApiException("IDP create job finished without a VM id.");

        return new ProvisionMachine(ProviderId, vmId);
    }

    public async Task<ProvisionEndpoint> StartAsync(
        ProvisionMachine machine,
        ProvisionSpec spec,
        IProgress<ProvisionProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Start does not ask the backend to start the VM. It only waits for an address on the VM
        // that already exists.
        await EnsureConfiguredAsync(ct);
        progress?.Report(new ProvisionProgress("Waiting for AgentOS…"));

        // Wait for the published address first, then probe it until it actually accepts a
        // connection (bounded) — this is what makes the consumer's first connect succeed.
        var vm = await WaitForVmAsync(machine.Handle, JobTimeout, progress, ct);
        progress?.Report(new ProvisionProgress("Waiting for AgentOS…", $"{vm.ReachableHost}:{PortFor(spec)}"));
        // AgentOsWait accepts the same forms ParseDuration does. For example, "90" and "90s" both
        // mean 90 seconds, and "6m" means 6 minutes. An unparseable value falls back to the
        // six-minute default.
        var wait = ParseDuration(spec.Options.Get("AgentOsWait")) ?? DefaultAgentOsWait;
        var reachable = await _reachable(
            vm.ReachableHost!,
            PortFor(spec),
            wait,
            new Progress<string>(detail =>
                progress?.Report(new ProvisionProgress("Waiting for AgentOS…", detail))),
            ct);
        // The probe result only blocks the start when AllowUnreachableEndpoint is one of these
        // exact spellings. Any other value, or no value at all, returns the endpoint even when
        // nothing ever accepted a connection.
        if (!reachable && spec.Options.Get("AllowUnreachableEndpoint") is "false" or "False" or "no" or "0")
        {
            throw new TimeoutException(
                $"The IDP emulator never accepted a connection on {vm.ReachableHost}:{PortFor(spec)}. It may still be booting, the emulator image may not contain AgentOS on that port, or the backend may have published the wrong endpoint.");
        }

        return Endpoint(vm.ReachableHost!, spec);
    }

    public async Task StopAsync(ProvisionMachine machine, CancellationToken ct = default)
    {
        await EnsureConfiguredAsync(ct);
        var jobId = await client.StopVmAsync(machine.Handle, ct);
        await client.WaitForJobAsync(jobId, JobTimeout, ct: ct);
    }

    public async Task TerminateAsync(ProvisionMachine machine, CancellationToken ct = default)
    {
        await EnsureConfiguredAsync(ct);
        var jobId = await client.DeleteVmAsync(machine.Handle, ct);
        await client.WaitForJobAsync(jobId, JobTimeout, ct: ct);
    }

    private ProvisionEndpoint Endpoint(string host, ProvisionSpec spec) =>
        new(TargetSpec: null, Host: host, Port: PortFor(spec));

    /// <summary>
    /// Port is read fresh on every call, so the probe, error message and endpoint all use the same
    /// value. A non-numeric Port falls back to 26000.
    /// </summary>
    private static int PortFor(ProvisionSpec spec) =>
        ParseInt(spec.Options.Get("Port")) ?? DefaultAgentOsPort;

    /// <summary>
    /// This is the non-throwing twin of EnsureConfiguredAsync, used by the read-only paths that
    /// must degrade to Unknown or null.
    /// </summary>
    private async Task<bool> IsConfiguredAsync(CancellationToken ct) =>
        !string.IsNullOrWhiteSpace(credentials.BaseUrl)
        && await credentials.GetApiKeyAsync(ct) is { Length: > 0 };

    private async Task EnsureConfiguredAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(credentials.BaseUrl))
            throw new IdpApiException("IDP is not configured (missing base URL).");
        // A whitespace-only key passes this check, because only length is tested.
        if (await credentials.GetApiKeyAsync(ct) is not { Length: > 0 })
            throw new IdpApiException("IDP API key is not set — add it in Settings → IDP.");
    }

    /// <summary>Forwards each IDP job progress update to the orchestrator as the given phase line.</summary>
    private static IProgress<string> Relay(IProgress<ProvisionProgress>? outer, string phase) =>
        new Progress<string>(_ => outer?.Report(new ProvisionProgress(phase)));

    /// <summary>InstanceType names are the IDP-side machine slugs (e.g. <c>n2-standard-8</c>);
    /// the label adds the sizing so the popup reads at a glance.</summary>
    private static string MachineLabel(InstanceTypeInfo m) =>
        $"{m.Name} · {m.VCpus} vCPU · {m.MemoryMb / 1024.0:0.#} GB";

    private static int? ParseInt(string? s) =>
        int.TryParse(s, out var value) ? value : null;

    /// <summary>
    /// Parses a short timespan (<c>24h</c>, <c>45m</c>, <c>90s</c>), a plain number of seconds,
    /// or a .NET <see cref="TimeSpan"/> string. Null when unparseable.
    /// </summary>
    private static TimeSpan? ParseDuration(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // A bare integer is read as seconds before TimeSpan.TryParse sees it, so "90" is 90
        // seconds. Without this order, TimeSpan.TryParse would read "90" as 90 days.
        if (int.TryParse(s, out var seconds)) return TimeSpan.FromSeconds(seconds);
        // Strings with colons land here: "00:01:30" is 90 seconds. Suffixed forms like "45m" fail
        // this parse and drop to the suffix match below.
        if (TimeSpan.TryParse(s, out var ts)) return ts;
        // Only a single unit is recognised. "1h30m" fails the hours parse and the other suffixes,
        // so the result is null.
        return s.Trim().ToLowerInvariant() switch
        {
            var h when h.EndsWith('h') && int.TryParse(h[..^1], out var hours) => TimeSpan.FromHours(hours),
            var m when m.EndsWith('m') && int.TryParse(m[..^1], out var mins) => TimeSpan.FromMinutes(mins),
            var sec when sec.EndsWith('s') && int.TryParse(sec[..^1], out var secs) => TimeSpan.FromSeconds(secs),
            _ => null,
        };
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Readiness probe: tries a real TCP connect to the published endpoint until it succeeds
    /// or <paramref name="within"/> elapses, reporting the elapsed time while it waits.
    /// "The port is published" is not "an AgentOS answers there", so this returns false if
    /// nothing is ever listening. A successful connection is closed immediately.
    /// </summary>
    private static async Task<bool> IsReachableAsync(
        string host,
        int port,
        TimeSpan within,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var deadline = started + within;
        void Report()
        {
            if (progress is not null)
                progress.Report($"{host}:{port} — {(DateTime.UtcNow - started).TotalSeconds:0}s");
        }
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var dial = DialAsync(host, port, ct);
            // The dial is polled rather than awaited so progress keeps ticking while a connect
            // hangs. Each dial is capped at four seconds, so a black-holed host still yields
            // roughly one attempt every six seconds.
            while (!dial.IsCompleted)
            {
                await Task.WhenAny(dial, Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None));
                // Every dial (the one that succeeds included) reports elapsed time at least once,
                // on a one-second tick. The delay is not cancellable, but the dial itself observes
                // ct, so cancellation still ends this loop.
                Report();
            }
            // The dial has already completed here, so this await only unwraps its result. If
            // cancellation stopped it, the OperationCanceledException rethrown by DialAsync
            // surfaces from this line.
            if (await dial) return true;

            // Back off between dials, still reporting so the user sees it isn't stuck.
            var nextDial = DateTime.UtcNow + TimeSpan.FromSeconds(2);
            // The pause is two seconds, cut short by the overall deadline. Without that second
            // check, a wait could overrun the deadline by up to one more second of delay.
            while (DateTime.UtcNow < nextDial && DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                Report();
            }
        }
        // This is reached only when the deadline passed with no successful connect. A zero or
        // negative wait makes no dial at all and returns false straight away.
        return false;
    }

    /// <summary>Smoke test: can anything connect to <paramref name="host"/>:<paramref name="port"/> right now.</summary>
    private static async Task<bool> DialAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attempt.CancelAfter(TimeSpan.FromSeconds(4));
            await tcp.ConnectAsync(host, port, attempt.Token);
            return tcp.Connected;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Refused connections, DNS failures and per-attempt timeouts all return false, so the
            // outer loop just retries.
            return false;
        }
    }
}
