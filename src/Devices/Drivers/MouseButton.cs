namespace BridaVan.Devices.Drivers;

/// <summary>
/// Member order fixes the underlying values, Left 0, Middle 1, Right 2.
/// </summary>
public enum MouseButton { Left, Middle, Right }
