using BridaVan.Drivers;
using BridaVan.Drivers.Provisioning;
using BridaVan.Drivers.Web;

namespace BridaVan.DeviceManagement;

/// <summary>
/// Presentation logic shared by the device UI of every machine, so that every screen agrees on what a state
/// means. Pure and stateless: a dot colour, an explanatory sentence, the primary button's label.
/// </summary>
/// <remarks>
/// Deliberately NOT a view model: the <em>actions</em> stay with each UI. What's shared is the
/// interpretation: <see cref="PrimaryLabel"/> says what the action button does and how to word it
/// in the current state, <see cref="MachineBadgeClass"/> colours the provider-reported machine
/// badge.
/// </remarks>
public static class DeviceDisplay
{
    /// <summary>
    /// The session badge's words — states the <em>connection</em>, so a UI never substitutes the
    /// machine's state into the session badge.
    /// </summary>
    public static string StatusLabel(DeviceState state) => state.Connection switch
    {
        DeviceConnectionState.WaitingForMachine => "waiting…",
        DeviceConnectionState.Connecting => "connecting…",
        DeviceConnectionState.Reconnecting => "reconnecting…",
        DeviceConnectionState.Disconnecting => "disconnecting…",
        DeviceConnectionState.Connected => "connected",
        DeviceConnectionState.Failed => "connect failed",
        _ => "not connected",
    };

    /// <param name="state">The device's current state.</param>
    /// <param name="machineNoun">The display name of the machine that runs the device. The tooltips speak the language of the profile that's open —
    /// "the container", "the VM", "the instance", "the emulator" — instead of forcing the word "machine" onto someone connecting to their own Android phone.</param>
    public static string StatusTooltip(DeviceState state, string machineNoun) => state.Connection switch
    {
        DeviceConnectionState.WaitingForMachine =>
            "Waiting for the " + machineNoun + " to come up — nothing is being dialled yet. BridaVan Agent OS is contacted once it's booted."
            + (state.Phase?.Detail is { Length: > 0 } w ? $" ({w})" : ""),
        DeviceConnectionState.Connecting =>
            "Dialling BridaVan Agent OS on the device."
            + (state.Phase?.Detail is { Length: > 0 } c ? $" ({c})" : ""),
        DeviceConnectionState.Reconnecting => $"Re-dialling BridaVan Agent OS on the same {machineNoun} — it keeps running.",
        DeviceConnectionState.Disconnecting => "Releasing the session and closing the connection. This is the transition; it becomes \"not connected\" once it completes.",
        DeviceConnectionState.Connected => "BridaVan Agent OS answered and the session is ready — the agent can drive this device.",
        DeviceConnectionState.Failed => "The last attempt failed; the reason is in the banner below. The device may still be reachable.",
        _ => "No session. Nothing is connected to this device right now.",
    };

    /// <summary>
    /// The dot colour for the session badge. Active transitions share solid amber. Waiting for the
    /// machine is a fainter amber because nothing is being dialled yet. Any state not listed falls
    /// to the muted grey.
    /// </summary>
    public static string StatusDotClass(DeviceState state) => state.Connection switch
    {
        DeviceConnectionState.Connecting or DeviceConnectionState.Reconnecting or DeviceConnectionState.Disconnecting => "bg-amber-500",
        DeviceConnectionState.WaitingForMachine => "bg-amber-500/60",
        DeviceConnectionState.Connected => "bg-emerald-500",
        DeviceConnectionState.Failed => "bg-rose-500",
        _ => "bg-muted-foreground/40",
    };

    /// <summary>True when the profile launches its device: it has a provisioning spec, or it is a web browser profile.</summary>
    public static bool LaunchesDevice(DeviceProfile profile) => profile.Provision is not null || profile is WebBrowserProfile;

    /// <summary>
    /// Icon name for a device's machine, by target kind and form factor — a dedicated server gets a server glyph,
    /// mobile form factors a smartphone, a client machine a monitor, everything else the ordinary hard-drive.
    /// </summary>
    public static string MachineIcon(DeviceProfile profile)
    {
        // A profile without a provisioning spec has no target and gets the hard-drive icon.
        var target = profile.Provision?.Target;
        if (target is null)
            return "hard-drive";
        // Checked before the form factor, so a dedicated server gets the server icon whatever its
        // Form says.
        if (target.Type == TargetType.DedicatedServer)
            return "server";
        return target.Form switch
        {
            FormFactor.Mobile or FormFactor.Tablet => "smartphone",
            FormFactor.Client => "monitor",
            _ => "hard-drive",
        };
    }

    /// <summary>The provider-reported machine's badge fill: emerald when online, sky while in transition, rose when faulted, amber otherwise.</summary>
    public static string MachineBadgeClass(MachineState state) => state switch
    {
        MachineState.Online => "bg-emerald-500/15 text-emerald-600",
        MachineState.Creating or MachineState.Starting or MachineState.Stopping or MachineState.Terminating => "bg-sky-500/15 text-sky-600",
        MachineState.Faulted => "bg-rose-500/15 text-rose-600",
        _ => "bg-amber-500/15 text-amber-600",
    };

    /// <summary>The machine's power state (+ the provider's report). Empty before the first observation.</summary>
    public static string MachineTooltip(DeviceState state, string machineNoun)
    {
        // Nothing observed yet, so this returns empty even when Detail is set. The tooltip never
        // shows a provider report without a power state.
        if (state.Machine is not { } m)
            return "";
        // For example, noun "VM" with an online machine and no Detail gives "The VM itself is
        // online — power only."
        return $"The {machineNoun} itself is {MachineLabel(m)} — power only."
            + (state.Detail is { } d ? $" Provider reports: {d.Summary}. Click for details." : "");
    }

    /// <summary>
    /// The round button's word — what it's ABOUT to do, not where the work stands: "Stop" while
    /// connected, "Start" when idle. <paramref name="launches"/> is the open profile's
    /// <see cref="LaunchesDevice"/>: a profile that doesn't launch its device says "Connect" /
    /// "Disconnect" instead.
    /// </summary>
    public static string PrimaryLabel(DeviceState state, bool launches)
    {
        // A machine transition outranks the connection state, so a stopping machine reads
        // "Stopping…" even while the session still says connected. Creating and starting show the
        // provisioning step's name when one is reported.
        if (state.MachineTransition is { } transition)
        {
            return transition switch
            {
                MachineState.Creating => state.Phase?.Phase ?? "Creating…",
                MachineState.Starting => state.Phase?.Phase ?? "Starting…",
                MachineState.Stopping => "Stopping…",
                _ => "Terminating…", // Terminating — the only remaining transition state
            };
        }

        // With no transition, the label follows the connection. Launching profiles word the action
        // around the machine: Start/Stop, and the provisioning step while connecting. Other
        // profiles word it around the session. "Retry" and "Reconnecting…" read the same for both.
        return state.Connection switch
        {
            DeviceConnectionState.WaitingForMachine => state.Phase?.Phase ?? "Starting…",
            DeviceConnectionState.Connecting => launches ? state.Phase?.Phase ?? "Starting…" : "Connecting…",
            DeviceConnectionState.Reconnecting => "Reconnecting…",
            DeviceConnectionState.Disconnecting => launches ? "Stopping…" : "Disconnecting…",
            DeviceConnectionState.Connected => launches ? "Stop" : "Disconnect",
            DeviceConnectionState.Failed => "Retry",
            _ => launches ? "Start" : "Connect",
        };
    }

    /// <summary>
    /// The badge word for a provider <see cref="MachineState"/> (distinct from the session badge above).
    /// </summary>
    public static string MachineLabel(MachineState state) => state switch
    {
        MachineState.Terminated => "terminated",
        MachineState.Creating => "creating…",
        MachineState.Offline => "offline",
        MachineState.Starting => "starting…",
        MachineState.Online => "online",
        MachineState.Stopping => "stopping…",
        MachineState.Terminating => "terminating…",
        MachineState.Faulted => "faulted",
        _ => state.ToString().ToLowerInvariant(),
    };
}
