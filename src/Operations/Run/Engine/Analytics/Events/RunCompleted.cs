using System.ComponentModel.DataAnnotations;

using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// A run finished — one event per run, never one per test.
/// </summary>
/// <param name="Source">Which UI started it.</param>
/// <param name="CliMode">Interactive or CI mode (CLI only).</param>
/// <param name="DeviceKind">The testing surface kind.</param>
/// <param name="End">How the run ended.</param>
/// <param name="Passed">Executable tests that passed.</param>
/// <param name="Warning">Executable tests that passed with warnings.</param>
/// <param name="Failed">Executable tests that failed.</param>
/// <param name="Unclear">Executable tests that were unclear.</param>
/// <param name="Broken">Executable tests that broke.</param>
/// <param name="Blocked">Tests blocked by prerequisites.</param>
/// <param name="Skipped">Tests skipped.</param>
/// <param name="Stopped">Tests cut off by the run ending.</param>
/// <param name="DurationS">Wall time of the run.</param>
public sealed record RunCompleted(
	[Required] RunSource Source,
	[Required] AnalyticsCliMode? CliMode,
	[Required] DeviceKind DeviceKind,
	[Required] RunEnd End,
	[Required][Range(0, int.MaxValue)] int Passed,
	[Required][Range(0, int.MaxValue)] int Warning,
	[Required][Range(0, int.MaxValue)] int Failed,
	[Required][Range(0, int.MaxValue)] int Unclear,
	[Required][Range(0, int.MaxValue)] int Broken,
	[Required][Range(0, int.MaxValue)] int Blocked,
	[Required][Range(0, int.MaxValue)] int Skipped,
	[Required][Range(0, int.MaxValue)] int Stopped,
	[Required][Range(0, int.MaxValue)] int DurationS
) : IDesktopEvent {
	/// <summary>
	/// The wire name of the event.
	/// </summary>
	public string Name => "desktop:run_completed";
}
