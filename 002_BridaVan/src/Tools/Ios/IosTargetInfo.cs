namespace BridaVan.Tools.Ios;

/// <summary>
/// Identity and screen geometry of the targeted iOS simulator.
/// </summary>
/// <param name="Udid">Unique device identifier of the target simulator.</param>
/// <param name="Name">Simulator name.</param>
/// <param name="State">Boot state, e.g. <c>Booted</c>/<c>Shutdown</c>.</param>
/// <param name="OsVersion">iOS version of the simulator runtime, e.g. <c>26.4</c>.</param>
/// <param name="ScreenWidth">Width of the screen in pixels.</param>
/// <param name="ScreenHeight">Height of the screen in pixels.</param>
/// <param name="ScreenWidthPoints">Width of the screen in points.</param>
/// <param name="ScreenHeightPoints">Height of the screen in points.</param>
/// <param name="Density">Pixels-per-point scale factor.</param>
public sealed record IosTargetInfo(
    string Udid,
    string Name,
    string State,
    string OsVersion,
    int ScreenWidth,
    int ScreenHeight,
    int ScreenWidthPoints,
    int ScreenHeightPoints,
    double Density);
