using BridaVan.TestCenter.Services;
using Microsoft.Extensions.Logging;

namespace BridaVan.Desktop.Windows.Services;

/// <summary>
/// Windows app lifecycle implementation.
/// </summary>
public sealed class WindowsAppLifecycle : IAppLifecycle
{
    public bool CanQuit => true;

    public void Quit()
    {
        // Ends the WinForms message loop, which closes every open form.
        System.Windows.Forms.Application.Exit();
    }
}
