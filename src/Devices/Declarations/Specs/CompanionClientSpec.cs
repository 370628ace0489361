using System.Linq;
using System.Text.Json.Serialization;

namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// A phone or tablet reached over an BridaVan Companion. The companion proxies the
/// device's screen image and accepts interactions (tap, swipe, type, hardware buttons),
/// and every operation goes through that companion.
/// </summary>
[SpecKind(CompanionClientSpec.Kind)]
public sealed record CompanionClientSpec : ClientSpec
{
    /// <summary>
    /// The kind identifier of this spec type.
    /// </summary>
    public const string Kind = "companion";

    /// <summary>The BridaVan Companion's TCP port by default.</summary>
    public const int DefaultCompanionPort = 27000;

    /// <summary>The default capture substring: the "USB Video" capture interface of an iPhone.</summary>
    public const string DefaultCaptureLabel = "USB Video: USB Video";

    /// <summary>The connection phase's default bound, in minutes.</summary>
    private const int DefaultConnectMinutes = 3;

    /// <summary>The share of the capture image's height the default picture region covers.</summary>
    private const double DefaultRegionHeightShare = 0.9;

    /// <summary>The lowest TCP port.</summary>
    private const int MinPort = 1;

    /// <summary>The highest TCP port.</summary>
    private const int MaxPort = 65535;

    /// <inheritdoc />
    protected override TimeSpan DefaultConnectTimeout => TimeSpan.FromMinutes(DefaultConnectMinutes);

    /// <summary>
    /// The companion's address—an IP address, a hostname, or <c>localhost</c>.
    /// </summary>
    public string? CompanionHost { get; init; }

    /// <summary>The companion's TCP port (27000 by default).</summary>
    public int CompanionPort { get; init; } = DefaultCompanionPort;

    /// <summary>The operating system the attached device runs.</summary>
    public CompanionPlatform Platform { get; init; }

    /// <summary>The device's model.</summary>
    public string? Model { get; init; }

    /// <summary>
    /// A substring of the capture device's name: "USB Video: USB Video", for example.
    /// </summary>
    public string? CaptureLabel { get; init; }

    /// <summary>The width and height the capture delivers frames at, in pixels.</summary>
    public PixelSize CaptureResolution { get; init; } = DefaultCaptureResolution;

    /// <summary>The width and height of the device's screen, in device pixels.</summary>
    public PixelSize ScreenResolution { get; init; } = DefaultScreenResolution;

    /// <summary>
    /// The part of the capture image that the device's screen occupies, in capture-image
    /// pixels.
    /// </summary>
    public PixelRegion? ScreenRegion { get; init; }

    /// <summary>
    /// The port of the BridaVan controller (23000 by default).
    /// </summary>
    public int ControllerPort { get; init; } = AgentOSClientSpec.DefaultControllerPort;

    /// <summary>
    /// The default capture resolution: a capture card's 1920 × 1080 full-HD frame.
    /// </summary>
    public static readonly PixelSize DefaultCaptureResolution = new(1920, 1080);

    /// <summary>
    /// The default screen resolution: an iPhone 15–16's 393 × 852 device pixels.
    /// </summary>
    public static readonly PixelSize DefaultScreenResolution = new(393, 852);

    /// <summary>
    /// The default screen region in the default image: a centered box with the screen's
    /// shape that covers most of the image's height, so the default setup works out of the box.
    /// </summary>
    /// <param name="capture">The capture frame's width and height, in pixels.</param>
    /// <param name="screen">The phone's screen resolution, in device pixels.</param>
    /// <returns>The region, clamped to the image's width.</returns>
    public static PixelRegion DefaultRegion(PixelSize capture, PixelSize screen)
    {
        // A screen with a zero or negative side would divide by zero or give a negative width
        // below, so the box falls back to the default screen's shape instead.
        var aspect = IsPositive(screen) ? screen : DefaultScreenResolution;
        // Worked example with the defaults: 1080 × 0.9 gives a height of 972 pixels.
        var height = (int)Math.Round(capture.Height * DefaultRegionHeightShare);
        // Width follows the screen's aspect: 972 × 393 / 852 ≈ 448.35, rounded to 448. The clamp
        // keeps a screen wider than the image inside it, but then the box no longer keeps the
        // screen's shape.
        var width = Math.Min(capture.Width, (int)Math.Round(height * (double)aspect.Width / aspect.Height));
        // Integer division rounds the margin down, so an odd leftover pixel goes to the right
        // side. With the defaults, (1920 − 448) / 2 = 736, and the result is (736, 54, 1184,
        // 1026).
        var xMin = (capture.Width - width) / 2;
        var yMin = (capture.Height - height) / 2;
        return new PixelRegion(xMin, yMin, xMin + width, yMin + height);
    }

    /// <summary>Lists the problems with this spec; empty when it is valid.</summary>
    public IReadOnlyList<string> Validate()
    {
        // Every check runs, so one call reports all failures at once, in this order. The region
        // check only applies when a region is set, because a null region uses the default.
        var problems = new (bool Failed, string Problem)[]
        {
            (string.IsNullOrWhiteSpace(CompanionHost), "Enter the BridaVan Companion address."),
            (!IsPort(CompanionPort), "The BridaVan Companion port must be between 1 and 65535."),
            (!IsPort(ControllerPort), "The controller port must be between 1 and 65535."),
            (string.IsNullOrWhiteSpace(CaptureLabel), "Enter the capture device's name."),
            (!IsPositive(CaptureResolution), "The capture resolution must be positive."),
            (!IsPositive(ScreenResolution), "The phone's screen resolution must be positive."),
            (ScreenRegion is { } region && !IsInside(region, CaptureResolution),
                "The screen region must lie inside the capture image."),
        };
        // Validation collects only the messages whose check failed, so a valid spec yields an
        // empty list, not null.
        return [.. problems.Where(p => p.Failed).Select(p => p.Problem)];
    }

    /// <summary>
    /// Both ends are inclusive, so 0 and anything above 65535 are rejected.
    /// </summary>
    private static bool IsPort(int port) =>
        port is >= MinPort and <= MaxPort;

    private static bool IsPositive(PixelSize size) =>
        size.Width > 0 && size.Height > 0;

    /// <summary>
    /// A region with no area, or with its edges swapped, also counts as not inside.
    /// </summary>
    private static bool IsInside(PixelRegion region, PixelSize image) =>
        HasArea(region) && FitsIn(region, image);

    private static bool HasArea(PixelRegion region) =>
        region.XMax > region.XMin && region.YMax > region.YMin;

    /// <summary>
    /// XMax and YMax may equal the image's width and height, so they act as exclusive edges, the
    /// same way DefaultRegion builds them as xMin + width.
    /// </summary>
    private static bool FitsIn(PixelRegion region, PixelSize image) =>
        region.XMin >= 0 && region.YMin >= 0 &&
        region.XMax <= image.Width && region.YMax <= image.Height;
}
