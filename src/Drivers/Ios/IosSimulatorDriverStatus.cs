namespace BridaVan.Drivers.Ios;

public sealed record IosSimulatorDriverStatus(bool IsConnected, string Endpoint) : DriverStatus
{
    /// <summary>
    /// Ready exactly when the driver holds a connected device layer.
    /// </summary>
    public override bool IsReady => IsConnected;
}
