namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// Distinguishes interactive CLI use from CI, so automated runs can be counted separately.
/// </summary>
public enum AnalyticsCliMode
{
  Interactive,
  Ci
}

public enum BridaVanModelFamily
{
  Sonnet,
  Opus,
  Haiku,
  Gemini,
  Other
}

/// <summary>
/// Commands outside this list are reported as Other, which keeps the set of analytics values
/// bounded.
/// </summary>
public enum CliCommand
{
  Run,
  Login,
  Logout,
  Status,
  Configure,
  Config,
  Other
}

/// <summary>
/// Exit kinds are separate from process exit codes; TestFailures means the command ran but some
/// tests did not pass.
/// </summary>
public enum CliExit
{
  Ok,
  TestFailures,
  Usage,
  Config,
  NoVerdict,
  Canceled,
  Other
}

public enum ConsentSurface
{
  App,
  Cli
}

public enum ConsentTrigger
{
  NewInstall,
  ExistingUser,
  Settings,
  CliFirstRun,
  CliConfig
}

/// <summary>
/// Other collects targets outside the listed kinds, so new device types still report a value.
/// </summary>
public enum DeviceKind
{
  ThisComputer,
  RemoteComputer,
  RemoteVm,
  WebBrowser,
  AndroidDevice,
  AndroidEmulator,
  IosSimulator,
  Companion,
  Environment,
  Other
}

/// <summary>
/// None means the user has neither a hub nor a license entitlement.
/// </summary>
public enum EntitlementKind
{
  Hub,
  License,
  None
}

public enum FirstPassCardVia
{
  PlanCreated,
  Dismiss
}

public enum GettingStartedStepKind
{
  OpenTest,
  RunTest,
  PassTest,
  ViewResults
}

public enum HeardAbout
{
  WebSearch,
  AiAssistant,
  LinkedIn,
  ColleagueRecommendation,
  BridaVanWebinar,
  ArticleOrTradePublication,
  Conference,
  YouTube,
  Other
}

public enum OnboardingExit
{
  DemoProject,
  DemoOtherFolder,
  SkipDemo
}

public enum OnboardingStepKind
{
  Permissions,
  Devices,
  Model,
  HeardAbout,
  Role,
  Updates,
  Workspace,
  Teammates
}

public enum OnboardingTrigger
{
  FirstRun,
  SettingsRerun
}

public enum PermissionKind
{
  ScreenRecording,
  Accessibility
}

/// <summary>
/// None marks a setup that ended without an error class.
/// </summary>
public enum SetupErrorClass
{
  None,
  Timeout,
  Network,
  Signature,
  Licenses,
  Unsupported,
  Other
}

public enum SetupOrigin
{
  Onboarding,
  Dashboard,
  Settings,
  Devices
}

/// <summary>
/// Unsupported is both a result and an error class, because a target can be refused before setup
/// starts.
/// </summary>
public enum SetupResult
{
  Ready,
  Failed,
  Canceled,
  Interrupted,
  Unsupported
}

public enum SetupTarget
{
  Web,
  Desktop,
  Android,
  Ios
}

public enum TeammatesOutcome
{
  Invited,
  Partial,
  Skipped
}

public enum TesterRole
{
  RunQaTests,
  ManageTestingTeam,
  ManageTestersAndBudget,
  BuildSoftware,
  Other
}

public enum TourKind
{
  Dashboard,
  Report,
  Project
}

public enum TourOutcome
{
  Done,
  Skipped
}

public enum VideoSurface
{
  ReadyStep,
  Dashboard
}

public enum WorkspacePlan
{
  Trial,
  Paid,
  Unknown
}
