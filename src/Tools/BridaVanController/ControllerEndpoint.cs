using BridaVan.Interop.Controller.V1;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Tools.BridaVanController;

public class ControllerEndpoint
{
    /// <summary>
    /// Null means not connected; IsConnected, Connection and the execution methods all key off this
    /// field.
    /// </summary>
    private AgentOSConnection? _connection = null;

    /// <summary>
    /// The logger that records connection lifecycle and execution-state events. Injected by
    /// <see cref="ControllerSession"/>; endpoints used in isolation default to a null logger.
    /// </summary>
    internal ILogger Logger { get; set; } = NullLogger.Instance;

    public ControllerEndpoint(string address, string description, int display = 1, string? computerId = null,
                              bool useProxy = false, bool startExecutionOnConnect = true)
    {
        // Formatted with surrounding braces, e.g. "{3f2504e0-...}"; a fresh value per endpoint
        // instance.
        SessionGuid = $"{{{Guid.NewGuid()}}}";
        Address = address;
        Description = description;
        Display = display;
        // Without an explicit id, the per-instance session GUID stands in, so the computer key is
        // then not stable across instances.
        ComputerId = computerId ?? SessionGuid;
        UseProxy = useProxy;
        StartExecutionOnConnect = startExecutionOnConnect;
    }

    /// Session (gRPC metadata) — process-local and per-connection.
    public string SessionGuid
    {
        get;
    }

    /// Persistent, stable, unique-per-target-computer key.
    public string ComputerId
    {
        get;
    }

    public string Address
    {
        get;
        protected set;
    }

    /// <summary>Single source of truth: set once at construction. Empty is allowed.</summary>
    public string Description
    {
        get;
    }

    public int Display { get; set; }

    /// <summary>If true, the session routes gRPC through a dedicated proxy channel.</summary>
    public bool UseProxy
    {
        get;
    }

    /// <summary>
    /// If true (the default), each connect flips the target computer into execution mode as part of the
    /// connection. Decoupled from <see cref="UseProxy"/>.
    /// </summary>
    public bool StartExecutionOnConnect
    {
        get;
    }

    /// <summary>
    /// The automation target a connection switches the controller to first, or <c>null</c> to use whichever target the
    /// controller already has active. A companion endpoint returns its own name and the controller then brings the
    /// companion up on demand.
    /// </summary>
    internal virtual string? AutomationTargetName => null;

    /// <summary>How long a connection waits for its automation target to become active. Activating a companion starts its
    /// capture device, which can include establishing a USB tunnel, so this is more generous than an ordinary RPC.</summary>
    internal virtual TimeSpan AutomationTargetTimeout => TimeSpan.FromSeconds(30);

    /// <summary>True for endpoints that run their own local controller process (<see cref="LocalControllerEndpoint"/>).</summary>
    public virtual bool IsLocal => false;

    /// True when the AgentOS connection is currently active.
    public bool IsConnected => _connection is not null;

    /// <summary>
    /// The endpoint's connection. Throws <see cref="BridaVanControllerException" /> if not yet connected.
    /// Public so callers can manage the connection explicitly.
    /// </summary>
    public AgentOSConnection Connection
        => _connection ?? throw new BridaVanControllerException(
            $"Agent OS target computer '{Description}' (computer_id='{ComputerId}', address={Address}) is not connected. Call `ControllerSession.ConnectAsync()` first.");

    /// <summary>
    /// Open the endpoint's gRPC channel by preparing the AgentOS Connection. No-op if already connected.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (_connection is null)
        {
            // Concurrent callers can both see null here and each open a connection; only the last
            // assignment is kept.
            _connection = await AgentOSConnection.OpenAsync(this, Logger, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Drop the endpoint's gRPC channel and stop the process if it was started by this library.</summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        var conn = _connection;

        if (conn is null)
        {
            return;
        }

        // Cleared before closing, so the endpoint reads as disconnected even if CloseAsync throws,
        // and a repeat call returns immediately.
        _connection = null;

        await conn.CloseAsync(this, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Flip this endpoint into execution mode. No-op if not connected.</summary>
    public Task StartExecutionAsync(CancellationToken cancellationToken = default)
    {
        var conn = _connection;

        return conn is null
            ? Task.CompletedTask
            : conn.StartExecutionAsync(cancellationToken);
    }

    /// <summary>Flip this endpoint out of execution mode. No-op if not connected.</summary>
    public Task StopExecutionAsync(CancellationToken cancellationToken = default)
    {
        var conn = _connection;

        return conn is null
            ? Task.CompletedTask
            : conn.StopExecutionAsync(cancellationToken);
    }

    /// <summary>
    /// Poll the controller's <c>GetDisplayInformation</c> RPC until it succeeds or
    /// <paramref name="timeout"/> elapses (10 s by default). Used after <see cref="StartAsync"/>
    /// to wait for the controller's gRPC server to come up.
    /// </summary>
    public async Task<bool> ProbeAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // Each attempt is capped at 1 s and failures wait 500 ms, so the default 10 s allows
        // roughly seven attempts when every call times out.
        timeout ??= TimeSpan.FromSeconds(10);

        var sw = System.Diagnostics.Stopwatch.StartNew();

        while (sw.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Linked so caller cancellation still aborts the attempt, while the 1 s cap keeps
                // one hung call from eating the whole budget.
                using var rpcCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                rpcCts.CancelAfter(TimeSpan.FromSeconds(1));

                // A fresh channel per attempt avoids reusing a channel that may have failed while
                // the server was still starting.
                using var channel = GrpcChannel.ForAddress(Uri.UriSchemeHttp + "://" + Address);
                var stub = new ControllerAPI.ControllerAPIClient(channel);

                // Always asks for display 1 regardless of the Display property; any successful
                // reply counts as the server being up.
                await stub.GetDisplayInformationAsync(
                    new Request_Void(),
                    cancellationToken: rpcCts.Token).ConfigureAwait(false);

                return true;
            }
            catch (Exception ex) when (ex is Grpc.Core.RpcException or InvalidOperationException
                or TaskCanceledException or OperationCanceledException or BridaVanException)
            {
                // Cancellation caught from the per-attempt timeout is retried, but caller
                // cancellation throws from this delay or the next loop check.
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
            }
        }

        // Returns false instead of throwing, leaving it to the caller to decide whether an
        // unreachable controller is an error.
        return false;
    }

    /// <summary>
    /// Bring up the endpoint's controller process. For <see cref="LocalControllerEndpoint"/>
    /// this spawns a subprocess; for <see cref="RemoteControllerEndpoint"/> this is a no-op
    /// since the process is already running somewhere reachable.
    /// </summary>
    public virtual Task StartAsync(bool cleanUp = false, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>See <see cref="LocalControllerEndpoint.StopProcess"/>.</summary>
    public virtual void StopProcess(bool force = false)
    {
    }

    public override string ToString()
        => $"{GetType().Name}(computer_id='{ComputerId}', description='{Description}', display={Display})";
}
