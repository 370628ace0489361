using System.Diagnostics;
using BridaVan.Interop.Controller.V1;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Starts and stops the local controller process a <see cref="LocalControllerEndpoint"/> talks to.
/// The program is the configured controller path (option or BRIDAVAN_CONTROLLER_PATH), else the
/// controller found under BRIDAVAN_INSTALLATION_DIRECTORY; its arguments are the controller
/// arguments plus the port of the server address and, for a companion, its configuration file.
/// </summary>
public sealed class BridaVanControllerServer(BridaVanControllerOptions options, ILogger? logger = null)
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private readonly ILogger _logger = logger ?? NullLogger.Instance;
    private Process? _process;

    /// <summary>The port of an address such as <c>localhost:23000</c> or <c>http://host:23000</c>.</summary>
    public static int ParsePort(string address)
    {
        var colon = address.LastIndexOf(':');
        return colon >= 0 && int.TryParse(address[(colon + 1)..].TrimEnd('/'), out var port)
            ? port
            : throw new BridaVanControllerException($"The controller address '{address}' names no port.");
    }

    /// <summary>Starts the controller and waits until it answers on its address.</summary>
    public async Task StartAsync(bool cleanUp = false, CancellationToken cancellationToken = default)
    {
        if (_process is { HasExited: false })
        {
            return;
        }
        var path = options.ResolveControllerPath() ?? FindInstalled()
            ?? throw new ControllerNotFoundException(
                "The AgentOS controller was not found. Set BRIDAVAN_CONTROLLER_PATH or install AgentOS.");
        var address = options.ResolveServerAddress();
        var args = $"{options.ResolveControllerArgs()} --port {ParsePort(address)}";
        if (options.ConfigFile is { } config)
        {
            args += $" --configFile \"{config}\"";
        }
        _logger.LogInformation("Starting controller {Path} {Args}", path, args);
        _process = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false })
            ?? throw new BridaVanControllerException($"The controller '{path}' could not be started.");
        using var channel = GrpcChannel.ForAddress(address.Contains("://") ? address : "http://" + address);
        var stub = new ControllerAPI.ControllerAPIClient(channel);
        var deadline = DateTime.UtcNow + StartTimeout;
        while (true)
        {
            try
            {
                await stub.GetDisplayInformationAsync(new Request_Void(),
                    deadline: DateTime.UtcNow.AddSeconds(1), cancellationToken: cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Grpc.Core.RpcException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
            catch (Grpc.Core.RpcException ex)
            {
                Stop(force: true);
                throw new BridaVanControllerException($"The controller at {address} did not start: {ex.Status.Detail}");
            }
        }
    }

    /// <summary>Ends the started controller; <paramref name="force"/> also ends its child processes.</summary>
    public void Stop(bool force = false)
    {
        var process = _process;
        _process = null;
        if (process is null)
        {
            return;
        }
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: force);
            }
        }
        catch (InvalidOperationException)
        {
            // it ended on its own meanwhile
        }
        process.Dispose();
    }

    private static string? FindInstalled() =>
        Environment.GetEnvironmentVariable("BRIDAVAN_INSTALLATION_DIRECTORY") is { Length: > 0 } root && Directory.Exists(root)
            ? ControllerInstaller.FindController(root)
            : null;
}
