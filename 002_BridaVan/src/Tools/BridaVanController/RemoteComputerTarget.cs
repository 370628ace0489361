namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Target computer hosted remotely behind the <b>ControllerAPI gRPC API</b>.
/// </summary>
public sealed class RemoteComputerTarget : ComputerTarget
{
    /// <inheritdoc/>
    public RemoteComputerTarget(
        string address,
        string description,
        int display = 1,
        string? computerId = null,
        bool useProxy = false,
        bool startExecutionOnConnect = true)
        : base(address, description, display, computerId, useProxy, startExecutionOnConnect)
    {
    }
}
