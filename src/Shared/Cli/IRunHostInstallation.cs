namespace BridaVan.Shared.Cli;

/// <summary>
/// The CLI's run host as this machine manages it: the daemon behind the command, and the registration
/// that brings it back after a reboot.
/// </summary>
public interface IRunHostInstallation
{
    /// <summary>
    /// Whether this platform offers the run host. A false here means hiding the option, not a broken install.
    /// </summary>
    bool Available { get; }

    /// <summary>
    /// Whether the registration can be written.
    /// </summary>
    bool CanRegister { get; }

    /// <summary>
    /// Whether the registration is written.
    /// </summary>
    bool IsRegistered { get; }

    /// <summary>
    /// Writes the registration so the daemon relaunches after a reboot.
    /// </summary>
    void Register();

    /// <summary>
    /// Removes the registration, so the daemon no longer comes back after a reboot.
    /// </summary>
    void Unregister();

    /// <summary>
    /// Launches the daemon now; whether it returns after a reboot depends on the registration, not
    /// this call.
    /// </summary>
    void Start();

    /// <summary>
    /// Has no parameters, so the sign-in is handled by the implementation, not passed in by the
    /// caller.
    /// </summary>
    void SignIn();
}
