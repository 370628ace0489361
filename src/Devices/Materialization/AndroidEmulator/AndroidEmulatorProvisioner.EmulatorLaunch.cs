using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Setup;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <remarks>
    /// The retry's escalation toggles — an empty record is the clean first launch.
    /// </remarks>
    private readonly record struct BootRetry(
        bool Software = false,
        bool ColdBoot = false);

    /// <summary>
    /// One emulator run and the stage its boot is waiting in.
    /// </summary>
    private sealed class BootAttempt
    {
        /// <summary>
        /// Every new run starts back at the Launch stage with a fresh clock, so a relaunch gets the
        /// full bounds again.
        /// </summary>
        public BootAttempt(IStartedProcess process, IReadOnlyList<string> before, BootRetry retry)
        {
            Process = process;
            Before = before;
            Retry = retry;
            Start = DateTimeOffset.UtcNow;
            Phase = AndroidEmulatorPhases.Launch;
            PhaseSince = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// The run's process, for crash detection and teardown.
        /// </summary>
        public IStartedProcess Process { get; }

        /// <summary>
        /// The emulator serials that were running before this run was launched, so its own serial
        /// can be told apart.
        /// </summary>
        public IReadOnlyList<string> Before { get; }

        /// <summary>
        /// The boot toggles this run launched with, the basis for the next relaunch.
        /// </summary>
        public BootRetry Retry { get; }

        /// <summary>
        /// Instant the attempt started.
        /// </summary>
        public DateTimeOffset Start { get; }

        /// <summary>
        /// The run's serial: once known it is kept.
        /// </summary>
        public string? Serial { get; set; }

        /// <summary>
        /// The stage the loop is waiting in; advances Launch to AdbOnline to BootCompleted.
        /// Each stage has its own bound, so a hang names the stage it hangs in.
        /// </summary>
        public InstancePhase Phase { get; set; }

        /// <summary>
        /// When the current <see cref="Phase"/> began: its bound runs from here.
        /// </summary>
        public DateTimeOffset PhaseSince { get; set; }

        /// <summary>
        /// Whether this launch has already used its one idle-server restart.
        /// </summary>
        public bool AdbServerRestartTried { get; set; }
    }
}
