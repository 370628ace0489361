using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Devices.Services;

/// <summary>
/// Reads the machine's process table, by the controller's executable name. The only thing in
/// the device tree that does — a test substitutes a fake rather than killing a real process.
/// </summary>
public sealed class SystemControllerProcesses : IControllerProcesses
{
    /// <inheritdoc />
    public IReadOnlyList<IControllerProcess> Find() =>
        Process.GetProcessesByName("BridavanRemoteDeviceController").Select(process => (IControllerProcess)new SystemControllerProcess(process)).ToList();

    private sealed class SystemControllerProcess : IControllerProcess
    {
        /// <summary>
        /// POSIX number for SIGTERM. It asks the process to shut down on its own terms, unlike the
        /// kill that may follow.
        /// </summary>
        private const int SigTerm = 15;

        private readonly Process _process;

        public SystemControllerProcess(Process process) => _process = process;

        public int Id => _process.Id;

        public bool HasExited
        {
            get
            {
                try
                {
                    return _process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    // A Process the system table no longer knows has gone, so nothing is
                    // holding anything from it.
                    return true;
                }
                catch (Win32Exception)
                {
                    // A handle the caller is not permitted to query: it may still be running.
                    return false;
                }
            }
        }

        /// <summary>Sends a signal to a process.</summary>
        /// <param name="pid">the PID to signal.</param>
        /// <param name="signal">the signal to send; <c>15</c> is SIGTERM.</param>
        /// <returns>zero when delivered.</returns>
        [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
        private static extern int SendSignal(int pid, int signal);

        public bool TryRequestStop()
        {
            try
            {
                // Windows has no SIGTERM, so it gets a close message to its main window instead.
                // That returns false when there is no window to close, which leaves the kill to do
                // the work. Elsewhere, libc kill returns zero once the signal is delivered, not
                // once the process has exited.
                return OperatingSystem.IsWindows()
                    ? _process.CloseMainWindow()
                    : SendSignal(_process.Id, SigTerm) == 0;
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or PlatformNotSupportedException)
            {
                // It exited, or its handle refuses even a close request: the wait that follows
                // re-checks HasExited and is the single place that decides.
                return false;
            }
        }

        public void Kill()
        {
            try
            {
                // Child processes are ended too, so none outlive the controller.
                _process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException or AggregateException)
            {
                // Exited, lost the race, or the OS will not end it. The wait that follows
                // re-checks HasExited.
            }
        }

        public Task WaitForExitAsync(CancellationToken cancellationToken) => _process.WaitForExitAsync(cancellationToken);
    }
}
