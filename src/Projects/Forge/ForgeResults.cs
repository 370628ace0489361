using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services.Forge;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.Projects.Forge;

/// <summary>
/// Lands a forge's accepted output in the current project, in the grammar
/// the rest of the app already reads.
/// </summary>
public static class ForgeResults
{
    private const string NoContent = "The model returned no content — nothing was written. Please try Verify again.";
    private const string UiFileName = "ui.md";
    private const string MarkdownExtension = ".md";

    /// <summary>
    /// Writes a generated test as a new file: under the path the item suggests,
    /// or — for a description — under the title the model gave. Each directory
    /// segment of that path becomes a Test Center folder, reused when one of that
    /// name already exists; the file takes the next free name and its draft is
    /// discarded.
    /// </summary>
    public static async Task<File> WriteTestAsync(Project project, TestForgeItem item, GeneratedTest test)
    {
        // Whitespace-only output is refused before any folder is created, so an empty reply never
        // leaves empty folders behind.
        if (string.IsNullOrWhiteSpace(test.Markdown))
            throw new ProjectOperationException(NoContent);
        // A description has no natural path: its title names the file.
        var relative = item.Kind == TestForgeInputKind.Description
            ? TestForgePaths.FromTitle(test.Markdown, "description")
            : item.SuggestedTestPath();
        // Empty segments are dropped, so "a//b/t.md" gives folders a and b and the file t. Every
        // segment except the last is a folder.
        var segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var folder = project.Tests;
        for (var i = 0; i < segments.Length - 1; i++)
        {
            var name = segments[i];
            // Folders are reused by case-insensitive name, so "Login" and "login" in two
            // suggestions land in one folder.
            folder = folder.Nodes.OfType<Folder>()
                .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? await folder.CreateFolderAsync(name);
        }
        // Only the stem is kept: the extension is always .md, and NextUniqueName avoids
        // overwriting an existing test.
        var stem = Path.GetFileNameWithoutExtension(segments[^1]);
        var file = await folder.CreateFileAsync(folder.NextUniqueName(stem, MarkdownExtension), test.Markdown);
        // Deleting the draft right away means a fresh file never opens showing a stale unsaved
        // buffer.
        file.DeleteDraft();
        return file;
    }

    /// <summary>
    /// Writes the accepted UI sections into an existing ui.md — the member the
    /// user was editing while it is still there, else a ui.md at the root of
    /// Tests — or into a new one at that root. The (member, created) pair tells
    /// the caller which member was written and whether it is new.
    /// </summary>
    public static async Task<(File Member, bool Created)> WriteUiSectionsAsync(Project project, string? targetFile, IReadOnlyList<string> sections)
    {
        var prompt = UiPromptDocument.Compose(sections);
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ProjectOperationException(NoContent);
        // A named target that no longer exists falls back silently to the root ui.md, and only
        // when that is also missing is a new file created.
        var existing = UiFileOf(project, targetFile);
        if (existing is not null)
        {
            // The accepted sections land next to existing prose, as markdown.
            var head = (await existing.ReadTextAsync()).Trim();
            // A UI member that was never filled in holds only the project
            // template's placeholder comments: embedding it here would leave the
            // prompt dangling a `<!-- ... -->` after the sections, so the prompt
            // replaces the untouched scaffold and lands as plain markdown.
            await existing.WriteTextAsync(ProjectScaffold.IsUnfilledPlaceholder(head)
                ? prompt
                : head + "\n\n" + prompt);
            // The draft is dropped after writing, so editor state cannot reintroduce the text that
            // was overwritten.
            existing.DeleteDraft();
            return (existing, false);
        }
        var ui = await project.Tests.CreateFileAsync(UiFileName, prompt);
        ui.DeleteDraft();
        return (ui, true);
    }

    /// <summary>The UI member a section batch lands in: the named one when it
    /// still exists (the editor's buffer may outlive the file), else a ui.md at
    /// the root of Tests.</summary>
    public static File? UiFileOf(Project project, string? targetFile)
    {
        // Find may return a Folder for the path. In that case the pattern fails and the root ui.md
        // is used instead.
        if (!string.IsNullOrWhiteSpace(targetFile) && project.Find(targetFile) is File named)
            return named;
        return project.Tests.Nodes.OfType<File>()
            .FirstOrDefault(n => string.Equals(n.Name, UiFileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes the snippet into the project's utils/custom_tools folder, creating
    /// either as needed — or back into <paramref name="edited"/> when that is
    /// what the user asked for, overwriting its own text rather than creating.
    /// </summary>
    public static async Task<File> WriteToolAsync(Project project, string name, string content, File? edited = null)
    {
        if (edited is not null)
        {
            // An edited file is overwritten in place without a name or location check, so the name
            // argument is ignored on this path.
            await edited.WriteTextAsync(content);
            return edited;
        }
        // A node named utils that is a file, not a folder, falls through to CreateFolderAsync.
        var utils = (project.Find("utils") as Folder
                     ?? await project.CreateFolderAsync("utils"));
        // An existing CustomTools is used wherever it is located. A new one is created only under
        // utils.
        var customTools = project.CustomTools ?? await utils.CreateFolderAsync("custom_tools");
        return await customTools.CreateFileAsync(name, content);
    }
}
