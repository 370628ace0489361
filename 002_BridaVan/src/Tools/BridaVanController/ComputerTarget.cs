#pragma warning disable SA1623

using Grpc.Core;
using Grpc.Net.Client;
using BridaVan.Interop.Controller.V1;
using static BridaVan.Interop.Controller.V1.ControllerAPI;

namespace BridaVan.Tools.BridaVanController;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

public class ComputerTarget
{
    private ComputerTargetConnection? _connection;

    internal ILogger Logger { get; set; } = NullLogger.Instance;

    /// <param name="address">Address of the Controller (host:port).</param>
    /// <param name="description">Human-readable name of the target computer / device.
    /// </param>
    /// <param name="display">1-indexed display to target (default 1).</param>
    /// <param name="computerId">GUID for the computer. If <see langword="null"/>, the session GUID is used.</param>
    /// <param name="useProxy">Whether to use HTTP proxy for the gRPC connection.
    /// </param>
    /// <param name="startExecutionOnConnect">Whether to start execution when the connection is established.</param>
    public ComputerTarget(
        string address,
        string description,
        int display = 1,
        string? computerId = null,
        bool useProxy = false,
        bool startExecutionOnConnect = true
    )
    {
        // Braces are part of the value, so the GUID reads like "{xxxxxxxx-...}". When no
        // computerId is given, the same braced text becomes the ComputerId.
        SessionGuid = $"{{{Guid.NewGuid()}}}";
        Address = address;
        Description = description;
        Display = display;
        // Leaving computerId null ties the ComputerId to this instance's session GUID, so two
        // instances built for the same device get different ids and both pass the pool's id check.
        ComputerId = computerId ?? SessionGuid;
        UseProxy = useProxy;
        StartExecutionOnConnect = startExecutionOnConnect;
    }

    public string SessionGuid { get; }

    /// <summary>GUID identifying this physical target device, stable across reconnects.</summary>
    public string ComputerId { get; }

    /// <summary>The control endpoint this target connects to: a remote ControllerAPI gRPC address (host:port).
    /// </summary>
    public string Address { get; protected set; }

    /// <summary>Human-readable name of the target computer / device.</summary>
    public string Description { get; }

    /// <summary>1-indexed display to target by default.</summary>
    public int Display { get; set; }

    /// <summary>Whether gRPC traffic to this target should go through the HTTP proxy.</summary>
    public bool UseProxy { get; }

    /// <summary>
    /// Whether to start execution when the connection is established. If <see langword="false"/>, an explicit call to <c>StartExecutionAsync()</c> is required before taking actions.</summary>
    public bool StartExecutionOnConnect { get; }

    /// <summary>
    /// Window/application name to attach to after connect, or <see langword="null"/> to keep the default.
    /// </summary>
    internal virtual string? AutomationTargetName
    {
        get
        {
            return null;
        }
    }

    /// <summary>
    /// How long to poll for the requested <see cref="AutomationTargetName"/> window before raising.
    /// Defaults to 30 s.
    /// </summary>
    internal virtual TimeSpan AutomationTargetTimeout
    {
        get
        {
            return TimeSpan.FromSeconds(30);
        }
    }

    /// <summary>
    /// Whether this target is a local controller rather than a remote control endpoint.
    /// </summary>
    public virtual bool IsLocal
    {
        get
        {
            return false;
        }
    }

    /// <summary>Whether the gRPC channel is currently open.</summary>
    public bool IsConnected
    {
        get
        {
            return _connection != null;
        }
    }

    /// <exception cref="BridaVanControllerException">Thrown when not connected yet.</exception>
    public ComputerTargetConnection Connection
    {
        get
        {
            // The message points at the pool-level connect, because targets are usually connected
            // through the pool rather than one at a time.
            return _connection ??
                   throw new BridaVanControllerException(
                       $"Agent OS target computer '{Description}' " +
                       $"(computer_id='{ComputerId}', address={Address}) " +
                       "is not connected. Call `MultiComputerTargetAgentOs.ConnectAsync()` first."
                   )
                ;
        }
    }

    /// <summary>
    /// Connect to the target computer.
    /// <para>
    /// This includes starting the Controller process (if this target owns one), opening the gRPC channel, starting a new session and execution, and then setting the display.
    /// </para>
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel the connection.</param>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A second call while already connected is a no-op. It does not reopen the channel or
        // start a new session.
        if (_connection == null)
        {
            var connection = await ComputerTargetConnection
                .OpenAsync(this, Logger, cancellationToken)
                .ConfigureAwait(false);
            // The field is set only after OpenAsync succeeds, so a failed connect leaves
            // IsConnected false and the call can be retried.
            _connection = connection;
        }
    }

    /// <summary>
    /// Disconnect from the target computer. This will stop the execution and end the session on the target computer, and close the gRPC channel. If not connected, this is a no-op.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel the disconnection.</param>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        ComputerTargetConnection? connection = _connection;
        if (connection == null)
        {
            return;
        }

        // The field is cleared before the awaited close. Even if CloseAsync throws or is
        // cancelled, the target then reports disconnected and a later ConnectAsync opens a fresh
        // connection.
        _connection = null;
        await connection.CloseAsync(this, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Start the execution on the target computer. This tells the target computer to start processing actions sent from the client, which is necessary for actions to actually be carried out on the target computer.</summary>
    /// <param name="cancellationToken">Cancellation token to cancel the execution start.</param>
    /// <returns>A task that completes when the execution has started.</returns>
    public Task StartExecutionAsync(CancellationToken cancellationToken = default)
    {
        // With no connection this completes at once instead of throwing, so pool-wide start and
        // stop can loop over unconnected targets.
        ComputerTargetConnection? connection = _connection;
        if (connection == null)
        {
            return Task.CompletedTask;
        }

        return connection.StartExecutionAsync(cancellationToken);
    }

    /// <summary>
    /// Stop the execution on the target computer. This tells the target computer to stop processing actions sent from the client, which is useful for pausing execution without ending the session or disconnecting.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel the execution stop.</param>
    /// <returns>A task that completes when the execution has stopped.</returns>
    public Task StopExecutionAsync(CancellationToken cancellationToken = default)
    {
        ComputerTargetConnection? connection = _connection;
        if (connection == null)
        {
            return Task.CompletedTask;
        }

        return connection.StopExecutionAsync(cancellationToken);
    }

    /// <summary>
    /// Probe once for the Controller of this computer, and return whether it is reachable. Opens a grpc connection to <see cref="Address"/> and requests the display information.
    /// </summary>
    /// <exception cref="BridaVanControllerException">
    /// Thrown when <paramref name="timeout"/> exceeds the maximum gRPC deadline.
    /// </exception>
    public async Task<bool> ProbeAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // With no timeout given, ControllerDefaults.ProbeTimeout applies. A TimeSpan of 2 minutes
        // becomes 120 seconds here.
        double timeoutSeconds = timeout?.TotalSeconds ?? ControllerDefaults.ProbeTimeout.TotalSeconds;
        // The cap is 4 * 3600 = 14400 seconds. Anything above it throws before any channel is
        // opened.
        if (timeoutSeconds > 4 * 3600)
        {
            throw new BridaVanControllerException(
                $"Timeout {timeoutSeconds}s exceeds the maximum supported gRPC deadline (4 hours)."
            );
        }
        // The linked source fires on caller cancellation or on the timeout. Both surface as
        // OperationCanceledException and are reported as unreachable, not thrown.
        using var gracefulShutdownToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            gracefulShutdownToken.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            // A fresh channel is made for each probe and disposed on return, so probing never
            // touches or needs the live connection.
            using var channel = ComputerTargetConnection.CreateChannel(this);
            var stub = new ControllerAPIClient(channel);
            var response = await stub.GetDisplayInformationAsync(
                new Request_GetDisplayInformation(),
                cancellationToken: gracefulShutdownToken.Token
            ).ConfigureAwait(false);
            // A reply with an empty display list counts as unreachable, not only a failed call.
            return response != null && response.DisplayList.Count > 0;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (RpcException)
        {
            // Transport and server errors also return false, so the probe only throws for the
            // timeout check above.
            return false;
        }
        finally
        {
            gracefulShutdownToken.Dispose();
        }
    }

    /// <summary>
    /// Bring up an underlying controller process (if this instance owns one). Overridden by subclasses that own a process.
    /// The base class assumes the process is managed by the caller.
    /// </summary>
    /// <param name="cleanUp">Whether to clean up before starting (default <see langword="false"/>).</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation.</param>
    public virtual Task StartAsync(bool cleanUp = false, CancellationToken cancellationToken = default)
    {
        // The base class owns no process, so this does nothing and StopProcess below has nothing
        // to stop.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stop the underlying controller process (if this instance owns one).
    /// </summary>
    /// <param name="force">Whether to hard-kill the process instead of asking it to shut down gracefully.</param>
    public virtual void StopProcess(bool force = false)
    {
    }

    /// <summary>
    /// String representation of the target computer.
    /// </summary>
    /// <returns>String representation of the target computer.</returns>
    public override string ToString()
    {
        return $"{GetType().Name}(computer_id='{ComputerId}', description='{Description}', display={Display})";
    }
}
