namespace BridaVan.Run.Headless;

/// <summary>
/// Whether the CLI may start a browser at all: not over SSH, and on Linux only where a display
/// server is named.
/// </summary>
internal static class CliBrowser
{
    private static readonly string[] SshVariables = ["SSH_CONNECTION", "SSH_CLIENT", "SSH_TTY"];

    /// <summary>
    /// A variable set to an empty string does not count as an SSH session.
    /// </summary>
    public static bool InSshSession(Func<string, string?> variable) =>
        SshVariables.Any(name => variable(name) is { Length: > 0 });

    public static bool CanOpen(Func<string, string?> variable)
    {
        if (InSshSession(variable))
        {
            return false;
        }

        // Outside Linux a desktop is assumed; on Linux an X or Wayland display must be named.
        return !OperatingSystem.IsLinux()
               || variable("DISPLAY") is { Length: > 0 } || variable("WAYLAND_DISPLAY") is { Length: > 0 };
    }

    /// <summary>
    /// Starts the system's registered handler for <paramref name="url"/> - the default browser for an
    /// <c>http(s)</c> URL. The process is not waited for. Reports whether the start succeeded, and
    /// disposes the process handle where one comes back.
    /// </summary>
    public static bool Open(string url)
    {
        try
        {
            // UseShellExecute makes the OS choose the handler; without it the URL would be run as
            // a program name.
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });

            // Not waited for: the CLI only hands the URL over and returns to its prompt.
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No handler for the URL, or the start itself failed: the CLI cannot open it, and the
            // caller falls back to printing it.
            return false;
        }
    }
}
