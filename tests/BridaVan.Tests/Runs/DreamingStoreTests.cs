/*
 * Checks that DreamingStore won't overwrite a store file with a higher version than its own.
 * SaveAsync and CommitPassAsync must each throw ProjectOperationException and leave the file's
 * text unchanged.
 */
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Domain;
using Xunit;
using File = System.IO.File;

namespace BridaVan.Tests.Runs;

/// <summary>Dreaming's store file in a project's <c>.bridavan/</c> folder.</summary>
public sealed class DreamingStoreTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-dreaming-").FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    /// <summary>
    /// A fixed ICurrentProject: Current is always the given project, and Changed drops its
    /// handlers.
    /// </summary>
    private sealed class OpenProject(Project project) : ICurrentProject
    {
        public Project? Current => project;

        public event Action? Changed { add { } remove { } }
    }

    [Fact]
    public async Task Neither_a_save_nor_a_pass_writes_over_a_dreaming_file_from_a_newer_build()
    {
        using var project = await Project.LoadAsync(_temp, watch: false);
        // The .bridavan folder must exist before the file can be written at the path
        // DreamingStore.PathIn gives.
        Directory.CreateDirectory(Path.Combine(project.FullPath, ".bridavan"));
        string path = DreamingStore.PathIn(project.FullPath);
        const string newer = """{ "version": 2, "watermarks": { "login": "abc123" }, "sessionCount": 7 }""";
        File.WriteAllText(path, newer);
        using var store = new DreamingStore(new OpenProject(project));

        await Assert.ThrowsAsync<ProjectOperationException>(() => store.SaveAsync());
        // The pass carries a new watermark for login, which must not reach the file either.
        await Assert.ThrowsAsync<ProjectOperationException>(() => store.CommitPassAsync(project.FullPath, new DreamPassResults(
            new Dictionary<string, string> { ["login"] = "def456" }, new Dictionary<string, string>(),
            new Dictionary<string, List<Observation>>(), [], [], new DreamSessionSummary(null, 1, 0))));

        Assert.Equal(newer, File.ReadAllText(path));
    }
}
