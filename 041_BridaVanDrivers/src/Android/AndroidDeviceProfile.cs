using BridaVan.Models.BridaVan.Generated.Models;

namespace BridaVan.Drivers.Android;

/// <summary>
/// A declared Android device target - a <see cref="DeviceProfile" /> keyed/labelled by its adb serial. Resolved to an
/// <see cref="AndroidDeviceDriver" /> by the BridaVan controller.
/// </summary>
public sealed class AndroidDeviceProfile : DeviceProfile
{
    /// <summary>
    /// The adb serial of the device (e.g. <c>&lt;ip&gt;:5555</c> or a <c>USB</c> serial).
    /// </summary>
    public required string Serial { get; init; }
}
