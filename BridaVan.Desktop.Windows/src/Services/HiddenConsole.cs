using System.Runtime.InteropServices;

namespace BridaVan.Desktop.Windows.Services;

/// <summary>
/// Gives a `WinExe` process an output a terminal can show.
///
/// A Windows GUI subsystem process gets no console, so output written with
/// `Console.WriteLine` goes nowhere unless this process is attached to a console.
/// </summary>
internal static class HiddenConsole
{
    /// <summary>
    /// uint.MaxValue is ATTACH_PARENT_PROCESS, meaning the console of the process that launched
    /// this one.
    /// </summary>
    private const uint ATTACH_PARENT_PROCESS = uint.MaxValue;
    private const int SW_HIDE = 0;

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool AllocConsole();

    [DllImport("user32")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    /// <summary>
    /// Attaches to a console in this order, and never opens one of its own
    /// while a console is already attached:
    /// <list type="number">
    /// <item><description>Keeps a console that is already attached.</description></item>
    /// <item><description>To the launching console (`AttachConsole(ATTACH_PARENT_PROCESS)`).</description></item>
    /// <item><description>Only then to a newly allocated console, which is hidden again.</description></item>
    /// </list>
    /// </summary>
    public static void EnsureAttached()
    {
        // Any console already attached is kept, so no second one is created.
        if (GetConsoleWindow() != 0)
            return;

        // Succeeds when launched from a terminal, and output then appears in that terminal.
        if (AttachConsole(ATTACH_PARENT_PROCESS))
            return;

        // If allocation fails too, the process runs with no console, and writes to Console go
        // nowhere.
        if (!AllocConsole())
            return;

        var window = GetConsoleWindow();
        // The new console window is hidden straight away so no empty window shows beside the app.
        if (window != 0)
            ShowWindow(window, SW_HIDE);
    }

    [DllImport("kernel32")]
    private static extern nint GetConsoleWindow();
}
