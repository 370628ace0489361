using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.TestCenter.Domain;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Reads the forge's own input off a project on disk: its procedures and tools to reuse, its ui information to respect, and the real setup steps beyond the root.
/// </summary>
public static class TestForgeContextResolver
{
    private const int MaxProcedures = 100;
    private const int MaxProcedureChars = 8_000;
    private const int MaxTotalProcedureChars = 60_000;
    private const int MaxUiInformationChars = 20_000;
    private const int MaxSetupChars = 20_000;

    public static async Task<TestForgeContext> ResolveAsync(
        Project project,
        CancellationToken cancellationToken = default
    ) =>
        new(
            await ReadProceduresAsync(project, cancellationToken),
            ReadTools(project),
            ReadUiInformation(project),
            ""
        );

    /// <summary>
    /// Reads the setup file of every folder enclosing <paramref name="suggestedTestPath"/>, so in-folder setup is
    /// never repeated as a root step.
    /// </summary>
    public static string ResolveSetupSteps(Project project, string suggestedTestPath)
    {
        // Setup files are looked for from the tests root down through each folder of the suggested
        // path, outermost first.
        var rootAbsolute = Path.Combine(project.FullPath, project.TestsPath);
        if (!Directory.Exists(rootAbsolute))
            return "";

        var segments = suggestedTestPath.Split(
            ['/'],
            StringSplitOptions.RemoveEmptyEntries
        );
        var sections = new List<string>();
        var total = 0;
        var folder = rootAbsolute;

        // The last segment is treated as the test itself, so only folders above it are visited.
        // For "a/b/test" the root, "a" and "a/b" are read, not "a/b/test".
        for (var depth = 0; depth <= segments.Length - 1; depth++)
        {
            if (depth > 0)
                folder = Path.Combine(folder, segments[depth - 1]);
            // A folder that does not exist yet stops the walk, since nothing beneath it can exist
            // either; reaching the budget stops it too.
            if (!Directory.Exists(folder) || total >= MaxSetupChars)
                break;

            var content = ReadSetupSection(folder);
            if (content is not null)
            {
                // The budget is shared across all levels; the section that crosses it is cut to
                // the remainder, so the joined text stays at MaxSetupChars plus separators.
                if (content.Length > MaxSetupChars - total)
                    content = content[..(MaxSetupChars - total)];
                total += content.Length;
                sections.Add(content);
            }
        }

        return string.Join("\n\n", sections);
    }

    private static string? ReadSetupSection(string folder)
    {
        var file = TestTree.FindSpecialFile(folder, "setup");
        if (file is null)
            return null;

        string text;
        try
        {
            text = TestTree.ReadFileContent(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // A setup file still holding the scaffold's placeholder counts as absent, so it adds
        // nothing to the prompt.
        return ProjectScaffold.IsUnfilledPlaceholder(text) ? null : text;
    }

    /// <summary>
    /// Reads every procedure document in the project's procedures folder, bounded, including anything nested in subfolders, sorted by path, so the prompt is stable.
    /// </summary>
    private static async Task<IReadOnlyList<TestForgeProcedure>> ReadProceduresAsync(
        Project project,
        CancellationToken cancellationToken
    )
    {
        var folder = project.Procedures;
        if (folder is null)
            return [];

        var all = new List<File>();
        Collect(folder, all);
        var procedures = new List<TestForgeProcedure>();
        var total = 0;

        foreach (
            var file in all.Where(f =>
                    f.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                )
                .OrderBy(f => f.RelativePath, StringComparer.Ordinal)
        )
        {
            // Both limits are checked before a read, so the total can overshoot by up to one
            // procedure's MaxProcedureChars.
            if (procedures.Count >= MaxProcedures || total >= MaxTotalProcedureChars)
                break;

            string content;
            try
            {
                content = await System.IO.File.ReadAllTextAsync(file.FullPath, cancellationToken);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable procedure is dropped without note and does not count against
                // either limit.
                continue;
            }

            if (content.Length > MaxProcedureChars)
                content = content[..MaxProcedureChars];
            // The length counted is before trimming, so whitespace still spends the budget.
            total += content.Length;
            procedures.Add(
                new TestForgeProcedure(Path.GetFileNameWithoutExtension(file.Name), content.Trim())
            );
        }

        return procedures;
    }

    /// <summary>
    /// Reads the project's ui information document, bounded, empty when there is none, it is still the scaffold's placeholder, or it cannot be read.
    /// </summary>
    private static string ReadUiInformation(Project project)
    {
        var rootAbsolute = Path.Combine(project.FullPath, project.TestsPath);
        if (!Directory.Exists(rootAbsolute))
            return "";
        var file = TestTree.FindSpecialFile(rootAbsolute, "ui");
        if (file is null)
            return "";

        string content;
        try
        {
            content = TestTree.ReadFileContent(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "";
        }

        if (ProjectScaffold.IsUnfilledPlaceholder(content))
            return "";
        return content.Length > MaxUiInformationChars
            ? content[..MaxUiInformationChars]
            : content;
    }

    /// <summary>
    /// The tools the engine offers its operations, the enabled part of the catalog, and the operator's own custom tools, read off the project's tool settings and its custom tools folder.
    /// </summary>
    private static IReadOnlyList<TestForgeToolInfo> ReadTools(Project project)
    {
        var tools = new List<TestForgeToolInfo>();
        // Only catalog entries the project's settings enable are offered; custom tools are listed
        // without any such check.
        var config = ToolsConfig.Load(project.FullPath);
        foreach (
            var entry in ToolCatalog.Entries.Where(e =>
                config.IsEnabled(e.Id, e.Kind)
            )
        )
            tools.Add(new TestForgeToolInfo(entry.Name, entry.Blurb, true));

        var custom = project.CustomTools;
        // Only the top level of the custom tools folder is looked at; nested files are not, unlike
        // procedures.
        if (custom is not null)
            foreach (
                var file in custom
                    .Nodes.OfType<File>()
                    .Where(f =>
                        f.Name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)
                    )
                    .OrderBy(f => f.Name, StringComparer.Ordinal)
            )
                tools.Add(
                    new TestForgeToolInfo(
                        Path.GetFileNameWithoutExtension(file.Name),
                        "Operator custom tool.",
                        false
                    )
                );

        return tools;
    }

    /// <summary>
    /// Depth-first, adding files in the order the folder lists them; callers sort afterwards when
    /// order matters.
    /// </summary>
    internal static void Collect(Folder folder, List<File> into)
    {
        foreach (var node in folder.Nodes)
            switch (node)
            {
                case File file:
                    into.Add(file);
                    break;
                case Folder sub:
                    Collect(sub, into);
                    break;
            }
    }
}
