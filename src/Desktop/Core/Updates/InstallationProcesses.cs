using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace BridaVan.Desktop.Core.Updates;

/// <summary>
/// The processes running from an installation — test scripts spawned by this app and the
/// installation's Plugin Host — which a replacement cannot run alongside.
/// </summary>
public static class InstallationProcesses
{
    /// <summary>How long a closed process gets to exit before the attempt counts as failed.</summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(10);

    /// <summary>The processes running a program from the installation in <paramref name="installPath"/>.</summary>
    /// <param name="installPath">The installation's root folder.</param>
    /// <returns>Those processes. The caller closes and disposes them.</returns>
    public static IReadOnlyList<Process> Find(string installPath)
    {
        // The folder ends in exactly one separator so a sibling folder sharing the name prefix
        // does not match.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath))
                     + Path.DirectorySeparatorChar;
        var found = new List<Process>();
        foreach (var process in Process.GetProcesses())
        {
            // The running app itself is never returned, even though it runs from the installation.
            if (process.Id != Environment.ProcessId && RunsFrom(process, folder))
            {
                found.Add(process);
            }
            else
            {
                // Every process not returned is disposed here; the returned ones are the caller's
                // to dispose.
                process.Dispose();
            }
        }

        return found;
    }

    /// <summary>The confirmation message naming the programs to be closed.</summary>
    public static string CloseQuestion(IReadOnlyList<string> programs)
    {
        return "An update of BridaVan Desktop is ready to install. These programs run from the "
               + "installation and must close first:\n\n"
               + string.Join("\n", programs)
               + "\n\nClose them now? A test run in another BridaVan Desktop window stops, and "
               + "unsaved changes there are lost.";
    }

    /// <summary>How a process is named in the confirmation message.</summary>
    public static string Describe(Process process)
    {
        return $"{process.ProcessName} (PID {process.Id})";
    }

    /// <summary>
    /// Closes the processes, children included.
    /// </summary>
    /// <param name="processes">The processes to close.</param>
    /// <returns>The processes that would not close.</returns>
    public static IReadOnlyList<Process> Close(IReadOnlyList<Process> processes)
    {
        return processes.Where(process => !TryClose(process)).ToList();
    }

    private static bool TryClose(Process process)
    {
        try
        {
            // Kill(true) takes the whole tree, so children started by a test script go too.
            process.Kill(true);
            // A process still alive after the ten-second wait counts as not closed.
            return process.WaitForExit(ExitWait);
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException means the process has already exited, which counts as
            // closed.
            return true;
        }
        catch (Exception e) when (e is Win32Exception or AggregateException)
        {
            return false;
        }
    }

    private static bool RunsFrom(Process process, string folder)
    {
        try
        {
            // Reading MainModule of another user's or a protected process throws; such a process
            // is treated as not from the installation.
            var path = process.MainModule?.FileName;
            // The comparison ignores case, as Windows paths do.
            return path is not null && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }
}
