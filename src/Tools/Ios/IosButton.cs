namespace BridaVan.Tools.Ios;

/// <summary>
/// Physical or simulated hardware buttons of an iOS device.
/// </summary>
public enum IosButton
{
    /// <summary>
    /// Hardware buttons accepted by IIosAgentOs.ButtonTapAsync.
    /// </summary>
    ApplePay,
    Home,
    Lock,
    SideButton,
    Siri
}
