namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Access to the consoles of running emulators.
/// </summary>
public interface IEmulatorConsoles
{
    /// <summary>
    /// Lists the emulators whose consoles are running.
    /// </summary>
    Task<IReadOnlyList<RunningEmulator>> ListAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stops the instance whose console listens on <paramref name="consolePort"/>.
    /// </summary>
    Task KillAsync(int consolePort, CancellationToken cancellationToken);
}
