namespace BridaVan.Drivers.Multi;

/// <summary>
/// The desktop surface is on by default; the web surface stays off unless IncludeWeb is set.
/// </summary>
public sealed class MultiSurfaceProfile : DeviceProfile
{
    public bool IncludeDesktop { get; init; } = true;
    public int DesktopDisplay { get; init; } = 1;
    public string DesktopHost { get; init; } = "localhost";
    public int DesktopPort { get; init; } = 23000;

    public bool IncludeWeb { get; init; }
    public bool Headless { get; init; }
    public string Browser { get; init; } = "chromium";
    public string StartUrl { get; init; } = "";

    public string AndroidSerial { get; init; } = "";
}
