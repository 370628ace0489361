using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BridaVan.Agent.Surface;

/// <summary>
/// The running BridaVan Remote Device Controller application processes visible to the current
/// operating-system account.
/// </summary>
public sealed class SystemControllerProcesses : IControllerProcesses
{
    /// <inheritdoc />
    public IReadOnlyList<IControllerProcess> Find()
    {
        // Matches by exact process name, so only processes this account can see are returned; an
        // empty list means nothing to stop.
        return Process.GetProcessesByName("BridavanRemoteDeviceController")
            .Select(process => (IControllerProcess)new SystemControllerProcess(process))
            .ToList();
    }

    /// <summary>
    /// One running controller process. Failures while reading or signalling it are turned into
    /// results instead of exceptions.
    /// </summary>
    private sealed class SystemControllerProcess : IControllerProcess
    {
        private readonly Process _process;

        public SystemControllerProcess(Process process)
        {
            _process = process;
        }

        public int Id => _process.Id;

        /// <inheritdoc />
        /// <remarks>
        /// A process that can no longer be looked up counts as exited; one whose state the
        /// operating system refuses to report counts as still running.
        /// </remarks>
        public bool HasExited
        {
            get
            {
                try
                {
                    // Process.HasExited throws InvalidOperationException when no process is
                    // associated, which is treated as exited, and Win32Exception when the state
                    // cannot be read, which is treated as running so the caller keeps waiting or
                    // kills.
                    return _process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Asks the process to stop: on Windows by closing its main window, elsewhere by sending
        /// it TERM. Returns false when the request could not be made.
        /// </summary>
        public bool TryRequestStop()
        {
            try
            {
                // CloseMainWindow returns false when the process has no main window, so a
                // windowless controller on Windows is left to the kill round.
                return OperatingSystem.IsWindows()
                    ? _process.CloseMainWindow()
                    : SendSignal(_process.Id, SigTerm) == 0;
            }
            catch (Exception caught)
                when (caught is InvalidOperationException
                    or System.ComponentModel.Win32Exception
                    or PlatformNotSupportedException)
            {
                return false;
            }
        }

        public void Kill()
        {
            try
            {
                // Killing the whole tree also ends child processes the controller started, so none
                // keep holding the port after the parent is gone.
                _process.Kill(entireProcessTree: true);
            }
            catch (Exception caught)
                when (caught is InvalidOperationException
                    or System.ComponentModel.Win32Exception
                    or NotSupportedException
                    or AggregateException)
            {
                // Already gone, or the operating system refuses the signal: either way the next
                // check re-reads the exit state instead of trusting this attempt.
            }
        }

        public Task WaitForExitAsync(CancellationToken cancellationToken)
        {
            return _process.WaitForExitAsync(cancellationToken);
        }

        // Sends a POSIX signal to the process with the given identifier.
        // First parameter is the process identifier, the second the signal number.
        // Returns zero on success, -1 when the process cannot be signalled.
        [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
        private static extern int SendSignal(int pid, int signal);

        /// <summary>
        /// POSIX SIGTERM, which the process may handle and exit cleanly, unlike the later kill.
        /// </summary>
        private const int SigTerm = 15;
    }
}
