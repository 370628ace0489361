namespace BridaVan.Operations.Run.Engine.Analytics;

// The surface that applied (or changed) the consent decision. The CLI is the Desktop
// binary run headless, so the same consent surface distinction holds there.
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum ConsentSurface {
	/// <summary>
	/// Cli covers the Desktop binary run headless, so consent applied there is reported apart from
	/// App.
	/// </summary>
	App,
	Cli,
	OnboardingApp,
	EvaluationConversation,
	SettingsPage
}
#pragma warning restore CA1027
