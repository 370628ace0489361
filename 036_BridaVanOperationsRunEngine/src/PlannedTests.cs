using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Turns a run's scope into the exact test files it will execute and the names it reports.
///
/// Deriving this in one place keeps every reader of a run in agreement on which tests the run
/// covers.
/// </summary>
public static class PlannedTests
{
	/// <summary>
	/// What a run covers: explicitly selected test files when there are any; otherwise the
	/// target file itself, every test below the target folder, or the expansion of the named plan.
	/// </summary>
	public static IReadOnlyList<string> Resolve(string projectRoot, string target, string plan, IReadOnlyList<string> selectedTestFiles)
	{
		// An explicit selection overrides both target and plan.
		if (selectedTestFiles is { Count: > 0 })
		{
			return selectedTestFiles
				.Select(file => Absolute(projectRoot, file))
				.ToList();
		}

		if (string.IsNullOrEmpty(plan))
		{
			// A target that is an existing file runs alone; anything else is treated as a folder
			// and walked.
			return File.Exists(target) ? [target] : TestTree.CollectAllTestFiles(target);
		}

		// Plans are looked up by stem under the project's plans folder.
		return TestPlan.LoadByStem(Path.Combine(projectRoot, "plans"), plan).Expand(projectRoot).TestFiles;
	}

	/// <summary>
	/// The names one run's listing is keyed on, paired with the forward-slash paths relative to
	/// the project root.
	/// </summary>
	public static (IReadOnlyList<string> Keys, IReadOnlyList<string> Relative) Describe(string projectRoot, IReadOnlyList<string> testFiles)
	{
		// Both lists follow testFiles index by index, so Keys[i] and Relative[i] describe the same
		// file.
		return (
			[.. testFiles.Select(static f => TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(f)))],
			[.. testFiles.Select(f => ProjectPaths.Relative(projectRoot, f))]);
	}

	// Selected files arrive relative to the project root in forward-slash form.
	private static string Absolute(string projectRoot, string file)
	{
		// For example root /p and "a/b.test" give /p/a/b.test, with '..' collapsed by GetFullPath.
		return Path.GetFullPath(Path.Combine(projectRoot, file.Replace('/', Path.DirectorySeparatorChar)));
	}
}
