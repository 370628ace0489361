namespace BridaVan.Devices.Services;

public interface IControllerProcess
{
    int Id { get; }
    bool HasExited { get; }

    /// Asks it to go, returning at once — whether the request reached
    /// anything that will notice it. Closing is how a controller is meant to
    /// be ended; killing it is the last resort.
    /// False when it is already gone or no longer hears asks.
    bool TryRequestStop();

    /// <summary>
    /// Meant only for when TryRequestStop returned false or the process does not exit after it.
    /// </summary>
    void Kill();

    /// Completes when it has exited.
    Task WaitForExitAsync(CancellationToken cancellationToken);
}
