namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// CLI command shape, carried on cli_command.
/// </summary>
// This is a wire enum — adding a command needs a schema change.
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum CliCommand {
	/// <summary>
	/// Wire enum for cli_command; Other covers unlisted commands, and adding one needs a schema
	/// change.
	/// </summary>
	Run,
	Login,
	Logout,
	Status,
	Configure,
	Config,
	Other
}
#pragma warning restore CA1027
