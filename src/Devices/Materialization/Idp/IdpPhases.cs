using System;
using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>
/// Progress phases narrated by <see cref="IdpInstance"/>.
/// </summary>
public static class IdpPhases
{
    /// <summary>
    /// Shared by every job phase and the address wait, so changing it moves all of them at once.
    /// </summary>
    private static readonly TimeSpan DefaultJobTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// DefaultJobTimeout uses a literal 15 rather than this constant, so editing it alone changes
    /// nothing.
    /// </summary>
    private const int DefaultJobMinutes = 15;

    private const int DefaultAgentOsMinutes = 6;

    /// <summary>
    /// Create, start, stop and delete all share the key "job"; only the label tells them apart.
    /// </summary>
    public static InstancePhase CreateJob { get; } =
        new("job", "Creating VM…", DefaultJobTimeout);

    public static InstancePhase StartJob { get; } =
        new("job", "Starting VM…", DefaultJobTimeout);

    /// <summary>
    /// Waiting for the platform to publish a network address after the VM has started.
    /// </summary>
    public static InstancePhase Address { get; } =
        new(
            "address",
            "Waiting for network…",
            DefaultJobTimeout,
            "The platform reports the VM as started but has published no address for it. Check the VM in the IDP console.");

    /// <summary>
    /// Uses a shorter six minute limit than the jobs, and its guidance says the VM stays running
    /// after a timeout.
    /// </summary>
    public static InstancePhase AgentOs { get; } =
        new(
            "agentOs",
            "Waiting for AgentOS…",
            TimeSpan.FromMinutes(DefaultAgentOsMinutes),
            "Three common causes: Netbird isn't connected on this machine, this VM's image doesn't have AgentOS installed and running, or AgentOS listens on a different port (set Port in the profile). The VM is left running, so fix the cause and press Reconnect.");

    public static InstancePhase StopJob { get; } =
        new("job", "Stopping VM…", DefaultJobTimeout);

    public static InstancePhase DeleteJob { get; } =
        new("job", "Deleting VM…", DefaultJobTimeout);
}
