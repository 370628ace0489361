using Microsoft.Extensions.Logging;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// A controller on this computer. Its address comes from the options (or
/// BRIDAVAN_CONTROLLER_CLIENT_SERVER_ADDRESS); unless autostart is off, connecting starts the
/// controller process first, and disconnecting stops it.
/// </summary>
public class LocalControllerEndpoint : ControllerEndpoint
{
    private readonly BridaVanControllerServer _server;

    public LocalControllerEndpoint(string description, BridaVanControllerOptions? options = null, int display = 1,
        string? computerId = null, bool startExecutionOnConnect = true, ILogger? logger = null)
        : base((options ??= new BridaVanControllerOptions()).ResolveServerAddress(), description, display, computerId,
            startExecutionOnConnect: startExecutionOnConnect)
    {
        Options = options;
        _server = new BridaVanControllerServer(options, logger);
    }

    public override bool IsLocal => true;

    /// <summary>The options this endpoint was made with.</summary>
    internal BridaVanControllerOptions Options { get; }

    public override async Task StartAsync(bool cleanUp = false, CancellationToken cancellationToken = default)
    {
        if (!Options.ResolveServerAutostart())
        {
            Logger.LogDebug("Skipping local controller start; autostart is disabled (attaching to {Address})", Address);
            return;
        }
        await _server.StartAsync(cleanUp, cancellationToken).ConfigureAwait(false);
    }

    public override void StopProcess(bool force = false) => _server.Stop(force);
}
