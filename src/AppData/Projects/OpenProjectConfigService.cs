using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared;

namespace BridaVan.AppData.Projects;

/// <summary>
/// The configuration of the app as it works on the open project: this user's settings, under the open project's shared
/// and personal settings (<see cref="ProjectConfigStore"/>, <see cref="ProjectLocalConfigStore"/>), under the process's
/// layers. Follows <see cref="ProjectRootTracker"/>: opening a project carries over its earlier settings
/// (<see cref="IConfigMigration{ProjectFolder}"/>) and reloads.
/// </summary>
public sealed class OpenProjectConfigService : IConfigService, IProjectConfigs
{
    private readonly ConfigSchema _catalog;
    private readonly IConfigStore _user;
    private readonly Func<IReadOnlyList<ConfigLayer>> _layers;
    private readonly IUserValues? _userValues;
    private ConfigService _service;
    private string? _root;

    public OpenProjectConfigService(
        ConfigSchema catalog,
        IConfigStore user,
        ProjectRootTracker roots,
        Func<IReadOnlyList<ConfigLayer>>? layers = null,
        IUserValues? userValues = null)
    {
        (_catalog, _user, _layers, _userValues) = (catalog, user, layers ?? (static () => []), userValues);
        _root = roots.Current;
        _service = ServiceFor(_root);
        _service.Changed += OnChanged;
        roots.Changed += root => _ = SwitchAsync(root);
    }

    /// <summary>The open project's folder, or null.</summary>
    public string? ProjectRoot => _root;

    public ResolvedConfig Current => _service.Current;

    public event EventHandler? Changed;

    public Task<ResolvedConfig> LoadAsync(CancellationToken cancellationToken = default) => _service.LoadAsync(cancellationToken);

    public T Get<T>() where T : class, IBridaVanConfig => _service.Get<T>();

    public Task<ConfigChange<T>> ChangeAsync<T>(Func<T, IBridaVanConfig> change, PersistenceScope? scope = null, CancellationToken cancellationToken = default)
        where T : class, IBridaVanConfig => _service.ChangeAsync(change, scope, cancellationToken);

    public Task<T> UnsetAsync<T>(PersistenceScope? scope = null, CancellationToken cancellationToken = default)
        where T : class, IBridaVanConfig => _service.UnsetAsync<T>(scope, cancellationToken);

    /// <inheritdoc cref="ConfigService.SetAsync"/>
    public Task<ConfigWrite> SetAsync(IReadOnlyList<KeyValuePair<string, string>> assignments, IReadOnlyList<string> unset,
        PersistenceScope? scope = null, CancellationToken cancellationToken = default) =>
        _service.SetAsync(assignments, unset, scope, cancellationToken);

    /// <summary>The configuration as it resolves for <paramref name="projectRoot"/>, open or not.</summary>
    public Task<ResolvedConfig> LoadForAsync(string projectRoot, CancellationToken cancellationToken = default) =>
        string.Equals(Path.GetFullPath(projectRoot), _root is null ? null : Path.GetFullPath(_root), StringComparison.Ordinal)
            ? _service.LoadAsync(cancellationToken)
            : ServiceFor(projectRoot).LoadAsync(cancellationToken);

    private ConfigService ServiceFor(string? root) => new(
        _catalog,
        root is null ? [_user] : [_user, new ProjectConfigStore(_catalog, root), new ProjectLocalConfigStore(_catalog, root)],
        _layers);

    private async Task SwitchAsync(string? root)
    {
        if (root is not null)
        {
            try
            {
                await MigrateAsync(root).ConfigureAwait(false);
            }
            catch (Exception e) when (UserConfigMigration.CannotBeRead(e))
            {
                // The project opens with what its files hold; the earlier settings wait for the next opening.
            }
        }

        var previous = _service;
        previous.Changed -= OnChanged;
        (_root, _service) = (root, ServiceFor(root));
        _service.Changed += OnChanged;
        try
        {
            await _service.LoadAsync().ConfigureAwait(false);
        }
        catch (ConfigException)
        {
            // Unreadable settings leave the defaults in force, as at start.
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Carries a project's earlier settings into its shared settings file, once: what was carried over is forgotten where it was read.</summary>
    private async Task MigrateAsync(string root)
    {
        var store = new ProjectConfigStore(_catalog, root);
        var folder = new ProjectFolder(root) { UserValues = _userValues };
        var migrations = ConfigMigrations.In<ProjectFolder>(_catalog.Sections.Select(s => s.Type.Assembly));
        var result = await ConfigMigrations.RunAsync(await store.LoadAsync().ConfigureAwait(false), migrations, folder, UserConfigMigration.CannotBeRead)
            .ConfigureAwait(false);
        if (result.Migrated.Count == 0)
        {
            return;
        }

        await store.UpdateAsync(_ => result.Config).ConfigureAwait(false);
        foreach (var migration in migrations.Where(m => _catalog.Sections.FirstOrDefault(s => s.Type.IsAssignableFrom(m.Part)) is { } part && result.Migrated.Contains(part.Key)))
        {
            await migration.ForgetAsync(folder, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private void OnChanged(object? sender, EventArgs e) => Changed?.Invoke(this, e);
}
