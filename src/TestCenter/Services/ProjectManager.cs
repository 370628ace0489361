using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Shared;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Models;
using Microsoft.AspNetCore.Components.Authorization;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// Owns the current Project and the recently opened projects of the signed-in user.
/// </summary>
public sealed class ProjectManager : IProjectScope, Projects.Ports.ICurrentProject, IDisposable
{
    private readonly AuthenticationStateProvider _authProvider;
    private readonly RecentProjectsStore _recentsStore;
    private readonly ProjectRootTracker? _rootTracker;
    private readonly List<RecentProject> _recents = [];

    private bool _wasAuthenticated;
    private int _authGeneration;
    private Task? _initTask;
    private Project? _current;
    private Action? _scopeChanged;

    // Setting a different Project raises IProjectScope.Changed.
    public Project? Current
    {
        get => _current;
        private set
        {
            // Only a different instance raises Changed, so reopening the same folder still
            // notifies subscribers because it loads a new Project object.
            if (ReferenceEquals(_current, value))
            {
                return;
            }

            _current = value;
            _scopeChanged?.Invoke();
        }
    }

    string? IProjectScope.CurrentProjectPath => Current?.FullPath;

    event Action IProjectScope.Changed
    {
        add => _scopeChanged += value;
        remove => _scopeChanged -= value;
    }

    // The context of the Project in focus, created once per open.
    public ProjectContextService? Context { get; private set; }

    public IReadOnlyList<RecentProject> Recents => _recents;

    public ProjectState State { get; private set; }

    public event Action? Changed;

    public ProjectManager(AuthenticationStateProvider authProvider, ILocalStorage? storage = null,
        ProjectRootTracker? rootTracker = null)
    {
        _authProvider = authProvider;
        _rootTracker = rootTracker;
        _recentsStore = new RecentProjectsStore(storage);
        _authProvider.AuthenticationStateChanged += OnAuthenticationStateChanged;
        // Startup loading runs without being awaited here; callers that need the recents await
        // InitializeAsync.
        _ = InitializeAsync();
    }

    /// <summary>
    /// The first call's task is kept, so the auth capture and the restore run only once and every
    /// later caller awaits that same task, fault included.
    /// </summary>
    public Task InitializeAsync() => _initTask ??= InitializeCoreAsync();

    private async Task InitializeCoreAsync()
    {
        await CaptureInitialAuthStateAsync();
        await RestoreRecentsAsync();
    }

    private async Task RestoreRecentsAsync()
    {
        var loaded = await _recentsStore.LoadAsync();
        // An empty stored list leaves the in-memory list alone, including an entry added by an
        // open that finished during the load.
        if (loaded.Count == 0)
        {
            return;
        }

        // Only folders we can actually reach earn a place in the list.
        var reachable = loaded.Where(r => Directory.Exists(r.FullPath)).ToList();

        // A project opened while the load was still under way already wrote the list, too,
        // so the stored and the in-memory copies are merged.
        var loadedBefore = new List<RecentProject>(reachable);
        // Reachable stored entries go first and in-memory entries after, so Merge sees both
        // copies.
        loadedBefore.AddRange(_recents);
        var merged = RecentProjectsStore.Merge(loadedBefore);

        // Paths are compared in order before the list is replaced, so a change of order alone also
        // raises Changed.
        var unchanged = merged.Select(r => r.FullPath).SequenceEqual(_recents.Select(r => r.FullPath));

        _recents.Clear();
        _recents.AddRange(merged);
        // The list is written back only when its length differs from what was stored; for example,
        // 5 loaded with 1 unreachable gives 4 and is saved.
        if (merged.Count != loaded.Count)
        {
            await _recentsStore.SaveAsync(_recents);
        }

        if (!unchanged)
        {
            Changed?.Invoke();
        }
    }

    // Re-reads the stored list and merges it with the one in memory.
    public async Task ReloadRecentsAsync()
    {
        await InitializeAsync();
        await RestoreRecentsAsync();
    }

    /// <summary>
    /// Opens an existing folder as a Project.
    /// </summary>
    public async Task OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ProjectOperationException("Path is required.");
        }

        // Recents can outlive their folders - a drive removed, a project moved or deleted -
        // so both checks earn a message that names the folder.
        FolderAccess.EnsureAccessible(path);
        if (!Directory.Exists(path))
        {
            await PruneRecentAsync(path);
            throw new ProjectOperationException($"Folder not found: {path}");
        }

        // A second OpenAsync while one is still in flight is ignored.
        if (State == ProjectState.Opening)
        {
            return;
        }

        State = ProjectState.Opening;
        Changed?.Invoke();

        // A sign-out during the open keeps this project out of the recents.
        var openGeneration = _authGeneration;

        try
        {
            // The previous project is closed before loading, so a failed or cancelled load ends in
            // Failed with no project open.
            CloseCore();

            Project project;
            try
            {
                project = await Project.LoadAsync(path, cancellationToken);
            }
            catch (Exception ex) when (ex is not ProjectOperationException && FolderAccess.IsDenied(ex))
            {
                // Only the folder the user opened is ever named here.
                throw ProjectOperationException.AccessDenied(path, ex);
            }

            _rootTracker?.Set(project.FullPath);

            Current = project;

            // Context after Current, and the fallback identity is awaited only by the success
            // path: a fault above must not leave a detached, subscribed service nobody disposes.
            var configuration = project;
            var fallback = await GetGitIdentityFallbackAsync();
            Context = new ProjectContextService(configuration, fallback);
            project.Changed += OnProjectChanged;
            Context.Git.Changed += OnProjectChanged;

            // The list from AddAsync replaces the in-memory list, so both copies hold the same
            // order.
            if (openGeneration == _authGeneration)
            {
                var snapshot = await _recentsStore.AddAsync(
                    project.FullPath, _recents.ToArray());
                _recents.Clear();
                _recents.AddRange(snapshot);
            }

            State = ProjectState.Opened;
        }
        catch
        {
            State = ProjectState.Failed;
            throw;
        }
        finally
        {
            // Raised on success, failure and cancellation alike, after State has its final value.
            Changed?.Invoke();
        }
    }

    private async Task PruneRecentAsync(string path)
    {
        string full;
        try
        {
            // A full path lets the entry match however the caller spelled the folder; if resolving
            // fails, the raw path is matched instead.
            full = new DirectoryInfo(path).FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            full = path;
        }

        // Matching ignores case; when nothing matched, the store is not written and no Changed is
        // raised.
        if (_recents.RemoveAll(r => string.Equals(r.FullPath, full, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            return;
        }

        var snapshot = await _recentsStore.RemoveAsync(full, _recents.ToArray());
        _recents.Clear();
        _recents.AddRange(snapshot);
        Changed?.Invoke();
    }

    public Task CreateFromTemplateAsync(string path, CancellationToken cancellationToken = default)
        => CreateAsync(path, () => ProjectCreation.Apply(path, ProjectTemplateKind.Empty), cancellationToken);

    public Task CreateDemoProjectAsync(string path, CancellationToken cancellationToken = default)
        => CreateAsync(path, () => ProjectCreation.Apply(path, ProjectTemplateKind.Demo), cancellationToken);

    public Task SetUpAndOpenAsync(string path, CancellationToken cancellationToken = default)
        => CreateAsync(path, () => ProjectCreation.SetUp(path), cancellationToken);

    private async Task CreateAsync(string path, Action write, CancellationToken cancellationToken)
    {
        // The write runs before OpenAsync, so if it throws, State and the open project are left
        // untouched.
        write();
        await OpenAsync(path, cancellationToken);
    }

    /// <summary>
    /// Closes the current project, if any.
    /// </summary>
    public void Close()
    {
        if (Current == null)
        {
            return;
        }

        State = ProjectState.Closing;
        CloseCore();
        State = ProjectState.Closed;
        Changed?.Invoke();
    }

    private void CloseCore()
    {
        if (Current == null)
        {
            return;
        }

        // Handlers are removed before disposal, so events raised while disposing do not reach
        // Changed.
        Current.Changed -= OnProjectChanged;
        if (Context != null)
        {
            Context.Git.Changed -= OnProjectChanged;
        }

        Context?.Dispose();
        Context = null;
        Current.Dispose();
        _rootTracker?.Set(null);
        // Current is cleared last, so scope subscribers see the tracker already reset.
        Current = null;
    }

    /// <summary>
    /// A place worth opening the folder picker in, default: the parent folder of the last project worked in.
    /// </summary>
    public string SuggestedInitialDirectory()
    {
        if (_recents.Count > 0)
        {
            // Only the first entry is tried; a drive root has no parent, so it falls through to
            // Documents.
            var parent = Path.GetDirectoryName(_recents[0].FullPath);
            if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
            {
                return parent;
            }
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    private void OnProjectChanged() => Changed?.Invoke();

    /// <summary>
    /// Derives the fallback Git author identity from the signed-in user's claims.
    /// The email is the load-bearing part - without it the fallback identity stays unset.
    /// </summary>
    private async Task<(string Name, string Email)?> GetGitIdentityFallbackAsync()
    {
        var user = (await _authProvider.GetAuthenticationStateAsync()).User;
        if (user.Identity?.IsAuthenticated != true)
        {
            return null;
        }

        // The long claim type is tried before the short "email" one.
        var email = Claim(user, ClaimTypes.Email) ?? Claim(user, "email");
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        // With no name claim, the email doubles as the name.
        var name = user.Identity?.Name ?? Claim(user, "name") ?? email;
        return (name, email);
    }

    private static string? Claim(ClaimsPrincipal user, string type) => user.FindFirst(type)?.Value;

    private async Task CaptureInitialAuthStateAsync()
    {
        var state = await _authProvider.GetAuthenticationStateAsync();
        _wasAuthenticated = state.User.Identity?.IsAuthenticated ?? false;
    }

    private void OnAuthenticationStateChanged(Task<AuthenticationState> task)
    {
        _ = HandleAuthChangedAsync(task);
    }

    private async Task HandleAuthChangedAsync(Task<AuthenticationState> task)
    {
        var nowAuthenticated = (await task).User.Identity?.IsAuthenticated ?? false;
        // Only a switch from signed in to signed out clears anything; signing in, or staying
        // signed out, changes nothing here.
        if (_wasAuthenticated && !nowAuthenticated)
        {
            // Invalidate any in-flight OpenAsync from the prior user.
            _authGeneration++;

            var hadProject = Current != null;
            var hadRecents = _recents.Count > 0;
            _recents.Clear();
            await _recentsStore.ClearAsync();
            Close();
            // Close raises Changed only when a project was open, so clearing the recents alone is
            // announced here.
            if (!hadProject && hadRecents)
            {
                Changed?.Invoke();
            }
        }

        _wasAuthenticated = nowAuthenticated;
    }

    public void Dispose()
    {
        // Unsubscribed first, so an auth change cannot start a sign-out cleanup during disposal.
        _authProvider.AuthenticationStateChanged -= OnAuthenticationStateChanged;
        Close();
    }
}
