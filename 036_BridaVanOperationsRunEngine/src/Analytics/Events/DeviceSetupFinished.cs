namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// ErrorClass is non-nullable, so every result carries a value, successes included.
/// </summary>
public sealed record DeviceSetupFinished(
    SetupTarget Target,
    SetupResult Result,
    SetupErrorClass ErrorClass,
    int DurationS,
    SetupOrigin StartedFrom) : IDesktopEvent
{
    public string Name => "desktop:device_setup_finished";
}
