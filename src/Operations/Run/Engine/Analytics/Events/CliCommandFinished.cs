using System.ComponentModel.DataAnnotations;

namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// A CLI command finished. `cli_mode` is meaningful on the run subcommand only;
/// duration is whole seconds.
/// </summary>
/// <param name="Command">The command that ran.</param>
/// <param name="Exit">Its exit class.</param>
/// <param name="CliMode">Interactive or CI; meaningful for <c>run</c> only.</param>
/// <param name="DurationS">Wall time of the command.</param>
public sealed record CliCommandFinished(
	[Required] CliCommand Command,
	[Required] CliExit Exit,
	[Required] AnalyticsCliMode CliMode,
	[Required][Range(0, int.MaxValue)] int DurationS
) : IDesktopEvent {
	/// <summary>
	/// The wire name of the event.
	/// </summary>
	public string Name => "desktop:cli_command_finished";
}
