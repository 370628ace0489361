namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// CLI exit class, carried on cli_command. The values mirror the exit-code contract's classes.
/// </summary>
// cli_command.exit. OTHER is the unmapped fallthrough, expected to stay empty.
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum CliExit {
	/// <summary>
	/// Mirrors the exit-code classes. NotConclusive comes after Other, so the member order here
	/// does not follow the exit-code order.
	/// </summary>
	Ok,
	TestFailures,
	Usage,
	Config,
	NoVerdict,
	Canceled,
	Other,
	NotConclusive
}
#pragma warning restore CA1027
