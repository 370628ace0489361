namespace BridaVan.Operations.Run.Engine.Tools;

/// Device class for loaded tools: a universal tool loads on any target, a device-bound
/// one only for its device.
public enum ToolDevice
{
    /// No device; loadable on any target.
    Universal,
    /// <summary>
    /// Universal comes first, so it is the default(ToolDevice) value.
    /// </summary>
    Computer,
    Android,
    Ios,
    Web
}
