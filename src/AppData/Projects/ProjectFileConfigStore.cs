using BridaVan.Configuration;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Persistence;
using BridaVan.Shared.IO;

namespace BridaVan.AppData.Projects;

/// <summary>
/// A project's settings kept in one file of the project: read, changed under a lock shared by every program working
/// on the project, and written whole. No secret is kept here (the configuration keeps those for this OS user only).
/// </summary>
public abstract class ProjectFileConfigStore : IConfigStore
{
    private readonly ConfigSchema _catalog;
    private readonly string _lock;

    protected ProjectFileConfigStore(ConfigSchema catalog, string projectRoot, string path, PersistenceScope scope)
    {
        (_catalog, FilePath, Scope) = (catalog, path, scope);
        _lock = System.IO.Path.Combine(ProjectLocalLocation.Of(projectRoot), "locks", System.IO.Path.GetFileName(path) + ".lock");
    }

    /// <summary>The file.</summary>
    public string FilePath { get; }

    public PersistenceScope Scope { get; }

    public async Task<Config> LoadAsync(CancellationToken cancellationToken = default) =>
        ConfigDocument.Read(_catalog, await ReadAsync(cancellationToken).ConfigureAwait(false), FilePath);

    public Task<Config> UpdateAsync(Func<Config, Config> change, CancellationToken cancellationToken = default) =>
        UpdateAsync(change, static _ => Task.CompletedTask, cancellationToken);

    public async Task<Config> UpdateAsync(Func<Config, Config> change, Func<Config, Task> whileLocked, CancellationToken cancellationToken = default)
    {
        using var held = await FileLock.AcquireAsync(_lock, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(100), FileLockMode.Exclusive, cancellationToken)
                             .ConfigureAwait(false)
                         ?? throw new BridaVan.AppData.Settings.SettingBusyException(FilePath, TimeSpan.FromSeconds(5));
        var current = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var next = change(current);
        if (!Equals(next, current))
        {
            await WriteAsync(next, cancellationToken).ConfigureAwait(false);
        }

        await whileLocked(next).ConfigureAwait(false);
        return next;
    }

    /// <summary>Resets the values that fail their checks to their defaults, and reports them with what the file could not give.</summary>
    public async Task<IReadOnlyList<ConfigError>> MigrateAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(FilePath))
        {
            return [];
        }

        var config = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var (cleaned, reset) = ConfigValidator.ResetInvalid(config);
        if (reset.Count > 0)
        {
            await UpdateAsync(_ => cleaned, cancellationToken).ConfigureAwait(false);
        }

        return [.. config.Warnings, .. reset];
    }

    private async Task<string?> ReadAsync(CancellationToken cancellationToken) =>
        File.Exists(FilePath) ? await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false) : null;

    private Task WriteAsync(Config config, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FilePath))!);
        return AtomicFile.WriteAllTextAsync(FilePath, ConfigDocument.Write(config.ToRaw()), cancellationToken);
    }
}
