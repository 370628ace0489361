using System.Text.Json;
using BridaVan.Devices.Declarations;
using static BridaVan.Devices.Declarations.DeviceRef;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Setup;
using BridaVan.Devices.Setup.Ios;

namespace BridaVan.Devices.Materialization.IosSimulator;

/// <summary>
/// Provisions iOS Simulators with <c>xcrun simctl</c> and reconstructs one simulator as
/// an object. A simulator provisioner provisions a system's devices, not the system itself,
/// so what arrives here is the <c>ios</c> membership binding on the command line.
/// </summary>
/// <remarks>
/// The provisioner is stateless: it holds the process runner, the cached catalogue
/// and the two tooling setups, and nothing per-instance. Everything that belongs to
/// one simulator — name, lifecycle, window, name-relative operations — is on
/// <see cref="IosSimulatorInstance"/>, and the framework asks that member through
/// <see cref="IProvisioner.Reconstruct"/> whenever the running list is rebuilt, so
/// one simulator means one object for as long as it lives.
/// </remarks>
public sealed partial class IosSimulatorProvisioner : IProvisioner, IInstanceDiscovery
{
    internal const string DefaultSimName = "bridavan-ios";

    private const string SimNameOption = "SimName";

    private const string XcrunTool = "xcrun";

    private const string SimctlTool = "simctl";

    private const string BootedState = "Booted";

    private const string DevicesKey = "devices";

    /// <summary>
    /// The device type a create uses when the profile names none — the newest
    /// iPhone as simctl labels it.
    /// </summary>
    public const string DefaultDeviceType = "iPhone 15";

    /// <summary>The identifier this provisioner is registered and discovered under.</summary>
    public const string Id = "ios";

    private readonly IProcessRunner _run;

    /// <summary>
    /// Turns one Xcode tool name into its configured absolute path. Injectable for tests;
    /// the default resolves through <see cref="Xcrun"/> on demand, never at startup.
    /// </summary>
    private readonly Func<string, string?> _resolveTool;

    private IReadOnlyList<IosDeviceType>? _cachedDeviceTypes;

    private IReadOnlyList<IosRuntime>? _cachedRuntimes;

    private readonly SemaphoreSlim _catalogGate = new(1, 1);

    private readonly XcodeSetup? _xcode;

    private readonly IdbCompanionSetup? _idbCompanion;

    /// <summary>Creates a provisioner, optionally with an injected runner for tests.</summary>
    /// <param name="runner">The process runner. Defaults to <see cref="RealProcessRunner"/>.</param>
    /// <param name="resolveTool">
    /// The Xcode-tool resolution. Defaults to the configured-or-PATH <see cref="Xcrun"/> lookup;
    /// tests pass a stub so the catalogue commands run through the injected runner.
    /// </param>
    /// <param name="xcode">The Xcode setup probe, or null when nothing supervises iOS.</param>
    /// <param name="idbCompanion">The idb_companion setup probe, or null when nothing supervises iOS.</param>
    public IosSimulatorProvisioner(
        IProcessRunner? runner = null,
        Func<string, string?>? resolveTool = null,
        XcodeSetup? xcode = null,
        IdbCompanionSetup? idbCompanion = null)
    {
        _run = runner ?? new RealProcessRunner();
        // A custom resolver replaces the default lookup entirely, so it alone decides whether
        // xcrun is found; a null answer makes every simctl call throw ToolMissingException.
        _resolveTool = resolveTool ?? ResolveXcodeTool;
        _xcode = xcode;
        _idbCompanion = idbCompanion;
    }

    /// <inheritdoc/>
    public string ProviderId => Id;

    /// <inheritdoc/>
    public ProviderCategory Category => ProviderCategory.Driving;

    /// <summary>
    /// Supports single iOS devices only. Simulator farms and physical installs arrive in later slices.
    /// </summary>
    public bool Supports(TargetSpec target) => target is
    {
        Type: TargetType.Device,
        Platform: Platform.Ios,
        Form: FormFactor.Single,
    };

    /// <inheritdoc/>
    /// <remarks>
    /// Pure — the simulator is created on first Start, not here, so importing a profile builds no
    /// object. The handle is <see cref="IosProvisionSpec.SimName"/> when concrete; otherwise the
    /// default name, which is what a launch-time create is sent by.
    /// </remarks>
    public IInstance Resolve(ProvisionSpec spec, ProfileRef profile)
    {
        var own = Own(spec);
        // A null device type marks a profile whose simulator is created lazily under the default
        // name, which is why it counts as editor-made rather than profile-made.
        var createdBy = own.DeviceType is null ? CreatedBy.Editor : CreatedBy.Profile;
        return new IosSimulatorInstance(
            this,
            spec,
            DeviceRef.ForInstance(profile, Id, HandleOf(own)),
            createdBy);
    }

    /// <inheritdoc/>
    /// <remarks>Bind only: a lease is what every later operation travels on, and it names the binding.</remarks>
    public IInstance Reconstruct(ProvisionLease lease) => new IosSimulatorInstance(this, lease);

    /// <summary>
    /// Where the simulator's reference is left while lazy provisioning still carries a null
    /// device type — the default name, which is what the launch-time create
    /// is handed.
    /// </summary>
    private static string HandleOf(IosProvisionSpec spec)
        => spec.SimName.Length > 0 ? spec.SimName : DefaultSimName;

    /// <summary>
    /// The concrete spec this provisioner was handed. The framework only routes a membership to the
    /// provisioner its spec resolved to, so a foreign type here is a programming error, not data.
    /// </summary>
    private static IosProvisionSpec Own(ProvisionSpec spec)
        => spec as IosProvisionSpec
            ?? throw new ArgumentException(
                $"{nameof(IosSimulatorProvisioner)} was handed a {spec.GetType().Name}.",
                nameof(spec));

    /// <summary>Xcode and idb_companion for the named simulator.</summary>
    /// <remarks>
    /// The spec is taken for agreement with <see cref="IProvisioner.Needs"/>; an iOS simulator is
    /// reached through these for every handle.
    /// </remarks>
    public IReadOnlyList<ISetup> Needs(ProvisionSpec spec)
    {
        var result = new List<ISetup>();
        // Null setups are dropped, so a provisioner built without supervision reports no needs
        // rather than null entries.
        result.AddRange(new ISetup?[] { _xcode, _idbCompanion }.OfType<ISetup>());
        return result;
    }

    /// <inheritdoc/>
    /// <remarks>Xcode only — companion needs a booted simulator, so it cannot answer "can this be discovered".</remarks>
    IReadOnlyList<ISetup> IInstanceDiscovery.Needs => _xcode is { } xcode ? [xcode] : [];

    // An object that asks this provisioner to act on an instance that is not its own owes it an
    // argument that says what was wrong — never a bare null-reference or cast failure.
    private static string IdOf(InstanceRef instance)
    {
        // The check compares provisioner ids only; the returned instance id is then used as the
        // simulator's name in every simctl lookup.
        if (instance.Provisioner != Id)
            throw new ArgumentException(
                $"{instance.Value} belongs to the {instance.Provisioner} provisioner, not {Id}.",
                nameof(instance));
        return instance.InstanceId;
    }

    private static InstanceExport ExportOf(string udid) => new(
        new[] { (ClientSpec)new IosClientSpec(udid) },
        Array.Empty<InstanceSecret>());

    private static OperationPhases PhasesOf(
        OperationPhases? phases,
        InstanceOperation operation,
        string name,
        ProvisionSpec? spec)
        => phases ?? new OperationPhases(
            Id,
            $"'{name}'",
            operation,
            spec?.TimeoutMs);

    /// <inheritdoc/>
    public async Task<ProvisionOptions> DiscoverOptionsAsync(
        TargetSpec target,
        CancellationToken cancellationToken = default)
    {
        var deviceTypes = await ListDeviceTypesAsync(cancellationToken: cancellationToken);
        var runtimes = await ListRuntimesAsync(cancellationToken: cancellationToken);

        var groups = new List<OptionGroup>
        {
            new(
                SimNameOption,
                "Simulator name",
                OptionKind.Text,
                Array.Empty<OptionValue>(),
                DefaultSimName,
                true),
        };

        groups.Add(
            new OptionGroup(
                "DeviceType",
                "Device",
                OptionKind.Choice,
                deviceTypes.Select(d => new OptionValue(d.Identifier, d.Name, true)).ToList(),
                deviceTypes.FirstOrDefault(d => d.Name == DefaultDeviceType)?.Identifier
                    ?? deviceTypes.FirstOrDefault()?.Identifier,
                true));

        groups.Add(
            new OptionGroup(
                "Runtime",
                "iOS version",
                OptionKind.Choice,
                runtimes.Select(r => new OptionValue(r.Identifier, r.Name, true)).ToList(),
                runtimes.FirstOrDefault()?.Identifier,
                false));

        return new ProvisionOptions(groups);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<DeviceProfile>> SuggestDefaultsAsync(
        CancellationToken cancellationToken = default)
    {
        // Off macOS there is no simctl, so no default profile is suggested.
        if (!OperatingSystem.IsMacOS())
            return Task.FromResult<IReadOnlyList<DeviceProfile>>(Array.Empty<DeviceProfile>());

        var ios = new DeviceProfile
        {
            Kind = Id,
            Id = "ios-simulator",
            Name = "iOS Simulator",
            Description = "Local simulator, created on first Start",
            Icon = "smartphone",
            Client = new IosClientSpec(),
            Provision = new IosProvisionSpec(
                Lifecycle.Persistent,
                null,
                DefaultSimName,
                DefaultDeviceType,
                null,
                false),
        };
        return Task.FromResult<IReadOnlyList<DeviceProfile>>([ios]);
    }

    // === Simulator lifecycle: the instance's behaviors ==============================
    // Each method below is the work an IosSimulatorInstance does, named operation by
    // operation in a file beside the provisioner. The provisioner holds the mechanism
    // — the simctl mapping, the device query, the catalogue — and no lifecycle state;
    // the object holds the handle and enters the phases.

    /// <summary>
    /// Creates the named simulator if none already exists under that name, or recreates it when
    /// the spec's create policy requires a fresh device.
    /// </summary>
    /// <remarks>
    /// Called from <c>IosSimulatorInstance.StartAsync</c> the first time a simulator is brought
    /// up. Only the named simulator is created,
    /// never another one that happens to be booted.
    /// </remarks>
    internal async Task<string> CreateAsync(
        ProvisionSpec spec,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var own = Own(spec);
        var name = HandleOf(own);
        phases = PhasesOf(phases, IosSimulatorInstanceOperations.Create, name, spec);

        var deviceType = own.DeviceType ?? DefaultDeviceType;
        var runtime = own.Runtime;
        var fresh = spec.Lifecycle.OnConnect == CreatePolicy.CreateFresh;

        // Looking up before creating is what stops a second simulator with the same name;
        // FindDeviceAsync throws when the listing fails instead of answering "not found".
        var existing = await FindDeviceAsync(name, cancellationToken);
        if (existing is not null)
        {
            // Without the fresh policy an existing simulator is reused as it stands, whatever its
            // device type or runtime.
            if (!fresh)
                return name;

            // The old simulator is shut down before it is deleted, and both are addressed by UDID
            // because several devices may share the name.
            await ShutdownAsync(existing.Udid, name, cancellationToken);
            await RemoveAsync(existing.Udid, name, cancellationToken);
        }

        var args = new List<string> { "create", name, deviceType };
        // The runtime argument is positional and optional in simctl create, so it is appended only
        // when the spec names one.
        if (!string.IsNullOrWhiteSpace(runtime))
            args.Add(runtime);

        var result = await phases.RunAsync(
            IosSimulatorPhases.Create,
            $"simulator {name}",
            token => RunSimctlAsync(args, token, phases.Limit(IosSimulatorPhases.Create)),
            cancellationToken);

        if (!result.Ok)
        {
            // Prefers stderr for the detail and falls back to stdout when stderr is blank.
            var detail = result.Stderr.Trim() is { Length: > 0 } e ? e : result.Stdout.Trim();

            throw new ToolFailedException(
                Id,
                SimctlTool,
                result.ExitCode,
                $"Couldn't create the iOS simulator '{name}' (device '{deviceType}'" +
                (string.IsNullOrWhiteSpace(runtime) ? "" : $", runtime '{runtime}'") +
                "). If you just updated Xcode or its command-line tools, re-open the editor so the device and runtime lists refresh, then try again.",
                $"simctl: {detail}");
        }

        return name;
    }

    /// <summary>
    /// Boots the simulator and, unless the spec is headless, surfaces its window; returns the
    /// launch description.
    /// </summary>
    /// <remarks>
    /// Called from <c>IosSimulatorInstance.StartAsync</c> once
    /// the instance is known to have the simulator available. An already-booted
    /// simulator is returned as-is, so starting twice is harmless.
    /// </remarks>
    internal async Task<InstanceExport> StartAsync(
        InstanceRef instance,
        ProvisionSpec spec,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var name = IdOf(instance);
        phases = PhasesOf(phases, IosSimulatorInstanceOperations.Start, name, spec);

        var device = await FindDeviceAsync(name, cancellationToken)
            ?? throw new InvalidOperationException(
                $"iOS simulator '{name}' isn't available — it may have " +
                "been deleted, or its runtime removed by an Xcode update. " +
                "Try Start again to recreate it.");

        // Returning early here makes Start idempotent: a second Start on a booted simulator does
        // not boot again or reopen the window.
        if (IsBooted(device.State))
            return ExportOf(device.Udid);

        phases.Enter(IosSimulatorPhases.Boot, $"simulator {name}");
        // The deadline is taken before boot runs, so the boot command and the polling that follows
        // share one limit.
        var deadline = DateTimeOffset.UtcNow + phases.Limit(IosSimulatorPhases.Boot);
        var boot = await RunSimctlAsync(["boot", device.Udid], cancellationToken);

        // A failed boot is tolerated when the simulator is already booting or running, as when a
        // concurrent Start got there first; any other state is an error.
        if (!boot.Ok && await StateOfAsync(name, cancellationToken)
            is not (InstanceState.Starting or InstanceState.Running))
            throw new ToolFailedException(
                Id,
                SimctlTool,
                boot.ExitCode,
                $"Couldn't boot the iOS simulator '{name}'. Open Simulator.app to see why, then try again.",
                boot.Stderr);

        // Booting is polled, not awaited, because a simctl boot can return before the device
        // reports Booted; each round re-lists every device, BootSettleDelay (1.5 s) apart.
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var current = await FindDeviceAsync(name, cancellationToken);
            if (current is { State: BootedState })
            {
                // Reports the UDID from the first lookup; the name is matched by FindDeviceAsync
                // each round, so the same named device is the one being awaited.
                phases.Report(new ProvisionProgress("Ready", device.Udid));

                // A headless simulator's work happens over the agent
                // connection; showing its window too would be the same machine drawn twice.
                if (!Own(spec).Headless)
                    await ShowWindowAsync(cancellationToken);

                return ExportOf(device.Udid);
            }

            await Task.Delay(BootSettleDelay, cancellationToken);
        }

        throw phases.TimedOut(IosSimulatorPhases.Boot);
    }

    private async Task ShowWindowAsync(CancellationToken cancellationToken)
    {
        foreach (var app in SimulatorWindowApps)
        {
            // Showing the window is best effort: a failure to open any app never fails the Start
            // that booted the simulator.
            try
            {
                var shown = await _run.RunAsync(
                    "/usr/bin/open",
                    ["-b", app],
                    timeout: TimeSpan.FromSeconds(10),
                    cancellationToken: cancellationToken);

                if (shown.Ok)
                    break;
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // try the next identifier or continue without showing the window
            }
        }
    }

    /// <summary>
    /// Shuts the simulator down without deleting it, so its state can be restarted later.
    /// </summary>
    /// <remarks>Called from <c>IosSimulatorInstance.StopAsync</c>.</remarks>
    internal async Task StopAsync(
        InstanceRef instance,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);
        phases = PhasesOf(phases, IosSimulatorInstanceOperations.Stop, instanceHandle, null);

        await phases.RunAsync(
            IosSimulatorPhases.Shutdown,
            $"simulator {instanceHandle}",
            async token =>
            {
                // Resolved to a UDID inside the phase so the lookup counts against the shutdown
                // limit and cancellation.
                var name = await UdidOrNameAsync(instanceHandle, token);
                await ShutdownAsync(
                    name,
                    instanceHandle,
                    token,
                    phases.Limit(IosSimulatorPhases.Shutdown));
            },
            cancellationToken);
    }

    /// <summary>
    /// Deletes the simulator and any state it has accumulated.
    /// </summary>
    /// <remarks>Called from <c>IosSimulatorInstance.DeleteAsync</c>.</remarks>
    internal async Task DeleteAsync(
        InstanceRef instance,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);
        phases = PhasesOf(phases, IosSimulatorInstanceOperations.Delete, instanceHandle, null);

        await phases.RunAsync(
            IosSimulatorPhases.Delete,
            $"simulator {instanceHandle}",
            async token =>
            {
                // Deleting by UDID targets the one available device among any same-named ones; the
                // name is kept as a fallback when it no longer lists.
                var name = await UdidOrNameAsync(instanceHandle, token);
                await RemoveAsync(
                    name,
                    instanceHandle,
                    token,
                    phases.Limit(IosSimulatorPhases.Delete));
            },
            cancellationToken);
    }

    /// <summary>
    /// The UDID of the named simulator, or the name itself when the
    /// simulator is no longer registered.
    /// </summary>
    /// <remarks>Passing the friendly name to a verb that needs a unique identifier fails.</remarks>
    private async Task<string> UdidOrNameAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            var device = await FindDeviceAsync(name, cancellationToken);
            return device?.Udid ?? name;
        }
        catch (ToolFailedException)
        {
            return name;
        }
    }

    /// <summary>
    /// Gives the simulator a new name.
    /// </summary>
    internal async Task RenameAsync(
        InstanceRef instance,
        string newName,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);

        // Renaming to the same name, compared case-sensitively, is a no-op and runs no simctl
        // command.
        if (string.Equals(instanceHandle, newName, StringComparison.Ordinal))
            return;

        var udid = await UdidOrNameAsync(instanceHandle, cancellationToken);
        var rename = await RunSimctlAsync(
            ["rename", udid, newName],
            cancellationToken);
        if (!rename.Ok)
            throw new ToolFailedException(
                Id,
                SimctlTool,
                rename.ExitCode,
                $"Couldn't rename the iOS simulator '{instanceHandle}' to '{newName}'. " +
                "Check that no other simulator has that name, then try again.",
                rename.Stderr);
    }

    /// <summary>
    /// Reports whether the simulator is available, booting, booted or shutdown.
    /// </summary>
    /// <remarks>Called from <c>IosSimulatorInstance.ReadAsync</c>.</remarks>
    internal async Task<InstanceState> ReadAsync(
        InstanceRef instance,
        CancellationToken cancellationToken = default)
        => await StateOfAsync(IdOf(instance), cancellationToken);

    private async Task<InstanceState> StateOfAsync(string name, CancellationToken cancellationToken)
    {
        var device = await FindDeviceAsync(name, cancellationToken);
        return device is null ? InstanceState.Missing : StateOf(device.State);
    }

    /// <summary>Maps simctl's state label onto the contract's lifecycle.</summary>
    internal static InstanceState StateOf(string simctlState)
    {
        if (IsBooted(simctlState))
            return InstanceState.Running;

        if (string.Equals(simctlState, "Booting", StringComparison.OrdinalIgnoreCase))
            return InstanceState.Starting;

        if (string.Equals(simctlState, "Shutting Down", StringComparison.OrdinalIgnoreCase))
            return InstanceState.Stopping;

        if (string.Equals(simctlState, "Creating", StringComparison.OrdinalIgnoreCase))
            return InstanceState.Provisioning;

        // Any label not recognised above, "Shutdown" included, reads as Stopped.
        return InstanceState.Stopped;
    }

    private async Task ShutdownAsync(
        string device,
        string name,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        var result = await RunSimctlAsync(["shutdown", device], cancellationToken, timeout);

        // A failed shutdown still counts as success when the device is already gone or stopped, so
        // stopping twice is harmless.
        if (!result.Ok && await StateOfAsync(name, cancellationToken)
            is InstanceState.Missing or InstanceState.Stopped)
            return;

        if (result.Ok)
            return;

        throw new ToolFailedException(
            Id,
            SimctlTool,
            result.ExitCode,
            $"Couldn't shut down the iOS simulator '{name}'. Quit Simulator.app, then try again.",
            result.Stderr);
    }

    private async Task RemoveAsync(
        string device,
        string name,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        var result = await RunSimctlAsync(["delete", device], cancellationToken, timeout);

        // A failed delete still counts as success when the name no longer lists, so deleting twice
        // is harmless.
        if (!result.Ok && await StateOfAsync(name, cancellationToken) is InstanceState.Missing)
            return;

        if (result.Ok)
            return;

        throw new ToolFailedException(
            Id,
            SimctlTool,
            result.ExitCode,
            $"Couldn't delete the iOS simulator '{name}'. Quit Simulator.app, then try again.",
            result.Stderr);
    }

    // === Discovering on the target ====================================
    /// <summary>The iOS provisioner announces itself to the "discover on this computer" bag too — an iOS simulator lives here.</summary>
    public string DiscoveryId => Id;

    /// <inheritdoc/>
    public async Task<IReadOnlyList<InstanceCandidate>> DiscoverInstanceCandidatesAsync(
        CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsMacOS())
            return Array.Empty<InstanceCandidate>();

        try
        {
            var json = await ListDevicesJsonAsync(cancellationToken);
            var result = new List<InstanceCandidate>();
            result.AddRange(ParseSimulators(json)
                .DistinctBy(s => s.Name, StringComparer.Ordinal)
                .Select(s => new InstanceCandidate(
                    Id,
                    s.Name,
                    s.Name,
                    Id,
                    Id,
                    $"iOS simulator · {s.Runtime} · " + (IsBooted(s.State) ? "booted" : "shut down"))));

            return result;
        }
        catch (ToolMissingException)
        {
            // Xcode isn't installed: no candidates, and the setup probe reports it separately.
            return Array.Empty<InstanceCandidate>();
        }
    }

    /// <summary>Builds a profile that adopts a simulator found on this Mac.</summary>
    public Task<DeviceProfile> BuildDeviceProfileAsync(
        InstanceCandidate candidate,
        string profileId,
        CancellationToken cancellationToken = default)
    {
        var profile = new DeviceProfile
        {
            Kind = Id,
            Id = profileId,
            Name = candidate.Name,
            Description = "iOS simulator, adopted from this Mac",
            Icon = "smartphone",
            Client = new IosClientSpec(),
            Provision = new IosProvisionSpec(
                Lifecycle.AlwaysOn,
                null,
                candidate.Handle,
                null,
                null,
                false),
        };

        return Task.FromResult(profile);
    }

    private static bool IsBooted(string state)
        => string.Equals(state, BootedState, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads every simulator <c>simctl list devices --json</c> names, across all runtimes.
    /// </summary>
    /// <remarks>
    /// The listing is keyed by runtime identifier, and a simulator whose runtime has been removed
    /// is still named there but reads as unavailable, so those are left out. A payload that does
    /// not read as the expected shape yields nothing rather than an error.
    /// </remarks>
    internal static IReadOnlyList<ListedSimulator> ParseSimulators(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty(DevicesKey, out var devices) ||
                devices.ValueKind != JsonValueKind.Object)
                return Array.Empty<ListedSimulator>();

            var simulators = new List<ListedSimulator>();
            foreach (var runtime in devices
                .EnumerateObject()
                .Where(r =>
                    r.Value.ValueKind == JsonValueKind.Array
                    && r.Name.Contains(IosRuntimeMark, StringComparison.Ordinal)))
            {
                simulators.AddRange(
                    from d in runtime.Value.EnumerateArray()
                    where !d.TryGetProperty("isAvailable", out var available)
                          || available.ValueKind != JsonValueKind.False
                    select new ListedSimulator(Str(d, "name"), RuntimeLabel(runtime.Name), Str(d, "state"))
                    into simulator
                    where simulator.Name.Length > 0
                    select simulator);
            }

            return simulators;
        }
        catch (JsonException)
        {
            return Array.Empty<ListedSimulator>();
        }
    }

    /// <summary>
    /// A readable label for a runtime key: <c>com.apple.CoreSimulator.SimRuntime.iOS-26-2</c>
    /// becomes <c>iOS 26.2</c>.
    /// </summary>
    internal static string RuntimeLabel(string runtimeKey)
    {
        // With no dot the whole key is the tail, and with no dash the tail is returned unchanged:
        // "iOS-17-0" becomes "iOS 17.0".
        var tail = runtimeKey[(runtimeKey.LastIndexOf('.') + 1)..];
        var dash = tail.IndexOf('-');
        return dash < 0 ? tail : $"{tail[..dash]} {tail[(dash + 1)..].Replace('-', '.')}";
    }

    // === Catalogue verbs of this provisioner ==============================

    /// <summary>
    /// The device types this Mac's Xcode offers, phones and tablets.
    /// </summary>
    /// <remarks>
    /// Asked live of simctl — the same answer the iOS profile dialog renders from.
    /// </remarks>
    public async Task<IReadOnlyList<IosDeviceType>> ListDeviceTypesAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // Checked once without the gate for the cached fast path and again inside it, so
        // concurrent callers run simctl only once.
        if (!forceRefresh && _cachedDeviceTypes is not null)
            return _cachedDeviceTypes;

        await _catalogGate.WaitAsync(cancellationToken);
        try
        {
            if (!forceRefresh && _cachedDeviceTypes is not null)
                return _cachedDeviceTypes;

            if (ResolveToolPath(XcrunTool) is not null)
            {
                try
                {
                    var result = await RunSimctlAsync(["list", "-j", "devicetypes"], cancellationToken);
                    var types = ParseDeviceTypes(result.Stdout);
                    // An empty parse is not cached, so the next call asks simctl again instead of
                    // keeping the curated list.
                    if (types.Count > 0)
                        return _cachedDeviceTypes = types;
                }
                catch (Exception ex) when (Boundary.Tolerates(ex))
                {
                    // fall through to the curated list
                }
            }

            // The curated list is returned but never cached, so a later call retries the live
            // query.
            return CuratedDeviceTypes;
        }
        finally
        {
            _catalogGate.Release();
        }
    }

    /// <summary>
    /// Curated fallback catalogue when simulator metadata cannot be queried.
    /// </summary>
    private static readonly IReadOnlyList<IosDeviceType> CuratedDeviceTypes =
    [
        new("iPhone 15 Pro", "iPhone 15 Pro", "iPhone"),
        new("iPhone 15", "iPhone 15", "iPhone"),
        new("iPhone SE (3rd generation)", "iPhone SE (3rd gen)", "iPhone"),
        new("iPad Pro (11-inch) (4th generation)", "iPad Pro 11\"", "iPad"),
    ];

    /// <summary>
    /// The iOS versions this Mac's Xcode can install simulators for, newest first.
    /// </summary>
    public async Task<IReadOnlyList<IosRuntime>> ListRuntimesAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        if (!forceRefresh && _cachedRuntimes is not null)
            return _cachedRuntimes;

        // Device types and runtimes share one gate, so the two catalogue queries never run simctl
        // at the same time.
        await _catalogGate.WaitAsync(cancellationToken);
        try
        {
            if (!forceRefresh && _cachedRuntimes is not null)
                return _cachedRuntimes;

            if (ResolveToolPath(XcrunTool) is not null)
            {
                try
                {
                    var result = await RunSimctlAsync(["list", "-j", "runtimes"], cancellationToken);
                    var runtimes = ParseRuntimes(result.Stdout);
                    if (runtimes.Count > 0)
                        return _cachedRuntimes = runtimes;
                }
                catch (Exception ex) when (Boundary.Tolerates(ex))
                {
                    // fall through to the empty list
                }
            }

            // Unlike device types there is no curated fallback: with no runtimes the Runtime
            // choice is empty and a create leaves the runtime to simctl.
            return Array.Empty<IosRuntime>();
        }
        finally
        {
            _catalogGate.Release();
        }
    }

    /// <summary>
    /// Reads the device-type half of <c>simctl list -j</c>. A payload that does not read as
    /// the expected shape yields an empty list rather than an error.
    /// </summary>
    internal static IReadOnlyList<IosDeviceType> ParseDeviceTypes(string json)
    {
        var types = new List<IosDeviceType>();

        foreach (var element in ArrayOf(json, "devicetypes"))
        {
            var name = Str(element, "name");
            var identifier = Str(element, "identifier");
            if (name.Length == 0 || identifier.Length == 0)
                continue;

            var type = new IosDeviceType(identifier, name, Str(element, "productFamily"));
            if (type.IsPhoneOrTablet)
                types.Add(type);
        }

        return types;
    }

    /// <summary>Reads the runtime half of <c>simctl list -j</c>, keeping only installed iOS ones.</summary>
    /// <remarks>
    /// Apple also ships tvOS, watchOS and visionOS runtimes; an iOS test against any of those is a
    /// mistake this provider would otherwise let through.
    /// </remarks>
    internal static IReadOnlyList<IosRuntime> ParseRuntimes(string json)
    {
        var runtimes = new List<IosRuntime>();

        foreach (var element in ArrayOf(json, "runtimes"))
        {
            if (!element.TryGetProperty("isAvailable", out var available)
                || available.ValueKind != JsonValueKind.True)
                continue;

            var identifier = Str(element, "identifier");
            if (identifier.Length == 0 || !identifier.Contains("iOS", StringComparison.OrdinalIgnoreCase))
                continue;

            var name = Str(element, "name");
            runtimes.Add(new IosRuntime(identifier, name.Length > 0 ? name : identifier, Str(element, "version")));
        }

        return runtimes;
    }

    private static IReadOnlyList<JsonElement> ArrayOf(string json, string property)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<JsonElement>();

        // Malformed JSON throws JsonException here and is not caught, unlike ParseSimulators; in
        // the catalogue verbs it falls to the Boundary.Tolerates catch.
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty(property, out var array) ||
            array.ValueKind != JsonValueKind.Array)
            return Array.Empty<JsonElement>();

        // Elements are cloned because they would be invalid once the document is disposed on
        // return.
        return array.EnumerateArray().Select(e => e.Clone()).ToList();
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

    /// <summary>
    /// The full <c>devices</c> payload from <c>simctl</c>, or a typed failure when it cannot be
    /// read. <see cref="FindDeviceAsync"/> lists before the sim exists, so a failed listing is a
    /// real failure — not grounds to create a duplicate.
    /// </summary>
    private async Task<string> ListDevicesJsonAsync(CancellationToken cancellationToken)
    {
        var result = await RunSimctlAsync(["list", "-j", DevicesKey], cancellationToken);
        if (!result.Ok)
            throw new ToolFailedException(
                Id,
                SimctlTool,
                result.ExitCode,
                "simctl could not list the simulators.",
                result.Stderr);

        // Empty output with a zero exit is treated as a failure, because reading it as "no
        // simulators" would send Create off to make a duplicate.
        if (string.IsNullOrWhiteSpace(result.Stdout))
            throw new ToolFailedException(
                Id,
                SimctlTool,
                result.ExitCode,
                "simctl listed the simulators and wrote nothing.",
                "");

        return result.Stdout;
    }

    private async Task<SimDevice?> FindDeviceAsync(string name, CancellationToken cancellationToken)
    {
        var json = await ListDevicesJsonAsync(cancellationToken);

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty(DevicesKey, out var devices) ||
                devices.ValueKind != JsonValueKind.Object)
                return null;

            foreach (var runtime in devices.EnumerateObject().Select(runtime => runtime.Value))
            {
                if (runtime.ValueKind != JsonValueKind.Array)
                    continue;

                var match = MatchingDevice(runtime, name);
                if (match is not null)
                    return match;
            }
        }
        catch (JsonException ex)
        {
            // Unreadable output is a tool failure with exit code 0 and the raw payload as detail,
            // so a caller never takes it as "not found".
            throw new ToolFailedException(
                Id,
                SimctlTool,
                0,
                $"simctl listed the simulators in a form BridaVan cannot read ({ex.Message}).",
                json);
        }

        return null;
    }

    private static SimDevice? MatchingDevice(JsonElement devices, string name)
    {
        foreach (var element in devices.EnumerateArray())
        {
            var named = element.TryGetProperty("name", out var n) ? n.GetString() : null;
            // Names match case-sensitively, and the first available device with a UDID wins when
            // several share the name.
            if (!string.Equals(named, name, StringComparison.Ordinal))
                continue;

            // There can be several devices with one name — one per runtime. Only the usable ones
            // answer to it; a simulator whose runtime was removed reports "isAvailable": false, and
            // on a box with only SDK 26.4.1 all four pre-created "bridavan-ios" devices (on the
            // missing 26.2) were unavailable, so they were skipped while this flag was ignored —
            // the lookup found nothing and the harness tried to create a duplicate.
            if (element.TryGetProperty("isAvailable", out var available)
                && available.ValueKind == JsonValueKind.False)
                continue;

            var udid = Str(element, "udid");
            // A row with no UDID is skipped, since every later verb addresses the device by UDID.
            if (udid.Length > 0)
                return new SimDevice(udid, name, Str(element, "state"));
        }

        return null;
    }

    private Task<ProcessResult> RunSimctlAsync(
        IReadOnlyList<string> simctlArgs,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        // Resolved on every call, so xcrun being installed or removed while the app runs is picked
        // up without a restart.
        var xcrun = ResolveToolPath(XcrunTool)
            ?? throw new ToolMissingException(
                Id,
                XcrunTool,
                "Install Xcode or its command-line tools.");

        var cliArgs = new List<string> { SimctlTool };
        cliArgs.AddRange(simctlArgs);

        return _run.RunAsync(
            xcrun,
            cliArgs,
            timeout: timeout ?? DefaultXcrunTimeout,
            cancellationToken: cancellationToken);
    }

    /// <summary>Resolves one Xcode tool through the configured tool map, falling back to PATH.</summary>
    private string? ResolveToolPath(string tool) => _resolveTool(tool);

    private static string? ResolveXcodeTool(string tool)
        => tool == XcrunTool ? Xcrun.Resolve() : null;

    /// <summary>
    /// Interval between device listings while waiting for a boot to reach Booted.
    /// </summary>
    private static readonly TimeSpan BootSettleDelay =
        TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Used for every simctl call that passes no phase limit of its own, catalogue and listing
    /// calls included.
    /// </summary>
    private static readonly TimeSpan DefaultXcrunTimeout =
        TimeSpan.FromMinutes(2);

    /// <summary>
    /// How the provisioner recognises an iOS runtime in simctl's device listing.
    /// </summary>
    /// <remarks>
    /// Runtime keys look like <c>com.apple.CoreSimulator.SimRuntime.iOS-26-2</c>; tvOS, watchOS
    /// and visionOS share the prefix but not this mark, so their devices do not count as the host
    /// declaring iOS support.
    /// </remarks>
    private const string IosRuntimeMark = ".SimRuntime.iOS-";

}
