using BridaVan.TestCenter.Services.Git;
using LibGit2Sharp;
using Xunit;

namespace BridaVan.Tests.TestCenter;

/// <summary>A project's git panel work (GitContext) on a local repository in a temporary folder.</summary>
public sealed class GitContextTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bridavan-git-").FullName;

    public void Dispose()
    {
        // Git can leave object files read-only, and a recursive delete fails on those on Windows.
        // The attributes are cleared first.
        foreach (var file in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(_root, true);
    }

    private static void Save(string folder, string relative, string text)
    {
        var path = Path.Combine(folder, relative);
        // Creates the parent folders, so a path like tests/login.md can be written into a fresh
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public async Task A_saved_test_shows_untracked_then_is_committed_and_the_tree_is_clean()
    {
        using var git = new GitContext(_root, ("Tester", "tester@example.test"));
        await git.InitAsync();
        Assert.True(git.Snapshot.IsRepo);

        Save(_root, "tests/login.md", "# Login\n\n## Steps\n1. Open the page.\n");
        await git.RefreshAsync();
        // Snapshot keys use forward slashes, relative to the project.
        Assert.Equal(GitFileState.Untracked, git.Snapshot.Files["tests/login.md"]);
        Assert.True(git.Snapshot.IsDirty);

        var changes = await git.ReadChangesAsync();
        Assert.NotNull(changes);

        await git.CommitAllAsync("test: add login");
        await git.RefreshAsync();
        Assert.False(git.Snapshot.IsDirty);

        using (var repo = new Repository(_root))
        {
            var head = repo.Head.Tip;
            Assert.Equal("test: add login", head.MessageShort);
            // The committed blob must hold the text exactly, with \n line ends.
            Assert.Equal("# Login\n\n## Steps\n1. Open the page.\n", ((Blob)head["tests/login.md"].Target).GetContentText());
        }

        // A clean tree has nothing to commit: said so, not an empty commit.
        var nothing = await Assert.ThrowsAsync<GitOperationException>(() => git.CommitAllAsync("again"));
        Assert.Contains("Nothing to commit", nothing.Message);

        // An edit shows as modified and commits on top.
        Save(_root, "tests/login.md", "# Login\n\n## Steps\n1. Open the login page.\n");
        await git.RefreshAsync();
        Assert.Equal(GitFileState.Modified, git.Snapshot.Files["tests/login.md"]);
        await git.CommitAllAsync("test: sharpen login");
        using (var repo = new Repository(_root))
            Assert.Equal(2, repo.Commits.Count());
    }

    [Fact]
    public async Task A_project_in_a_subfolder_commits_only_its_own_files()
    {
        // The repository is at the root, and the project sits two levels down in apps/web.
        Repository.Init(_root);
        var project = Path.Combine(_root, "apps", "web");
        Save(project, "tests/cart.md", "# Cart\n");
        // A sibling outside the project, which must stay out of the commit.
        Save(_root, "other/notes.md", "not this project's\n");

        using var git = new GitContext(project, ("Tester", "tester@example.test"));
        await git.RefreshAsync();
        // The snapshot keys are relative to the project, and the sibling is not in it.
        Assert.Equal(["tests/cart.md"], git.Snapshot.Files.Keys);

        await git.CommitAllAsync("test: cart");

        using var repo = new Repository(_root);
        // In the repository the project's file sits under its full path from the root.
        Assert.NotNull(repo.Head.Tip["apps/web/tests/cart.md"]);
        Assert.Null(repo.Head.Tip["other/notes.md"]);
        // Still untracked in the working tree, not staged.
        Assert.Equal(FileStatus.NewInWorkdir, repo.RetrieveStatus("other/notes.md"));
    }
}
