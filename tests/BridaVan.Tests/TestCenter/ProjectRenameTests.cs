using BridaVan.Persistence;
using BridaVan.TestCenter.Domain;
using Xunit;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.Tests.TestCenter;

/// <summary>A test renamed in the project tree, the way the Tests page's tree renames it.</summary>
public sealed class ProjectRenameTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder and
    /// Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-rename-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    [Fact]
    public async Task A_renamed_test_takes_its_unsaved_draft_along()
    {
        var folder = Path.Combine(_temp, "shop");
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        System.IO.File.WriteAllText(Path.Combine(folder, "tests", "login_check.md"), "# New test\n");
        using var project = await Project.LoadAsync(folder, watch: false);
        // The draft goes through the loaded project's File, so the rename sees it, while the saved
        // text stays "# New test".
        await ((File)project.Find("tests/login_check.md")!).WriteDraftAsync("# Login\n1. Open the shop\n");

        await project.Find("tests/login_check.md")!.RenameAsync("checkout_flow.md");

        var renamed = (File)project.Find("tests/checkout_flow.md")!;
        Assert.True(renamed.HasDraft);
        Assert.Equal("# Login\n1. Open the shop\n", await renamed.ReadDraftAsync());
        // Drafts sit beside their test as "<name>.unsaved". Single proves the login_check draft
        // moved with the test rather than staying behind as a second draft.
        Assert.Equal(Path.Combine(folder, "tests", "checkout_flow.md.unsaved"), Assert.Single(File.EnumerateDraftPaths(folder)));
    }
}
