using System.Windows.Forms;
using BridaVan.UI.Services;

namespace BridaVan.Desktop.Windows.Services;

/// <summary>
/// Windows <see cref="IWindowChrome"/> implementation. Holds the host WinForms form
/// and drives it via WinForms APIs.
/// </summary>
public sealed class WindowChromeBridge : IWindowChrome
{
    private Form? _form;

    public void Attach(Form form) => _form = form;

    public void Minimize() => Invoke(f => f.WindowState = FormWindowState.Minimized);

    public void ToggleMaximize() => Invoke(f => f.WindowState = f.WindowState == FormWindowState.Maximized
        ? FormWindowState.Normal
        : FormWindowState.Maximized);

    public void Close() => Invoke(f => f.Close());

    /// <summary>
    /// Does nothing before Attach or after the form is disposed, so calls made during shutdown are
    /// dropped.
    /// </summary>
    private void Invoke(Action<Form> action)
    {
        var form = _form;
        if (form is null || form.IsDisposed)
            return;

        // From another thread the action is queued with BeginInvoke and this returns before it
        // runs.
        if (form.InvokeRequired)
            form.BeginInvoke(new Action(() => action(form)));
        else
            action(form);
    }
}
