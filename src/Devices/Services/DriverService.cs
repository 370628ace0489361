using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Run;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Services;

/// <summary>
/// Connects and disconnects device profiles: brings a profile's instances up through
/// <see cref="MaterializationService"/>, wires one driver per device from the registered
/// <see cref="IDriverFactory"/> and <see cref="IClientFactory"/> (pooling clients by their pool
/// key when asked), and keeps the live <see cref="DeviceConnection"/> of each profile, the
/// operation running on it and the error its last connect ended with.
/// </summary>
public sealed class DriverService
{
    private const int LaunchIdLength = 8;

    private readonly IReadOnlyList<IDriverFactory> _drivers;
    private readonly IReadOnlyList<IClientFactory> _clients;
    private readonly bool _poolClients;
    private readonly MaterializationService? _provisioning;
    private readonly DeviceProfileService? _profiles;
    private readonly ConcurrentDictionary<string, DeviceConnection> _connections = new();
    private readonly ConcurrentDictionary<string, DeviceOperation> _operations = new();
    private readonly ConcurrentDictionary<string, Exception> _connectErrors = new();
    private readonly ConcurrentDictionary<string, Profile> _environmentsInFlight = new();
    private readonly ConcurrentDictionary<string, Client> _pool = new();

    public DriverService(
        IEnumerable<IDriverFactory> drivers,
        IEnumerable<IClientFactory> clients,
        bool poolClients = true,
        MaterializationService? provisioning = null,
        DeviceProfileService? profiles = null)
    {
        _drivers = [.. drivers];
        _clients = [.. clients];
        _poolClients = poolClients;
        _provisioning = provisioning;
        _profiles = profiles;
    }

    /// <summary>Raised when a connection, an operation or a connect error changed.</summary>
    public event Action? Changed;

    /// <summary>The live connections.</summary>
    public IReadOnlyList<DeviceConnection> GetConnections() => [.. _connections.Values.Where(c => c.IsActive)];

    /// <summary>The live connection of a profile, if any.</summary>
    public DeviceConnection? TryGetConnection(string profileId) =>
        _connections.TryGetValue(profileId, out var connection) && connection.IsActive ? connection : null;

    /// <summary>The live connection of an environment that has <paramref name="deviceId"/> as a member.</summary>
    public DeviceConnection? EnvironmentConnectionOf(string deviceId) =>
        GetConnections().FirstOrDefault(c => c.Profile is EnvironmentProfile && c.Members.Any(m => m.Id == deviceId));

    /// <summary>The environment connecting right now with <paramref name="deviceId"/> as a member, if any.</summary>
    public Profile? EnvironmentInFlightOf(string deviceId) =>
        _environmentsInFlight.TryGetValue(deviceId, out var environment) ? environment : null;

    public DeviceOperation? OperationFor(string profileId) =>
        _operations.TryGetValue(profileId, out var operation) ? operation : null;

    public Exception? LastConnectError(string profileId) =>
        _connectErrors.TryGetValue(profileId, out var error) ? error : null;

    public void ClearConnectError(string profileId)
    {
        if (_connectErrors.TryRemove(profileId, out _))
            Changed?.Invoke();
    }

    /// <summary>The devices a profile drives: itself, or an environment's members.</summary>
    public IReadOnlyList<DeviceProfile> DevicesOf(Profile profile) => profile switch
    {
        DeviceProfile device => [device],
        EnvironmentProfile environment => _profiles?.MembersOf(environment) ?? [],
        _ => [],
    };

    /// <summary>The duplicate-id error that makes this profile ambiguous, if its id is listed twice.</summary>
    public ValidationResult? DuplicateIdOf(Profile profile) =>
        _profiles?.GetErrors().OfType<DuplicateProfileIdError>().FirstOrDefault(e => e.ProfileId == profile.Id);

    /// <summary>A device's own lifecycle; an environment is run-scoped when any member is.</summary>
    public SurfaceLifecycle LifecycleOf(Profile profile) =>
        DevicesOf(profile).Any(d => d.SurfaceLifecycle == SurfaceLifecycle.RunScoped) ? SurfaceLifecycle.RunScoped : SurfaceLifecycle.Reusable;

    /// <summary>
    /// Connects a profile: its live connection when it has one (initialised again when not
    /// ready), else its instances brought up and one driver per device wired and initialised.
    /// A failure is kept as the profile's connect error and rethrown.
    /// </summary>
    public async Task<DeviceConnection> ConnectAsync(
        Profile profile,
        RunSurfaceContext? context = null,
        IProgress<ConnectProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        _connectErrors.TryRemove(profile.Id, out _);
        Begin(profile.Id, DeviceOperation.Connecting);
        var members = profile is EnvironmentProfile ? DevicesOf(profile) : [];
        foreach (var member in members)
            _environmentsInFlight[member.Id] = profile;
        var provisioned = new List<ProvisionedDevice>();
        try
        {
            if (TryGetConnection(profile.Id) is { } existing)
            {
                if (!existing.IsReady)
                    await existing.InitAsync(cancellationToken);
                return existing;
            }

            var devices = new List<DeviceProfile>();
            foreach (var device in DevicesOf(profile))
                devices.Add(ResolveRunPlaceholders(await BringUpAsync(device, provisioned, progress, cancellationToken), context));

            var pooled = profile is EnvironmentProfile && devices.Count > 1 && devices.All(d => d.Client is AgentOSClientSpec);
            var drivers = devices.Select(d => CreateDriver(pooled ? AsPooledComputer(d) : d)).ToList();
            var connection = new DeviceConnection(
                drivers,
                profile,
                provisioned.FirstOrDefault(p => p.Device.Id == profile.Id)?.Lease.Instance ?? LaunchRef(profile, context?.RunId),
                profile is EnvironmentProfile ? devices : null);
            if (provisioned.Count > 0 && _provisioning is { } provisioning)
                connection.AttachProvisioned(provisioned, provisioning.DownAsync);
            connection.Changed += OnConnectionChanged;
            _connections[profile.Id] = connection;

            foreach (var device in devices)
                progress?.Report(new ConnectProgress(device.Name, ConnectStep.Connecting));
            await connection.InitAsync(cancellationToken);
            foreach (var device in devices)
                progress?.Report(new ConnectProgress(device.Name, ConnectStep.Connected));
            return connection;
        }
        catch (Exception ex)
        {
            if (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                _connectErrors[profile.Id] = ex;
            if (_connections.TryRemove(profile.Id, out var failed))
            {
                try { await failed.DisconnectAsync(CancellationToken.None); }
                catch (Exception disconnectError) when (Boundary.Tolerates(disconnectError)) { }
            }
            else
            {
                await DownAllAsync(provisioned.Select(p => p.Lease));
            }

            throw;
        }
        finally
        {
            foreach (var member in members)
                _environmentsInFlight.TryRemove(member.Id, out _);
            End(profile.Id);
        }
    }

    /// <summary>Disconnects a profile's live connection (and tears its instances down by their policies).</summary>
    public async Task DisconnectAsync(string profileId, CancellationToken cancellationToken = default)
    {
        if (!_connections.TryRemove(profileId, out var connection))
            return;
        Begin(profileId, DeviceOperation.Disconnecting);
        try
        {
            connection.Changed -= OnConnectionChanged;
            await connection.DisconnectAsync(cancellationToken);
        }
        finally
        {
            End(profileId);
        }
    }

    /// <summary>Drops a profile's connection and connects it again.</summary>
    public async Task<DeviceConnection> ReconnectAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        Begin(profile.Id, DeviceOperation.Reconnecting);
        try
        {
            await DisconnectAsync(profile.Id, cancellationToken);
        }
        finally
        {
            End(profile.Id);
        }

        return await ConnectAsync(profile, cancellationToken: cancellationToken);
    }

    /// <summary>Disconnects every live connection; one failing does not keep the others up.</summary>
    public async Task DisconnectAllAsync()
    {
        foreach (var profileId in _connections.Keys.ToList())
        {
            try { await DisconnectAsync(profileId); }
            catch (Exception ex) when (Boundary.Tolerates(ex)) { }
        }
    }

    /// <summary>Disconnects every connection that drives a device of this kind (before its tools go away).</summary>
    public async Task DisconnectKindAsync(string kind)
    {
        foreach (var connection in GetConnections().Where(c => DevicesOf(c.Profile).Append(c.Profile).Any(p => p.Kind == kind)).ToList())
            await DisconnectAsync(connection.Profile.Id);
    }

    /// <summary>Disconnects what runs on one provisioner's instances and forgets those instances.</summary>
    public async Task ForgetProvisionerAsync(string provisionerId, CancellationToken cancellationToken = default)
    {
        foreach (var connection in GetConnections()
                     .Where(c => DevicesOf(c.Profile).Any(d => d.Provision?.ProvisionerId == provisionerId)).ToList())
            await DisconnectAsync(connection.Profile.Id, cancellationToken);
        if (_provisioning is not null)
            await _provisioning.ForgetInstancesOfAsync(provisionerId, cancellationToken);
        Changed?.Invoke();
    }

    /// <summary>Runs an instance operation on a device; a stop or delete disconnects it first.</summary>
    public async Task InvokeInstanceOperationAsync(DeviceProfile device, string operationId, CancellationToken cancellationToken = default)
    {
        var provisioning = _provisioning ?? throw new InvalidOperationException("Instances are not managed in this host.");
        if (operationId is InstanceOperations.Stop or InstanceOperations.Delete)
            await DisconnectAsync(device.Id, cancellationToken);
        await provisioning.InvokeInstanceOperationAsync(device, operationId, cancellationToken: cancellationToken);
        Changed?.Invoke();
    }

    /// <summary>Disconnects a device and deletes its instance.</summary>
    public async Task DeleteInstanceAsync(DeviceProfile device, CancellationToken cancellationToken = default)
    {
        await DisconnectAsync(device.Id, cancellationToken);
        if (_provisioning is not null)
            await _provisioning.DeleteInstanceAsync(device, cancellationToken);
        Changed?.Invoke();
    }

    /// <summary>The driver for one device, over a client from the first factory that supports it.</summary>
    private Driver CreateDriver(DeviceProfile device)
    {
        var factory = _drivers.FirstOrDefault(f => f.Supports(device))
                      ?? throw new NotSupportedException($"No driver can drive '{device.Name}' ({device.Kind}).");
        return factory.Create(device, ClientFor(device)!);
    }

    // Only a device reached over a client (AgentOS) has a client factory; the web, Android and iOS
    // drivers reach their device themselves and get none.
    private Client? ClientFor(DeviceProfile device)
    {
        var factory = _clients.FirstOrDefault(f => f.Supports(device));
        if (factory is null)
            return null;
        return _poolClients
            ? _pool.GetOrAdd(factory.PoolKey(device), _ => factory.Create(device, pooled: true))
            : factory.Create(device, pooled: false);
    }

    /// <summary>Brings a provisioned device up and points its client at what the instance exports.</summary>
    private async Task<DeviceProfile> BringUpAsync(
        DeviceProfile device,
        List<ProvisionedDevice> provisioned,
        IProgress<ConnectProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (device.Provision is null || _provisioning is null)
            return device;

        progress?.Report(new ConnectProgress(device.Name, ConnectStep.Starting));
        var phases = progress is null ? null : new Progress<ProvisionProgress>(p => progress.Report(new ConnectProgress(device.Name, ConnectStep.Starting, p)));
        var lease = await _provisioning.UpAsync(device, phases, cancellationToken);
        var instance = await _provisioning.RunningInstanceAsync(device.Id, cancellationToken)
                       ?? throw new InvalidOperationException($"{lease.Instance.Value} is not running after its start.");
        provisioned.Add(new ProvisionedDevice(device, lease, instance.Secrets));
        progress?.Report(new ConnectProgress(device.Name, ConnectStep.Started));
        return WithExportedClient(device, instance);
    }

    private async Task DownAllAsync(IEnumerable<ProvisionLease> leases)
    {
        if (_provisioning is null)
            return;
        foreach (var lease in leases)
        {
            try { await _provisioning.DownAsync(lease, CancellationToken.None); }
            catch (Exception ex) when (Boundary.Tolerates(ex)) { }
        }
    }

    /// <summary>The device with the client its running instance exports (of the declared client's kind), keeping its connect timeout.</summary>
    private static DeviceProfile WithExportedClient(DeviceProfile device, IInstance instance)
    {
        var exported = instance.ClientSpecs.FirstOrDefault(c => c.GetType() == device.Client?.GetType()) ?? instance.ClientSpecs.FirstOrDefault();
        return exported is null ? device : device with { Client = exported with { ConnectTimeoutMs = device.Client?.ConnectTimeoutMs ?? exported.ConnectTimeoutMs } };
    }

    private static DeviceProfile ResolveRunPlaceholders(DeviceProfile device, RunSurfaceContext? context) =>
        context is null || device.Client is null ? device : device with { Client = RunPlaceholders.Resolve(device.Client, context) };

    /// <summary>A member of a fleet of computers becomes a computer of the shared OS named after the member.</summary>
    private static DeviceProfile AsPooledComputer(DeviceProfile member) =>
        member with { Client = ((AgentOSClientSpec)member.Client!) with { ComputerId = member.Name } };

    private static DeviceRef.InstanceRef LaunchRef(Profile profile, string? runId) =>
        DeviceRef.ForInstance(DeviceRef.ForProfile(profile.Id), profile.Kind, runId ?? Guid.NewGuid().ToString("N")[..LaunchIdLength]);

    private void Begin(string profileId, DeviceOperation operation)
    {
        _operations[profileId] = operation;
        Changed?.Invoke();
    }

    private void End(string profileId)
    {
        _operations.TryRemove(profileId, out _);
        Changed?.Invoke();
    }

    private void OnConnectionChanged() => Changed?.Invoke();
}
