using BridaVan.Shared.Storage;

namespace BridaVan.Operations.Run.Host;

/// <summary>
/// The project whose triggers the run service watches, kept in the user's local storage so that the service, the
/// desktop and the command line read the same choice.
/// </summary>
public sealed class WatchedProjectStore(ILocalStorage storage)
{
    private const string Key = "runHost.watchedProject";

    /// <summary>The watched project's root, or <c>null</c> when none is watched.</summary>
    public async Task<string?> ReadAsync()
    {
        var root = await storage.GetAsync(Key).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(root) ? null : root;
    }

    public async Task<bool> ContainsAsync(string projectRoot) =>
        await ReadAsync().ConfigureAwait(false) is { } watched && Same(watched, projectRoot);

    /// <summary>Watches the project — or, with <paramref name="watched"/> false, stops watching it when it was.</summary>
    public async Task SetAsync(string projectRoot, bool watched)
    {
        if (watched)
        {
            await storage.SetAsync(Key, Path.GetFullPath(projectRoot)).ConfigureAwait(false);
        }
        else if (await ContainsAsync(projectRoot).ConfigureAwait(false))
        {
            await storage.RemoveAsync(Key).ConfigureAwait(false);
        }
    }

    /// <summary>Whether two spellings name the same project root.</summary>
    public static bool Same(string? a, string? b)
    {
        if (a is null || b is null) return false;
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return string.Equals(Normal(a), Normal(b), comparison);
    }

    private static string Normal(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
