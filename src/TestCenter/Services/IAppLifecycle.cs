namespace BridaVan.TestCenter.Services;

/// <summary>
/// The host app's own life: whether it can be quit from inside the UI, and quitting it.
/// </summary>
public interface IAppLifecycle
{
    /// <summary>False where the host has no app to exit; the UI then offers no quit.</summary>
    bool CanQuit { get; }

    void Quit();
}
