namespace BridaVan.Devices.Setup;

/// <summary>
/// A process that has been started, with its captured output.
/// </summary>
public interface IStartedProcess
{
    bool HasExited { get; }

    /// <summary>
    /// Read this only after HasExited is true.
    /// </summary>
    int ExitCode { get; }

    string Stdout { get; }

    string Stderr { get; }

    /// <summary>
    /// Ends the process without waiting for it to exit.
    /// </summary>
    void Kill();
}
