namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Adds nothing to the base: the process is expected to be running already, so StartAsync and
/// StopProcess keep their no-op defaults.
/// </summary>
public sealed class RemoteControllerEndpoint : ControllerEndpoint
{
    public RemoteControllerEndpoint(string address, string description, int display = 1,
                                    string? computerId = null, bool useProxy = false,
                                    bool startExecutionOnConnect = true)
        : base(address, description, display, computerId, useProxy, startExecutionOnConnect)
    {
    }
}
