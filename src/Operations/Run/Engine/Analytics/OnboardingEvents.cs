namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>How the first-run wizard closed.</summary>
public enum OnboardingExit
{
    /// <summary>The wizard opened the bundled demo project.</summary>
    DemoProject,

    /// <summary>The wizard demoed the bundled project but kept the user's folder.</summary>
    DemoOtherFolder,

    /// <summary>The user skipped the demo and opened their own folder.</summary>
    SkipDemo,
}

/// <summary>Which steps the onboarding step-shown event may carry.</summary>
public enum OnboardingStepKind
{
    /// <summary>The screen-recording + accessibility permissions step.</summary>
    Permissions,

    /// <summary>The connect-devices (browsers / emulators / physical devices) step.</summary>
    Devices,

    /// <summary>The model-provider pick step.</summary>
    Model,

    /// <summary>The "how did you hear about us" survey step.</summary>
    HeardAbout,

    /// <summary>The role step.</summary>
    Role,

    /// <summary>The auto-update toggle step.</summary>
    Updates,

    /// <summary>The create-or-join workspace step.</summary>
    Workspace,

    /// <summary>The invite-teammates step.</summary>
    Teammates,
}

/// <summary>Why onboarding started: the first run, or a Settings re-run.</summary>
public enum OnboardingTrigger
{
    /// <summary>The first run.</summary>
    FirstRun,

    /// <summary>A re-run from Settings.</summary>
    SettingsRerun,
}

/// <summary>Which tour the user navigated through.</summary>
public enum TourKind
{
    /// <summary>The dashboard tour.</summary>
    Dashboard,

    /// <summary>The report tour.</summary>
    Report,

    /// <summary>The project tour.</summary>
    Project,
}

/// <summary>How a tour ended: finished in full or dismissed.</summary>
public enum TourOutcome
{
    /// <summary>The user finished the tour in full.</summary>
    Done,

    /// <summary>The user dismissed the tour early.</summary>
    Skipped,
}

/// <summary>Where a walkthrough video played.</summary>
public enum VideoSurface
{
    /// <summary>The wizard verification step.</summary>
    ReadyStep,

    /// <summary>The dashboard.</summary>
    Dashboard,

    /// <summary>The welcome video dialog, opened from the home page.</summary>
    QuickStart,
}

/// <summary>How a teammates step ended.</summary>
public enum TeammatesOutcome
{
    /// <summary>Teammates were invited.</summary>
    Invited,

    /// <summary>Some invites failed or were skipped.</summary>
    Partial,

    /// <summary>The user skipped the step.</summary>
    Skipped,
}

/// <summary>How a setup ended.</summary>
public enum SetupResult
{
    /// <summary>The local environment came up.</summary>
    Ready,

    /// <summary>The setup failed.</summary>
    Failed,

    /// <summary>The user canceled the setup.</summary>
    Canceled,

    /// <summary>The setup was interrupted.</summary>
    Interrupted,

    /// <summary>The device or target is unsupported.</summary>
    Unsupported,
}

/// <summary>The fixed set of setup error classes.</summary>
public enum SetupErrorClass
{
    /// <summary>No failure.</summary>
    None,

    /// <summary>A time limit was exceeded.</summary>
    Timeout,

    /// <summary>A network request failed.</summary>
    Network,

    /// <summary>A signature or integrity check failed.</summary>
    Signature,

    /// <summary>A license requirement was not met.</summary>
    Licenses,

    /// <summary>The device or target is unsupported.</summary>
    Unsupported,

    /// <summary>Any other failure.</summary>
    Other,
}

/// <summary>Where a device setup was started from.</summary>
public enum SetupOrigin
{
    /// <summary>The first-run wizard.</summary>
    Onboarding,

    /// <summary>The dashboard.</summary>
    Dashboard,

    /// <summary>The settings page.</summary>
    Settings,

    /// <summary>The connect-devices page.</summary>
    Devices,
}

/// <summary>Which target a device-setup event is about.</summary>
public enum SetupTarget
{
    /// <summary>The web browser target.</summary>
    Web,

    /// <summary>The desktop target.</summary>
    Desktop,

    /// <summary>The Android target.</summary>
    Android,

    /// <summary>The iOS target.</summary>
    Ios,
}

/// <summary>Which permission an event is about.</summary>
public enum PermissionKind
{
    /// <summary>The screen-recording permission.</summary>
    ScreenRecording,

    /// <summary>The accessibility permission.</summary>
    Accessibility,
}
