using System.Windows.Forms;

namespace BridaVan.Desktop.Windows.Auth;

/// <summary>
/// Raises the app again after a sign-in or sign-out that went through the system browser.
/// </summary>
internal static class WindowHelper
{
    /// <summary>
    /// Restores the main form if it is minimized and activates it. With no form open, nothing
    /// happens.
    /// </summary>
    public static void BringToFront()
    {
        var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
        if (form is null || form.IsDisposed)
            return;

        // The sign-in completes off the UI thread, so the form is raised on its own thread.
        form.BeginInvoke(new Action(() =>
        {
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.BringToFront();
            form.Activate();
        }));
    }
}
