namespace BridaVan.Operations.Run.Engine.Analytics.Events;

using BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Event names carry a "desktop:" prefix; keep them stable because renaming one splits the event
/// series in analytics.
/// </summary>
public sealed record RunStarted(RunSource Source, AnalyticsCliMode? CliMode, DeviceKind DeviceKind, int PlannedTests) : IDesktopEvent
{
  public string Name => "desktop:run_started";
}

/// <summary>
/// The per-outcome counts mirror the TestOutcome states that end a test; Pending and Running have
/// no count.
/// </summary>
public sealed record RunCompleted(
  RunSource Source,
  AnalyticsCliMode? CliMode,
  DeviceKind DeviceKind,
  RunEnd End,
  int Passed,
  int Warning,
  int Failed,
  int Broken,
  int Blocked,
  int Skipped,
  int Stopped,
  int DurationS
) : IDesktopEvent
{
  public string Name => "desktop:run_completed";
}

public sealed record CliCommandFinished(
  CliCommand Command,
  CliExit Exit,
  AnalyticsCliMode CliMode,
  int DurationS
) : IDesktopEvent
{
  public string Name => "desktop:cli_command_finished";
}
