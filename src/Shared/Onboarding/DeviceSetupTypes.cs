namespace BridaVan.Shared.Onboarding;

/// <summary>Whether a target has everything it needs to run.</summary>
public enum DeviceSetupState
{
    /// <summary>
    /// First member, so it is the default value: a state never set reads as Unknown.
    /// </summary>
    Unknown,
    Installing,
    Ready,
    Failed,
    Unsupported,
    Interrupted,
    Needed,
}

/// <summary>How an attempt ended.</summary>
public enum DeviceSetupResult
{
    /// <summary>
    /// Has no matching DeviceSetupState member for Canceled, which only appears as a result.
    /// </summary>
    Ready,
    Failed,
    Canceled,

    /// <summary>An update's restart took the attempt down before it could say so itself.</summary>
    Interrupted,

    Unsupported,
}

/// <summary>What sort of failure an attempt ended in, so the same message doesn't read as different things wherever it shows up.</summary>
public enum DeviceSetupErrorClass
{
    /// <summary>
    /// First member, so it is the default value: an error class never set reads as None.
    /// </summary>
    None,
    Timeout,
    Network,
    Signature,
    Licenses,
    Unsupported,
    Other,
}

/// <summary>Where a setup was started from.</summary>
public enum DeviceSetupOrigin
{
    Onboarding,
    Dashboard,
    Settings,
    Devices,
    PageLoad,
}
