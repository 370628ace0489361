using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared;

namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// Holds the dreaming switch for the current project; only the newest load or change publishes,
/// older results are dropped.
/// </summary>
public sealed class DreamingSettings : IDisposable
{
    private readonly IConfigService _config;
    private readonly IProjectScope _scope;
    private readonly Lock _gate = new();
    private bool _enabled;
    private bool _hasEnabled;
    private string? _enabledFor;
    private int _loads;
    private Task _latest = Task.CompletedTask;
    private Task _lastRead = Task.CompletedTask;

    public DreamingSettings(IConfigService config, IProjectScope scope)
    {
        _config = config;
        _scope = scope;
        _config.Changed += OnConfigChanged;
        _scope.Changed += OnScopeChanged;
    }

    private void OnConfigChanged(object? sender, EventArgs e) => _ = LoadAsync();
    private void OnScopeChanged() => _ = LoadAsync();

    public async Task LoadAsync()
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var read = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        int id;
        Task previous;
        using (_gate.EnterScope())
        {
            // Each load takes a new id; a read finishing under an older id does not publish.
            id = ++_loads;
            _latest = done.Task;
            previous = _lastRead;
            // Chains reads so each waits for the one before, and config loads never overlap.
            _lastRead = read.Task;
        }

        try
        {
            await ReadAsync(id, previous, read).ConfigureAwait(false);
        }
        finally
        {
            read.TrySetResult();
            done.TrySetResult();
        }
    }

    private async Task ReadAsync(int load, Task previousRead, TaskCompletionSource read)
    {
        var project = _scope.CurrentProjectPath;
        try
        {
            await previousRead.ConfigureAwait(false);
            // Skips the config load when a newer load already started, since its result would be
            // dropped.
            if (load == Volatile.Read(ref _loads))
            {
                await _config.LoadAsync().ConfigureAwait(false);
            }
        }
        catch (ConfigException)
        {
        }
        finally
        {
            read.TrySetResult();
        }

        Task deliver;
        using (_gate.EnterScope())
        {
            // A superseded load waits for the newest one rather than returning early.
            deliver = load == _loads ? Task.CompletedTask : _latest;
        }

        if (!deliver.IsCompleted)
        {
            await deliver.ConfigureAwait(false);
            return;
        }
        if (load != Volatile.Read(ref _loads) ||
            !string.Equals(project, _scope.CurrentProjectPath, StringComparison.Ordinal)) return;
        Publish(project, _config.Get<DreamingConfig>().Enabled);
    }

    private void Publish(string? project, bool enabled)
    {
        _enabled = enabled;
        _hasEnabled = true;
        _enabledFor = project;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        _config.Changed -= OnConfigChanged;
        _scope.Changed -= OnScopeChanged;
    }

    /// <summary>
    /// Reads false whenever no project is open, whatever was last published.
    /// </summary>
    public bool Enabled => _scope.CurrentProjectPath is not null && _enabled;
    public bool EnabledIsCurrent =>
        _hasEnabled && string.Equals(_enabledFor, _scope.CurrentProjectPath, StringComparison.Ordinal);
    public event Action? Changed;

    public async Task SetEnabledAsync(bool value)
    {
        var project = _scope.CurrentProjectPath;
        if (project is null) return;
        var result = await _config.ChangeAsync<DreamingConfig>(config => config with { Enabled = value })
            .ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            // Bumping the counter makes loads still running drop their result, so the written
            // value wins.
            _loads++;
            _latest = Task.CompletedTask;
        }
        Publish(project, result.Value.Enabled);
    }
}
