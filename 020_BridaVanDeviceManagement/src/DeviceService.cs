using BridaVan.Drivers;
using BridaVan.Drivers.AgentOS;

namespace BridaVan.DeviceManagement;

/// <summary>
/// Pooled ownership of live <see cref="Client"/> connections — one per distinct agent-os host:port via <see cref="CreateAgentOSDriver"/> — shared across
/// every open session on that device; the driver itself is per-session state.
/// </summary>
/// <remarks>
/// <para>
/// This is an ownership registry, not a model abstraction: the driver types already are the per-kind abstraction. What this adds is sharing a
/// connection between sessions and keying it by device identity.
/// </para>
/// <para>
/// The pool doesn't connect or disconnect clients: drivers do that. Not thread-safe — call from a UI thread.
/// </para>
/// </remarks>
public sealed class DeviceService : IAsyncDisposable
{
    private readonly Func<string, int, bool, AgentOSClient> _agentOSFactory;
    private readonly bool _poolClients;
    /// <summary>
    /// Pooled clients sit under "agent-os:host:port". Unpooled ones add a "#n" suffix, so they
    /// never collide with the pooled entry or with each other.
    /// </summary>
    private readonly Dictionary<string, Client> _clients = [];
    /// <summary>
    /// Holds the exact delegate subscribed in Track so DisposeAsync can unsubscribe it; a new
    /// lambda would not match for -=.
    /// </summary>
    private readonly Dictionary<Client, Action> _changeHandlers = [];
    private int _uniqueClientSeq;

    /// <param name="agentOSClientFactory">Test seam for the agent-os kind: builds the <see cref="AgentOSClient"/>
    /// for a host:port and whether its traffic routes through a proxy.</param>
    /// <param name="poolClients">When false, each <see cref="CreateAgentOSDriver"/> gets its own new client.</param>
    public DeviceService(
        Func<string, int, bool, AgentOSClient>? agentOSClientFactory = null,
        bool poolClients = true)
    {
        _agentOSFactory = agentOSClientFactory
            ?? ((host, port, _) => new AgentOSClient(host, port));
        _poolClients = poolClients;
    }

    /// <summary>All currently-open clients (each shared by its sessions).</summary>
    public IReadOnlyCollection<Client> Clients => _clients.Values;

    /// <summary>A client was just opened.</summary>
    public event Action<Client>? ClientAdded;
    /// <summary>A client's state changed.</summary>
    public event Action<Client>? ClientChanged;
    /// <summary>A client was just closed.</summary>
    public event Action<Client>? ClientRemoved;
    /// <summary>Anything changed: a client opened, closed or changed, or a driver was created or changed.</summary>
    public event Action? Changed;

    /// <summary>
    /// Launch a driver on the agent-os host: one connection per host:port, pooled across sessions when <see cref="_poolClients"/>.
    /// Without pooling, each driver gets its own client, routed through the proxy when <paramref name="useProxy"/> is true.
    /// </summary>
    public AgentOSDriver CreateAgentOSDriver(string host, int port, AgentOSDriverConfig config, bool useProxy = false)
    {
        // The pooled path always builds its client with useProxy false; the proxy flag only
        // reaches unpooled clients.
        var client = _poolClients ? GetOrCreatePooledAgentOSClient(host, port) : CreateUnpooledAgentOSClient(host, port, useProxy);
        var driver = new AgentOSDriver(client, config);
        // Held weakly so the service does not keep a session's driver alive. Devices prunes
        // collected and destroyed entries.
        _drivers.Add(new(driver));
        driver.Changed += () => Changed?.Invoke();
        Changed?.Invoke();
        return driver;
    }

    private readonly List<WeakReference<AgentOSDriver>> _drivers = new();

    /// <summary>
    /// Live devices — every live agent-os driver grouped by endpoint, with per-driver status.
    /// </summary>
    public IReadOnlyList<DeviceStatus> Devices
    {
        get
        {
            // Prune destroyed and collected drivers, then group by the endpoint.
            var live = new List<AgentOSDriver>(_drivers.Count);
            // Walk backwards so RemoveAt does not shift the entries still to be visited.
            for (var i = _drivers.Count - 1; i >= 0; i--)
            {
                if (_drivers[i].TryGetTarget(out var driver) && !driver.IsDestroyed)
                    live.Add(driver);
                else
                    _drivers.RemoveAt(i);
            }

            return live
                .GroupBy(d => d.Endpoint)
                .Select(group =>
                {
                    // The name comes from the first driver with a Host, falling back to the
                    // endpoint key. A group counts as connected when any of its drivers is.
                    var representative = group.FirstOrDefault(d => d.Host is not null);
                    return new DeviceStatus
                    {
                        Name = representative?.Host?.Name ?? group.Key,
                        IsConnected = group.Any(d => d.IsConnected),
                        Drivers = [.. group.Select(d => d.Status)],
                    };
                })
                .ToList();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Snapshot and clear first, so handlers of ClientRemoved and Changed already see an empty
        // pool.
        var clients = _clients.Values.ToList();
        _clients.Clear();
        foreach (var client in clients)
        {
            try
            {
                await client.DisposeAsync();
            }
            catch
            {
                // One socket failing to close must not strand the rest.
            }
            // Reached even when disposal threw, so every client is unsubscribed and announced as
            // removed.
            if (_changeHandlers.Remove(client, out var handler))
                client.Changed -= handler;
            ClientRemoved?.Invoke(client);
        }

        Changed?.Invoke();
    }

    /// <summary>Open or reuse the pooled client for one host:port.</summary>
    private AgentOSClient GetOrCreatePooledAgentOSClient(string host, int port)
    {
        var key = AgentOSKey(host, port);
        if (_clients.TryGetValue(key, out var existing))
            return (AgentOSClient)existing;
        var client = _agentOSFactory(host, port, false);
        Track(client, key);
        return client;
    }

    /// <summary>A private client for one launch, tracked under a unique key.</summary>
    private AgentOSClient CreateUnpooledAgentOSClient(string host, int port, bool useProxy = false)
    {
        var client = _agentOSFactory(host, port, useProxy);
        // Pre-increment, so the first unpooled client on localhost:23000 is keyed
        // "agent-os:localhost:23000#1".
        Track(client, $"{AgentOSKey(host, port)}#{++_uniqueClientSeq}");
        return client;
    }

    private void Track(Client client, string key)
    {
        Action handler = () =>
        {
            ClientChanged?.Invoke(client);
            Changed?.Invoke();
        };
        client.Changed += handler;
        _changeHandlers[client] = handler;
        // The client is in Clients before ClientAdded fires, so handlers can find it there.
        _clients[key] = client;
        ClientAdded?.Invoke(client);
        Changed?.Invoke();
    }

    private static string AgentOSKey(string host, int port) => $"agent-os:{host}:{port}";
}
