using System.Net.Http;
using BridaVan.Devices.Declarations;
using BridaVan.Interop.Controller.V1;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// One open controller session. It owns its gRPC channel and can only be created through OpenAsync.
/// </summary>
public sealed class AgentOSConnection
{
    /// <summary>
    /// 1024 * 1024 * 1024 = 1,073,741,824 bytes. It is applied to both send and receive, so large
    /// payloads are not rejected by the much smaller gRPC default.
    /// </summary>
    private const int MaxMessageSize = 1024 * 1024 * 1024; // 1GB

    private readonly ILogger _logger;

    private AgentOSConnection(GrpcChannel channel, ControllerAPI.ControllerAPIClient stub, SessionInfo sessionInfo, bool isExecuting, ILogger logger)
    {
        Channel = channel;
        Stub = stub;
        SessionInfo = sessionInfo;
        _isExecuting = isExecuting;
        _logger = logger;
    }

    private bool _isExecuting;
    public bool IsExecuting => _isExecuting;

    public GrpcChannel Channel { get; }
    public ControllerAPI.ControllerAPIClient Stub { get; }
    public SessionInfo SessionInfo { get; }

    public static async Task<AgentOSConnection> OpenAsync(
        ControllerEndpoint target,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        // The endpoint is started before any channel exists, because the channel connects to its
        // address.
        await target.StartAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        var channel = CreateChannel(target);
        var stub = new ControllerAPI.ControllerAPIClient(channel);
        try
        {
            // A named display is selected only when one is set, and always before the session
            // starts.
            if (target.AutomationTargetName is { } selectedDisplayName)
            {
                await ControllerDisplaySelector.SelectAsync(
                    stub,
                    selectedDisplayName,
                    target.AutomationTargetTimeout,
                    cancellationToken).ConfigureAwait(false);
            }

            var displaySetupResponse = await stub.StartSessionAsync(
                new Request_StartSession
                {
                    SessionGUID = target.SessionGuid,
                    ImmediateExecution = true
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
            var sessionInfo = displaySetupResponse.SessionInfo;

            // Execution always starts first, so the active display is set on a running session.
            await stub.StartExecutionAsync(
                new Request_StartExecution { SessionInfo = sessionInfo },
                cancellationToken: cancellationToken).ConfigureAwait(false);

            await stub.SetActiveDisplayAsync(
                new Request_SetActiveDisplay { DisplayID = (uint)target.Display },
                cancellationToken: cancellationToken).ConfigureAwait(false);

            var isExecuting = true;

            // When execution should not run on connect, it is stopped again, so isExecuting
            // matches the final state.
            if (!target.StartExecutionOnConnect)
            {
                await stub.StopExecutionAsync(
                    new Request_StopExecution { SessionInfo = sessionInfo },
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                isExecuting = false;
            }

            return new AgentOSConnection(
                channel,
                stub,
                sessionInfo,
                isExecuting,
                logger ?? NullLogger.Instance);
        }
        catch (Exception ex)
        {
            // Stopping the process runs even if disposing the channel throws.
            try
            {
                channel.Dispose();
            }
            finally
            {
                target.StopProcess();
            }

            // Cancellation is rethrown unwrapped so callers can tell it apart from connection
            // failures.
            if (ex is OperationCanceledException)
            {
                throw;
            }

            // Other failures are wrapped with the target's identifiers, and the original is kept
            // as the inner exception.
            throw new BridaVanControllerException(
                $"Failed to connect to Agent OS target computer '{target.Description}' " +
                $"(computer_id='{target.ComputerId}', " +
                $"session_guid={target.SessionGuid}, " +
                $"display={target.Display}, " +
                $"address={target.Address}): {ex.Message}",
                ex);
        }
    }

    internal static GrpcChannel CreateChannel(ControllerEndpoint target)
    {
        // Plain HTTP with no TLS. Proxy use follows the target's setting.
        return GrpcChannel.ForAddress(Uri.UriSchemeHttp + "://" + target.Address, new GrpcChannelOptions
        {
            MaxSendMessageSize = MaxMessageSize,
            MaxReceiveMessageSize = MaxMessageSize,
            HttpHandler = new HttpClientHandler { UseProxy = target.UseProxy }
        });
    }

    /// <summary>
    /// Idempotent. The flag changes only after the call succeeds, so a failed call leaves the state
    /// as it was and can be retried.
    /// </summary>
    public async Task StartExecutionAsync(CancellationToken cancellationToken = default)
    {
        if (_isExecuting)
        {
            return;
        }

        await Stub.StartExecutionAsync(
            new Request_StartExecution { SessionInfo = SessionInfo },
            cancellationToken: cancellationToken).ConfigureAwait(false);

        _isExecuting = true;
    }

    public async Task StopExecutionAsync(CancellationToken cancellationToken = default)
    {
        if (!_isExecuting)
        {
            return;
        }

        await Stub.StopExecutionAsync(
            new Request_StopExecution { SessionInfo = SessionInfo },
            cancellationToken: cancellationToken).ConfigureAwait(false);

        _isExecuting = false;
    }

    /// <summary>
    /// Teardown order is stop execution, end session, dispose the channel, stop the process. Each
    /// step has its own try, so a tolerated failure is logged and the later steps still run.
    /// Exceptions that Boundary.Tolerates rejects propagate and skip the remaining steps.
    /// </summary>
    public async Task CloseAsync(ControllerEndpoint target, CancellationToken cancellationToken = default)
    {
        var computerId = target.ComputerId;

        try
        {
            if (_isExecuting)
            {
                await Stub.StopExecutionAsync(
                    new Request_StopExecution { SessionInfo = SessionInfo },
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                _isExecuting = false;
            }
            // The session is ended whether or not execution was running.
            await Stub.EndSessionAsync(
                new Request_EndSession { SessionInfo = SessionInfo },
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _logger.LogWarning(ex,
                "Error stopping execution/session for controller {ComputerId}",
                computerId);
        }
        try
        {
            Channel.Dispose();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _logger.LogWarning(ex,
                "Error closing channel for controller {ComputerId}",
                computerId);
        }
        try
        {
            target.StopProcess();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _logger.LogWarning(ex,
                "Error stopping client-started controller process for {ComputerId}",
                computerId);
        }
    }
}
