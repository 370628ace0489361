using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Persistence;
using BridaVan.Projects.Documents;

namespace BridaVan.Projects.Catalog;

/// <summary>
/// Lists a project's procedures and enabled tools and builds the guide for writing a new test.
/// </summary>
public static class ProjectCatalog
{
    private const string RulesStem = "rules";
    private const string UiStem = "ui";

    /// <summary>
    /// Shared by the authoring guide, so a change here changes every guide built afterwards.
    /// </summary>
    public const string Conventions =
        "A test is a Markdown file under the tests folder; a subfolder groups tests.\n"
        + "In any folder, setup.md runs before and teardown.md after each of its tests,\n"
        + "rules.md is guidance for every test below it, and ui.md is knowledge of the\n"
        + "application under test. A test calls a procedure from procedures/ by name, as\n"
        + "`name[value1, value2]`. A test plan in plans/ names tests and the devices they run on.";

    /// <summary>
    /// Reads every procedure file from disk on each call; the call form is built from the file name
    /// without its extension.
    /// </summary>
    public static IReadOnlyList<ProcedureInfo> Procedures(ProjectRoot root) =>
        [
            .. ProjectDocuments.List(root)
                .Where(d => d.Kind == DocumentKind.Procedure)
                .Select(d => new ProcedureInfo(d.RelativePath, ProcedureCall.Of(
                    Path.GetFileNameWithoutExtension(d.RelativePath), File.ReadAllText(root.Under(d.RelativePath))).Call))
        ];

    /// <summary>The registered tools enabled in this project.</summary>
    public static IReadOnlyList<ToolInfo> EnabledTools(ProjectRoot root)
    {
        // Tools absent from the registered catalog never appear, whatever the project config
        // enables.
        var config = ToolsConfig.Load(root.Path);
        return
        [
            .. ToolCatalog.Entries
                .Where(e => config.IsEnabled(e.Id, e.Kind))
                .Select(e => new ToolInfo(e.Id, e.Name, e.Blurb))
        ];
    }

    /// <summary>
    /// Procedures and tools are listed afresh on every call, so the guide reflects the project as
    /// it is now.
    /// </summary>
    public static AuthoringGuide Guide(ProjectRoot root)
    {
        // The tests folder comes from project config, so rules and UI knowledge are looked up
        // there rather than at a fixed path.
        var testsPath = BridaVan.TestCenter.Domain.ProjectConfig.ReadTestsPath(root.Path);
        var tests = root.Under(testsPath);
        return new AuthoringGuide(
            testsPath,
            Conventions + Environment.NewLine + Environment.NewLine
            + "# New test\n"
            + "\n"
            + "## Preconditions\n"
            + "- Describe what must already be true (app open, user logged out, …)\n"
            + "\n"
            + "## Steps\n"
            + "1. Describe each action the agent should take, paired with what to expect.\n"
            + "2. If the test needs credentials, reference them — e.g. \"Read the QA\n"
            + "   credentials from secrets/credentials.txt\" — never write them here.\n"
            + "3. Reusable sequences live in procedures/ — call them like\n"
            + "   `login_to_ui[username, password]`.\n"
            + "\n"
            + "## Postconditions\n"
            + "- Describe what success looks like at the end.\n",
            Procedures(root),
            EnabledTools(root),
            Convention(tests, RulesStem),
            Convention(tests, UiStem));
    }

    /// <summary>
    /// Returns null when the folder or the special file is missing, so a project without rules.md
    /// or ui.md still gets a guide.
    /// </summary>
    private static string? Convention(string folder, string stem)
    {
        if (!Directory.Exists(folder))
            return null;

        return TestTree.FindSpecialFile(folder, stem) is { } path
            ? TestTree.ReadFileContent(path)
            : null;
    }
}
