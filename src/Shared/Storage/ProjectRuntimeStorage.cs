using BridaVan.AppData.Storage;
using BridaVan.Persistence;
using BridaVan.Shared.IO;

namespace BridaVan.Shared.Storage;

/// <summary>
/// The runtime data of the open project (leases and the like): one file per key in the project's <c>.bridavan</c>
/// folder, which follows <see cref="ProjectRootTracker"/>.
/// </summary>
public sealed class ProjectRuntimeStorage(ProjectRootTracker roots) : IProjectRuntimeStorage
{
    /// <summary>The open project's folder.</summary>
    /// <exception cref="InvalidOperationException">No project is open.</exception>
    public string ProjectRoot => roots.Current ?? throw new InvalidOperationException("No project is open.");

    public async Task<string?> GetAsync(string key)
    {
        var path = PathOf(key);
        return File.Exists(path) ? await File.ReadAllTextAsync(path).ConfigureAwait(false) : null;
    }

    public async Task SetAsync(string key, string value)
    {
        var path = PathOf(key);
        EnsureFolder(Path.GetDirectoryName(path)!);
        await AtomicFile.WriteAllTextAsync(path, value).ConfigureAwait(false);
    }

    public Task RemoveAsync(string key)
    {
        File.Delete(PathOf(key));
        return Task.CompletedTask;
    }

    /// <summary>Creates a runtime data folder when it is missing.</summary>
    public static void EnsureFolder(string folder) => Directory.CreateDirectory(folder);

    private string PathOf(string key) => Path.Combine(ProjectLocalLocation.Of(ProjectRoot), AppDataPaths.Sanitize(key));
}
