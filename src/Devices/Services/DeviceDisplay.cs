using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Services;

/// <summary>
/// How a device's session reads to whoever is looking at it — the words, never the
/// session.
/// </summary>
/// <remarks>
/// Pure functions of a <see cref="DeviceState"/>: no session, no view model, so every
/// surface that shows a device renders the same picture.
/// </remarks>
public static class DeviceDisplay
{
    /// <summary>The device's own words for where it stands.</summary>
    public static string StatusLabel(DeviceState state) => state.Connection switch
    {
        DeviceConnectionState.WaitingForInstance => "waiting…",
        DeviceConnectionState.Connecting => "connecting…",
        DeviceConnectionState.Reconnecting => "reconnecting…",
        DeviceConnectionState.Disconnecting => "disconnecting…",
        DeviceConnectionState.RestartingController => "restarting controller…",
        DeviceConnectionState.Connected => "connected",
        DeviceConnectionState.NotReady => "not ready",
        DeviceConnectionState.Failed => "connect failed",
        _ => "not connected",
    };

    /// <summary>The status label, as a sentence — what it amounts to rather than what it is called.</summary>
    public static string StatusTooltip(DeviceState state, string machineNoun) => state.Connection switch
    {
        DeviceConnectionState.WaitingForInstance =>
            $"Waiting for the {machineNoun} to come up — nothing is being dialled yet. BridaVan Agent OS is contacted once it's booted.{DetailSuffix(state)}",
        DeviceConnectionState.Connecting => $"Dialling BridaVan Agent OS on the device.{DetailSuffix(state)}",
        DeviceConnectionState.Reconnecting => $"Re-dialling BridaVan Agent OS on the same {machineNoun} — it keeps running.",
        DeviceConnectionState.Disconnecting => "Releasing the session and closing the connection. This is the transition; it becomes \"not connected\" once it completes.",
        DeviceConnectionState.RestartingController => "Force-restarting the BridaVan AgentOS Controller on this computer: " + RestartStepTooltip(state),
        DeviceConnectionState.Connected => "BridaVan Agent OS answered and the session is ready — the agent can drive this device.",
        DeviceConnectionState.NotReady => "Connected, but a device of it is not ready: its connection dropped or it stopped answering. Disconnect, then connect again.",
        DeviceConnectionState.Failed => "The last attempt failed; the reason is in the banner below. The device may still be reachable.",
        _ => "No session. Nothing is connected to this device right now.",
    };

    /// <summary>What the tooltip says of one step of a forced controller restart.</summary>
    private static string RestartStepTooltip(DeviceState state) => state.ControllerRestart switch
    {
        ControllerRestartPhase.Disconnecting => "releasing this profile's session first.",
        ControllerRestartPhase.Stopping => "stopping every BridavanRemoteDeviceController process.",
        ControllerRestartPhase.Starting => "starting a fresh controller and connecting to it.",
        _ => "in progress.",
    };

    /// <summary>Whether a device's machine has a program of its own to start and stop.</summary>
    /// <remarks>
    /// A web device, or one whose machine is provisioned from here — as opposed to one
    /// whose machine this program is only dialling.
    /// </remarks>
    public static bool LaunchesDevice(Profile profile) =>
        profile is DeviceProfile device && (device.Provision is not null || device.Client is WebClientSpec);

    /// <summary>
    /// Whether the flow may (re)dial this device's BridaVan Agent OS server now.
    /// </summary>
    /// <remarks>
    /// Never while an environment drives the device or is in flight; always while the
    /// device holds a connection; otherwise only for a leased machine that is online.
    /// </remarks>
    public static bool OffersReconnect(DeviceState state, bool leased, bool environmentDrives)
    {
        // An environment that drives the device, or one in flight, blocks reconnect even when this
        // device holds a connection.
        if (environmentDrives || state.EnvironmentInFlight is not null) return false;
        if (state.HoldsConnection) return true;

        // Without a held connection, only a leased machine reported Online can be dialled. Any
        // other instance state, or no known instance, offers nothing.
        return leased && state.Instance is InstanceState.Online;
    }

    /// <summary>
    /// Whether the machine operations may be offered on a device.
    /// </summary>
    public static bool OffersInstanceOperations(
        DeviceState state, bool busy, bool heldElsewhere, bool environmentDrives) =>
        !busy && !heldElsewhere && !environmentDrives && state.EnvironmentInFlight is null;

    /// <summary>
    /// The primary button's label — what pressing it will do, and how things stand.
    /// </summary>
    /// <remarks>
    /// An instance transition in flight takes precedence over the connection state.
    /// </remarks>
    public static string PrimaryLabel(DeviceState state, bool launches)
    {
        // A create, start, stop or terminate in progress hides the connect and disconnect verbs
        // until it ends.
        if (state.InstanceTransition is { } transition) return InstanceTransitionLabel(transition, state);
        return ConnectionLabel(state, launches);
    }

    /// <summary>The label while the instance itself is changing state.</summary>
    private static string InstanceTransitionLabel(InstanceState transition, DeviceState state) => transition switch
    {
        InstanceState.Creating => PhaseOr(state, "Creating…"),
        InstanceState.Starting => PhaseOr(state, "Starting…"),
        InstanceState.Stopping => "Stopping…",
        _ => "Terminating…",
    };

    /// <summary>
    /// The label from the connection state — launch verbs for a device this program
    /// starts, dial verbs otherwise.
    /// </summary>
    private static string ConnectionLabel(DeviceState state, bool launches) => state.Connection switch
    {
        DeviceConnectionState.WaitingForInstance => PhaseOr(state, "Starting…"),
        DeviceConnectionState.Reconnecting => "Reconnecting…",
        DeviceConnectionState.RestartingController => RestartStepLabel(state),
        DeviceConnectionState.Failed => "Retry",
        _ => launches ? LaunchVerb(state) : DialVerb(state),
    };

    /// <summary>What the button reads while a forced controller restart runs.</summary>
    private static string RestartStepLabel(DeviceState state) => state.ControllerRestart switch
    {
        ControllerRestartPhase.Disconnecting => "Disconnecting…",
        ControllerRestartPhase.Stopping => "Stopping controller…",
        ControllerRestartPhase.Starting => "Starting controller…",
        _ => "Restarting…",
    };

    /// <summary>
    /// Launch wording for devices this program starts: Connected and NotReady both offer Stop,
    /// since a NotReady session still holds its drivers.
    /// </summary>
    private static string LaunchVerb(DeviceState state) => state.Connection switch
    {
        DeviceConnectionState.Connecting => PhaseOr(state, "Starting…"),
        DeviceConnectionState.Disconnecting => "Stopping…",
        DeviceConnectionState.Connected or DeviceConnectionState.NotReady => "Stop",
        _ => "Start",
    };

    /// <summary>
    /// Dial wording: the same states as LaunchVerb, for a machine this program only connects to.
    /// </summary>
    private static string DialVerb(DeviceState state) => state.Connection switch
    {
        DeviceConnectionState.Connecting => "Connecting…",
        DeviceConnectionState.Disconnecting => "Disconnecting…",
        DeviceConnectionState.Connected or DeviceConnectionState.NotReady => "Disconnect",
        _ => "Connect",
    };

    /// <summary>
    /// What an agent run's waiting pane says while its device is raised.
    /// </summary>
    /// <remarks>
    /// A reported phase wins over the connection's own wording, except once the
    /// device is connected or has failed.
    /// </remarks>
    public static string RunWaitText(string deviceName, DeviceState state, string? failure) => state.Connection switch
    {
        DeviceConnectionState.Connected => $"'{deviceName}' is connected. Starting the agent…",
        DeviceConnectionState.Failed => $"'{deviceName}' did not connect: {failure}",
        _ when state.Phase is { } phase => StartingText(deviceName, phase),
        DeviceConnectionState.WaitingForInstance => $"Waiting for '{deviceName}' to start…",
        DeviceConnectionState.Connecting or DeviceConnectionState.Reconnecting => $"Connecting '{deviceName}'…",
        DeviceConnectionState.Disconnecting => $"Closing the earlier session of '{deviceName}'…",
        DeviceConnectionState.RestartingController => $"Restarting the controller of '{deviceName}'…",
        _ => $"Waiting for '{deviceName}'…",
    };

    /// <summary>What the run waits on, while its device is being raised.</summary>
    public static string ConnectText(ConnectProgress progress) => progress.Step switch
    {
        ConnectStep.Connected => $"'{progress.DeviceName}' is connected. Starting the agent…",
        ConnectStep.ClosingEarlierSession => $"Closing the earlier session of '{progress.DeviceName}'…",
        ConnectStep.Starting when progress.Phase is { } phase => StartingText(progress.DeviceName, phase),
        ConnectStep.Starting => $"Starting '{progress.DeviceName}'…",
        ConnectStep.Started => $"'{progress.DeviceName}' is started.",
        _ => $"Connecting '{progress.DeviceName}'…",
    };

    /// <summary>The phase the device and the instance report, in the words the user is given.</summary>
    public static string StartingText(string deviceName, ProvisionProgress phase) =>
        $"Starting '{deviceName}': {phase.Phase}{PhaseSuffix(phase)}";

    private static string PhaseSuffix(ProvisionProgress phase)
    {
        // An empty detail string is treated like a missing one, so no bare separator appears.
        var suffix = phase.Detail is { Length: > 0 } detail ? " · " + detail : "";
        // Percent is appended after the detail. With detail "disk" and 40 the suffix is " · disk ·
        // 40 %"; with no detail it is " · 40 %".
        return phase.Percent is { } percent ? suffix + " · " + percent + " %" : suffix;
    }

    /// <summary>The reported phase, or the fallback until one is reported.</summary>
    private static string PhaseOr(DeviceState state, string fallback) => state.Phase?.Phase ?? fallback;

    /// <summary>The reported phase detail in parentheses; empty when there is none.</summary>
    private static string DetailSuffix(DeviceState state) =>
        state.Phase?.Detail is { Length: > 0 } detail ? " (" + detail + ")" : "";

    /// <summary>
    /// The instance's lifecycle in the words the rows use — the power the program
    /// turns on and off, as opposed to whether AgentOS answers on it.
    /// </summary>
    public static string InstanceLabel(InstanceState state) => state switch
    {
        InstanceState.Terminated => "terminated",
        InstanceState.Creating => "creating…",
        InstanceState.Offline => "offline",
        InstanceState.Starting => "starting…",
        InstanceState.Online => "online",
        InstanceState.Stopping => "stopping…",
        InstanceState.Terminating => "terminating…",
        InstanceState.Faulted => "faulted",
        _ => state.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Which icon draws a device's mark.
    /// </summary>
    /// <remarks>
    /// Anything without its own icon falls back to the plain drive icon.
    /// </remarks>
    public static string InstanceIcon(Profile profile) => profile.Kind switch
    {
        // A provisioned machine reads as a server; one only dialled reads as a monitor.
        "agent-os" when profile is DeviceProfile { Provision: not null } => "server",
        "agent-os" => "monitor",
        "android" or "ios" => "smartphone",
        _ => "hard-drive",
    };

    /// <summary>
    /// The row-sized description every device surface uses — the status line under
    /// a device's name, and the parenthetical on a switcher item.
    /// </summary>
    public static string RowLabel(DeviceState state, bool launches)
    {
        // A failure comes first, ahead of even a faulted or transitioning machine, so a failed
        // connect is never hidden.
        if (state.HasFailed) return "Connect failed";

        // A faulted or transitioning machine is said before what the connection thinks of it.
        if (state.Instance is InstanceState.Faulted) return "Faulted";
        // Transitions use the same wording as the primary button, so a row and its button read the
        // same.
        if (state.InstanceTransition is { } transition) return InstanceTransitionLabel(transition, state);

        // The button's own words while a dial or a stop is in flight.
        if (state.IsWireInFlight) return ConnectionLabel(state, launches);

        // Checked after in-flight states, so a dial or stop in progress is shown in its place.
        if (state.IsConnected) return "Connected";

        // An online machine with no session is said separately, so the user can tell the machine
        // is up but not dialled.
        if (state.Instance is InstanceState.Online) return "Machine running, not connected";
        // Launch devices read "Stopped" because this program would start them; dialled ones read
        // "Not connected".
        return launches ? "Stopped" : "Not connected";
    }

    /// <summary>What a row or a switcher item may say when hovered — the connection's description, with the instance's where it adds one.</summary>
    public static string RowTooltip(DeviceState state, string machineNoun)
    {
        // The connection's description always comes first; the instance sentence is appended only
        // when the instance is known.
        var tooltip = StatusTooltip(state, machineNoun);
        var instance = InstanceTooltip(state, machineNoun);
        // An unknown instance gives an empty string, so no trailing space is added.
        return instance.Length == 0 ? tooltip : tooltip + " " + instance;
    }

    /// <summary>What the instance's own state adds to the status's tooltip — empty when the instance is unknown.</summary>
    public static string InstanceTooltip(DeviceState state, string machineNoun)
    {
        // A null Instance gives an empty tooltip, which RowTooltip uses to drop the second
        // sentence.
        if (state.Instance is not { } instance) return "";

        // The provider's observation is mentioned only when Detail is present. Its absence leaves
        // just the power sentence.
        var detail = state.Detail is { } observed ? $" Provider reports: {observed.Summary}. Click for details." : "";
        return $"The {machineNoun} itself is {InstanceLabel(instance)} — power only.{detail}";
    }
}
