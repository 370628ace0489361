using System.ComponentModel.DataAnnotations;

using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// A run started — the engine's run, whichever UI started it.
/// </summary>
/// <param name="Source">Which UI started it.</param>
/// <param name="CliMode">Interactive or CI mode (CLI only).</param>
/// <param name="DeviceKind">The testing surface kind.</param>
/// <param name="PlannedTests">Executable leaves in the run, before prerequisite removal.</param>
public sealed record RunStarted(
	[Required] RunSource Source,
	[Required] AnalyticsCliMode? CliMode,
	[Required] DeviceKind DeviceKind,
	[Required][Range(0, int.MaxValue)] int PlannedTests
) : IDesktopEvent {
	/// <summary>
	/// The wire name of the event.
	/// </summary>
	public string Name => "desktop:run_started";
}
