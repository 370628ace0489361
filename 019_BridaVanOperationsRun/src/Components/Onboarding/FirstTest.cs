using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// The one test an onboarding tour takes up and runs: the project's example test when it has one,
/// otherwise the first test file by name.
/// </summary>
public static class FirstTest
{
    /// <summary>
    /// The file name of the example test a new project is created with.
    /// </summary>
    public const string TemplateExample = "example_web_test.md";

    /// <summary>
    /// The test the tour addresses: the project's own <see cref="TemplateExample" /> when it carries one,
    /// otherwise the first file by path, ignoring case. Expressed relative to
    /// <paramref name="projectRoot" /> with forward slashes.
    /// </summary>
    /// <param name="projectRoot">The project whose tests are considered.</param>
    /// <param name="testFiles">The project's test files, as absolute paths.</param>
    /// <returns>The relative path, or <c>null</c> when <paramref name="testFiles" /> holds no test at all.</returns>
    public static string? Pick(string projectRoot, IReadOnlyList<string> testFiles)
    {
        // An empty list is the only case without a pick; otherwise some file is always returned.
        if (testFiles.Count == 0)
        {
            return null;
        }

        // The template may live in any folder, so it is matched by file name alone.
        string? template = testFiles.FirstOrDefault(f => Path.GetFileName(f) == TemplateExample);
        // An ordinal, case-insensitive sort keeps the fallback the same on every platform and
        // culture. Only the first template match counts when several folders hold one.
        string chosen = template ?? testFiles.OrderBy(f => f, System.StringComparer.OrdinalIgnoreCase).First();

        // Backslashes become forward slashes, so a Windows path reads the same as on other
        // systems, for example "tests\a.md" becomes "tests/a.md".
        return Path.GetRelativePath(projectRoot, chosen).Replace('\\', '/');
    }
}
