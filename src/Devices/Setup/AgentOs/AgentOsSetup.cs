using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Devices.Declarations.Setup;

namespace BridaVan.Devices.Setup.AgentOs;

/// <summary>
/// The client AgentOS setup resource: installs the AgentOS controller when no installed
/// one is found.
/// </summary>
public sealed class AgentOsSetup : SetupBase
{
    private readonly AgentOsInstaller _installer;
    private readonly Func<bool> _isSupported;

    public const string Id = "agentos";

    /// <summary>The one durable operation a client AgentOS setup declares.</summary>
    public static SetupOperation Install { get; } = new(
        "install",
        "Install AgentOS",
        "Downloads AgentOS from BridaVan, checks its signature, and installs it for this computer.",
        "download",
        RequiresConsent: true,
        IsDestructive: false,
        Removes: false);

    public AgentOsSetup(AgentOsInstaller installer, Func<bool>? isSupported = null)
        : base(Id, "AgentOS", null, "The BridaVan Remote Device Controller, which a desktop test on this computer runs through.")
    {
        _installer = installer;
        _isSupported = isSupported ?? (() => AgentOsInstaller.IsSupported);
    }

    /// <inheritdoc />
    protected override async Task<IReadOnlyList<Prerequisite>> ReadPrerequisitesAsync(
        CancellationToken cancellationToken)
    {
        // already installed — nothing to install
        if (await _installer.FindInstalledAsync() is { } installedPath)
        {
            // The prerequisite is met and carries the found path as its detail, so the status
            // shows where AgentOS is.
            return [
                new Prerequisite("Install AgentOS", true, PrerequisiteKind.File,
                    installedPath),
            ];
        }

        // Supported is checked only when nothing is installed, so a build set by hand on an
        // unsupported machine still reports as installed.
        return _isSupported()
            ? [
                new Prerequisite("Install AgentOS", false, PrerequisiteKind.File,
                    "AgentOS runs a desktop test on this computer. Install it here, or set the controller path " +
                    "in Settings → AgentOS to one you installed.", Installable: true),
            ]
            : [Unavailable(AgentOsAvailability.IsIntelMac)];
    }

    /// <summary>
    /// AgentOS cannot run here because the machine is not one of its targets.
    /// Public so other setup reads can give the same answer.
    /// </summary>
    public static Prerequisite Unavailable(bool intelMac) => intelMac
        ? new Prerequisite("a Mac with Apple Silicon", false, PrerequisiteKind.Device,
            "AgentOS is not yet available for Intel Macs. Run desktop tests on a Mac with Apple Silicon, on " +
            "Windows or on Linux. If you have an AgentOS build for this Mac, set its path in Settings → AgentOS.")
        : new Prerequisite("Windows, Linux or a Mac with Apple Silicon", false, PrerequisiteKind.Device,
            "AgentOS is not available for this operating system. Run desktop tests on Windows, Linux or a Mac " +
            "with Apple Silicon.");

    /// <inheritdoc />
    protected override IReadOnlyList<SetupOperation> Offered
        => Status is SetupStatus.Missing
            ? [Install]
            : [];

    /// <inheritdoc />
    protected override Task RunAsync(
        SetupOperation operation,
        IProgress<SetupProgress> progress,
        CancellationToken cancellationToken)
        => operation.Id switch
        {
            "install" => _installer.InstallAsync(new Percent(progress), cancellationToken),
            _ => throw new NotSupportedException(
                $"'{operation.Id}' is declared by {SetupId}, and no dispatch handles it."),
        };

    /// <summary>Reports the controller's own download percentage as durable progress
    /// instead of discarding it, so the UI's progress column shows more than an
    /// indeterminate spinner.</summary>
    private sealed class Percent(IProgress<SetupProgress> progress) : IProgress<int>
    {
        /// <summary>
        /// The controller's percentage is passed through unchanged; the message stays fixed because
        /// only the download stage reports.
        /// </summary>
        public void Report(int value)
            => progress?.Report(new SetupProgress("Downloading AgentOS…", Percent: value));
    }
}
