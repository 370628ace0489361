using BridaVan.Operations.Run.Engine;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>Plan step names → ordered test file paths to execute.</summary>
internal static class PlannedTestsResolver
{
	/// <summary>
	/// Pure pass-through: ordering and file selection are decided by PlannedTests from the run's
	/// plan and selected files.
	/// </summary>
	public static IReadOnlyList<string> Resolve(Run run) =>
		PlannedTests.Resolve(run.ProjectRoot, run.Target, run.Plan, run.SelectedTestFiles);
}
