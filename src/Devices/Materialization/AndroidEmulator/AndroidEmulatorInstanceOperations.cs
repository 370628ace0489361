using BridaVan.Devices.Declarations.Provisioning;
using static BridaVan.Devices.Declarations.Provisioning.InstanceState;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

/// <summary>
///     The operations an emulator device can be told to perform, each with its display text, icon,
///     whether it is destructive, the states it starts from, the state while it runs, the states it
///     ends in, and the phases shown while it runs (<see cref="AndroidEmulatorPhases" />).
/// </summary>
public static class AndroidEmulatorInstanceOperations
{
    /// <summary>Materializes the device from its spec: download the system image, then create the AVD.</summary>
    public static InstanceOperation Create { get; } = new(
        "create",
        "Create AVD",
        "Create the AVD from its system image.",
        "plus",
        false,
        [Nonexistent],
        Creating,
        [Materialized],
        [AndroidEmulatorPhases.Download, AndroidEmulatorPhases.CreateAvd]);

    /// <summary>Launches an idle device's emulator and waits for it to boot.</summary>
    public static InstanceOperation Start { get; } = new(
        "start",
        "Start emulator",
        "Boot the emulator.",
        "play",
        false,
        [Materialized],
        Starting,
        [Running],
        [AndroidEmulatorPhases.Launch, AndroidEmulatorPhases.AdbOnline, AndroidEmulatorPhases.BootCompleted]);

    /// <summary>Stops a running device and leaves it materialized.</summary>
    public static InstanceOperation Stop { get; } = new(
        "stop",
        "Stop emulator",
        "Shut the emulator down. The AVD and its data stay.",
        "square",
        false,
        [Running],
        Stopping,
        [Materialized],
        [AndroidEmulatorPhases.Exit]);

    /// <summary>Removes the device's AVD.</summary>
    public static InstanceOperation Delete { get; } = new(
        "delete",
        "Delete AVD",
        "Delete the AVD and everything stored on it.",
        "trash-2",
        true,
        [Materialized, Failed],
        Removing,
        [Nonexistent],
        [AndroidEmulatorPhases.Exit, AndroidEmulatorPhases.DeleteAvd]);

    /// <summary>Every operation an emulator device offers, in display order.</summary>
    public static IReadOnlyList<InstanceOperation> All { get; } =
        [Create, Start, Stop, Delete];
}
