namespace BridaVan.TestCenter.Services;

/// <summary>
/// The default on platforms without an app to exit (Blazor Web App) — CanQuit is false, so
/// the window's close stays disabled. The MAUI shell registers the platform implementation.
/// </summary>
public sealed class NullAppLifecycle : IAppLifecycle
{
    /// <summary>
    /// Always false, so hosts keep quitting disabled and Quit is never expected to act.
    /// </summary>
    public bool CanQuit => false;

    public void Quit()
    {
        // No-op: CanQuit is false, so the window's close button stays disabled on this host.
    }
}
