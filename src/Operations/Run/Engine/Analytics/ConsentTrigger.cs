namespace BridaVan.Operations.Run.Engine.Analytics;

// What triggered the consent decision event. CLI triggers apply in place of
// new_install/existing_user and settings on those surfaces.
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum ConsentTrigger {
	/// <summary>
	/// CliFirstRun and CliConfig stand in for NewInstall, ExistingUser and Settings when the CLI
	/// applies consent.
	/// </summary>
	NewInstall,
	ExistingUser,
	Settings,
	CliFirstRun,
	CliConfig,
	Toggle,
	OnboardingFirstRun,
	OnboardingRestart,
	AnalyticsConversationContinue
}
#pragma warning restore CA1027
