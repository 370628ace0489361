namespace BridaVan.Devices.Materialization.Adb;

/// <summary>A device's state as <c>adb devices</c> reports it.</summary>
public enum AdbDeviceState
{
    /// <summary>"device": connected, authorised and usable.</summary>
    Device,

    /// <summary>"offline": listed but not answering (asleep, rebooting).</summary>
    Offline,

    /// <summary>"unauthorized": the phone has not accepted this computer's key yet.</summary>
    Unauthorized,

    /// <summary>"no permissions": this user may not open the USB device (udev rules).</summary>
    NoPermissions,

    /// <summary>Any other state (bootloader, recovery, sideload, authorizing, connecting…).</summary>
    Unknown,
}
