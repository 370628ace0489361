namespace BridaVan.Cli;

/// <summary>
/// The process exit codes of the CLI.
/// </summary>
public static class ExitCode {
	/// <summary>Every test passed.</summary>
	public const int Passed = 0;
	/// <summary>At least one test failed.</summary>
	public const int Failed = 1;
	/// <summary>The command line could not be used.</summary>
	public const int UsageError = 2;
	/// <summary>The configuration could not be used.</summary>
	public const int ConfigError = 3;
	/// <summary>The run produced no verdict.</summary>
	public const int NoVerdict = 4;
	/// <summary>The run's verdict was not conclusive.</summary>
	public const int NotConclusive = 5;
	/// <summary>The run was canceled.</summary>
	public const int Canceled = 130;
}
