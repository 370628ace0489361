#pragma warning disable 1591
#pragma warning disable SA1623
#pragma warning disable S3236

using Grpc.Core;
using Grpc.Net.Client;
using static BridaVan.Interop.Controller.V1.ControllerAPI;
using BridaVan.Interop.Controller.V1;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// An active connection to a <see cref="ComputerTarget"/>.
/// </summary>
public sealed class ComputerTargetConnection
{
    /// <summary>
    /// Connect to a target computer: start its Controller if it owns one, open the gRPC channel to it and start the agent session. Sets the active display.
    /// </summary>
    /// <param name="target">The target computer to open a connection to.</param>
    /// <param name="logger">Logger for presence events.</param>
    /// <param name="cancellationToken">Cancellation token to cancel the connection.</param>
    /// <returns>The open connection.</returns>
    public static async Task<ComputerTargetConnection> OpenAsync(
        ComputerTarget target,
        ILogger? logger = null,
        CancellationToken cancellationToken = default
    )
    {
        // The controller process is started before the channel is created, so a target that owns
        // one is listening by the time the first call is made.
        await target.StartAsync(false, cancellationToken).ConfigureAwait(false);

        var channel = CreateChannel(target);

        var stub = new ControllerAPIClient(channel);
        try
        {
            // If no window was specified, stay on the default window.
            var automationTargetName = target.AutomationTargetName;
            // The window is selected before StartSession, so the session opens against the chosen
            // window.
            if (automationTargetName != null)
            {
                await AutomationTargetSelector
                    .SelectAsync(stub, automationTargetName, target.AutomationTargetTimeout, cancellationToken)
                    .ConfigureAwait(false);
            }

            // A session is always started with immediate execution and execution is started
            // explicitly. The display can then be set while executing, and is stopped again below
            // if requested.
            var sessionInfo = (await stub.StartSessionAsync(
                new Request_StartSession
                {
                    SessionGUID = target.SessionGuid,
                    ImmediateExecution = true
                },
                cancellationToken: cancellationToken
            ).ConfigureAwait(false)).SessionInfo;

            await stub.StartExecutionAsync(
                new Request_StartExecution
                {
                    SessionInfo = sessionInfo
                },
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            // Display is 1-indexed and cast straight to uint, so a zero or negative value reaches
            // the service unchecked.
            await stub.SetActiveDisplayAsync(
                new Request_SetActiveDisplay
                {
                    DisplayID = (uint)target.Display
                },
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            var execute = true;
            // Execution is switched off only after the display is set. The flag passed to the
            // connection then matches the state on the target.
            if (!target.StartExecutionOnConnect)
            {
                await stub.StopExecutionAsync(
                    new Request_StopExecution
                    {
                        SessionInfo = sessionInfo
                    },
                    cancellationToken: cancellationToken
                ).ConfigureAwait(false);

                execute = false;
            }

            var connection = new ComputerTargetConnection(
                channel,
                stub,
                sessionInfo,
                execute,
                logger ?? NullLogger.Instance
            );
            return connection;
        }
        catch (Exception ex)
        {
            // Tear down whatever came up so far: the channel and - if the target owns
            // one - the Controller process.
            try
            {
                // Only the channel and process are torn down here. A session already started by
                // StartSession is not ended on this failure path.
                channel.Dispose();
            }
            finally
            {
                // The finally makes StopProcess run even if disposing the channel throws.
                target.StopProcess(false);
            }
            // Cancellation is rethrown as is, so callers can tell a cancelled connect from a
            // failed one. Every other error is wrapped with the target's identifiers.
            if (ex is OperationCanceledException)
            {
                throw;
            }
            throw new BridaVanControllerException(
                $"Failed to connect to Agent OS target computer '{target.Description}' " +
                $"(computer_id='{target.ComputerId}', " +
                $"session_guid={target.SessionGuid}, " +
                $"display={target.Display}, " +
                $"address={target.Address}): {ex.Message}", ex
            );
        }
    }

    /// <summary>
    /// Allows large messages so big screenshots don't exceed the default gRPC message cap.
    /// </summary>
    private const int MaxMessageSize = 1024 * 1024 * 1024;
    private readonly ILogger _logger;
    private bool _isExecuting;

    private ComputerTargetConnection(
        GrpcChannel channel,
        ControllerAPIClient stub,
        SessionInfo sessionInfo,
        bool isExecuting,
        ILogger logger
    )
    {
        Channel = channel;
        Stub = stub;
        SessionInfo = sessionInfo;
        _isExecuting = isExecuting;
        _logger = logger;
    }

    /// <summary>Whether execution has been started on the target computer.</summary>
    public bool IsExecuting
    {
        get
        {
            return _isExecuting;
        }
    }

    /// <summary>The gRPC channel to the Controller on the target computer.</summary>
    public GrpcChannel Channel { get; }

    /// <summary>The gRPC client instance to send actions to the target computer.</summary>
    public ControllerAPIClient Stub { get; }

    /// <summary>Information about the session on the target computer.</summary>
    public SessionInfo SessionInfo { get; }

    internal static GrpcChannel CreateChannel(ComputerTarget target)
    {
        return GrpcChannel.ForAddress("http://" + target.Address, new GrpcChannelOptions
        {
            MaxSendMessageSize = MaxMessageSize,
            MaxReceiveMessageSize = MaxMessageSize,
            HttpHandler = new HttpClientHandler
            {
                UseProxy = target.UseProxy
            }
        });
    }

    /// <summary>
    /// Start the execution on the target computer. This tells the target computer to start processing actions sent from the client, which is necessary for actions to actually be carried out on the target computer.</summary>
    /// <param name="cancellationToken">Cancellation token to cancel the execution start.</param>
    /// <returns>A task that completes when the execution has started.</returns>
    public async Task StartExecutionAsync(CancellationToken cancellationToken = default)
    {
        // Start and stop are skipped when the local flag already matches, so nothing is sent to
        // the service. The flag is set only after the call succeeds, so a failed call can be
        // retried.
        if (_isExecuting)
        {
            return;
        }

        await Stub.StartExecutionAsync(
            new Request_StartExecution
            {
                SessionInfo = SessionInfo
            },
            cancellationToken: cancellationToken
        ).ConfigureAwait(false);
        _isExecuting = true;
    }

    /// <summary>
    /// Stop the execution on the target computer. This tells the target computer to stop processing actions sent from the client, which is useful for pausing execution without ending the session or disconnecting.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel the execution stop.</param>
    /// <returns>A task that completes when the execution has stopped.</returns>
    public async Task StopExecutionAsync(CancellationToken cancellationToken = default)
    {
        if (!_isExecuting)
        {
            return;
        }

        await Stub.StopExecutionAsync(
            new Request_StopExecution
            {
                SessionInfo = SessionInfo
            },
            cancellationToken: cancellationToken
        ).ConfigureAwait(false);
        _isExecuting = false;
    }

    /// <summary>
    /// Close the connection to a target computer. This stops the execution if it is running, ends the session and closes the gRPC channel. If the <paramref name="target"/> owns its Controller process, this also shuts down the Controller.
    /// </summary>
    /// <remarks>
    /// Always call this method when disconnecting from the target computer to avoid "hanging" connections or unmanaged resources.
    /// </remarks>
    /// <param name="target">The target computer to close the connection to. If it owns its Controller process, the process is shut down after closing the channel.</param>
    public async Task CloseAsync(
        ComputerTarget target,
        CancellationToken cancellationToken = default
    )
    {
        // The id is read once up front for the warning logs below.
        var computerId = target.ComputerId;

        // Best-effort goodbye: tell the target computer to stop acting for this
        // session, and end the session. Failures here shouldn't block closing.
        try
        {
            // Execution is stopped before the session is ended. A failure in either skips the rest
            // of this block but not the teardown after it.
            if (_isExecuting)
            {
                await Stub.StopExecutionAsync(
                    new Request_StopExecution
                    {
                        SessionInfo = SessionInfo
                    },
                    cancellationToken: cancellationToken
                ).ConfigureAwait(false);
                _isExecuting = false;
            }
            await Stub.EndSessionAsync(
                new Request_EndSession
                {
                    SessionInfo = SessionInfo
                },
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex,
                "Error stopping execution/session for controller {ComputerId}",
                computerId
            );
        }

        try
        {
            // Channel disposal and process stop are each wrapped on their own, so a failure in one
            // still lets the next run.
            Channel.Dispose();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Error closing channel for controller {ComputerId}", computerId);
        }

        // Tear down the Controller process, if this target owns one.
        try
        {
            target.StopProcess(force: false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex,
                "Error stopping client-started controller process for {ComputerId}",
                computerId
            );
        }
    }
}
