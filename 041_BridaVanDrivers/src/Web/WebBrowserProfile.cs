namespace BridaVan.Drivers.Web;

public sealed class WebBrowserProfile : DeviceProfile
{
    public bool Headless { get; init; }
    /// <summary>
    /// Matched case-insensitively when the browser is launched.
    /// </summary>
    public string Browser { get; init; } = "chromium";
    /// <summary>
    /// Empty means no navigation after connecting.
    /// </summary>
    public string StartUrl { get; init; } = "";
}
