using BridaVan.Shared;
using BridaVan.TestCenter.Services;
using Photino.NET;

namespace BridaVan.Desktop.Mac.Services;

/// <summary>
/// Mac <see cref="IAppLifecycle"/>: closing the window asks the run-activity bridge
/// whether the close may proceed and cancels it otherwise; Quit closes the window,
/// so it goes through the same check, or exits when no window is attached.
/// </summary>
public sealed class MacAppLifecycle : IAppLifecycle
{
    private readonly RunActivityBridge _runActivity;
    private PhotinoWindow? _window;

    public MacAppLifecycle(RunActivityBridge runActivity) => _runActivity = runActivity;

    public void Attach(PhotinoWindow window)
    {
        _window = window;
        // Photino cancels the close when the handler returns true, so the close goes ahead only
        // when the bridge allows it.
        window.WindowClosing += (_, _) => !_runActivity.TryRequestClose();
    }

    /// <summary>
    /// Quitting is always offered; active runs are handled by the close check rather than here.
    /// </summary>
    public bool CanQuit => true;

    public void Quit()
    {
        if (_window is not null)
        {
            // Closing the window goes through WindowClosing, so a blocked close also blocks Quit.
            _window.Close();
            return;
        }

        // Only reached before Attach, when no window can veto the exit.
        Environment.Exit(0);
    }
}
