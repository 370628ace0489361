using System.ComponentModel;
using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services;
using BridaVan.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using RunHostState = BridaVan.Operations.Run.Host.RunHostState;

namespace BridaVan.UI.Components.Settings;

public partial class RunServiceCard : ComponentBase, IDisposable
{
    private bool _busy;
    private bool _watched;
    private string? _watchedRoot;
    private string? _error;

    [Inject]
    private IProjectScope Project { get; set; } = null!;

    [Inject]
    private BridaVan.Operations.Run.Services.RunService.RunHostService RunService { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        RunService.Changed += OnChanged;
        Project.Changed += OnChanged;

        await ReadWatchedAsync();
    }

    private string StateLabel => RunService.State switch
    {
        RunHostState.Running => "Running",
        RunHostState.OtherVersion => "Other version",
        _ => "Not running",
    };

    private StatusTone StateTone => RunService.State switch
    {
        RunHostState.Running => StatusTone.Positive,
        RunHostState.OtherVersion => StatusTone.Warning,
        _ => StatusTone.Neutral,
    };

    private string ServiceText => RunService.State switch
    {
        RunHostState.Running => $"Running since {RunService.Status?.StartedAt.ToLocalTime():g}, version {RunService.Status?.Version}.",
        RunHostState.OtherVersion => $"A run service of version {RunService.Status?.Version} runs. Restart it to use this version of BridaVan Desktop.",
        _ => RunService.CanStart
            ? "Not running. Triggers fire only while BridaVan Desktop is open."
            : "This build carries no run service, so it cannot start. Installed versions of BridaVan Desktop do.",
    };

    private string ProjectText
    {
        get
        {
            if (Project.CurrentProjectPath == null)
            {
                return "Open a project to run its triggers in the run service.";
            }

            // Another project is watched; switching this one on replaces it, since the service
            // holds one project at a time. The folder name is taken after trimming a trailing
            // separator, so "C:\p\" shows as "p".
            if (!_watched && _watchedRoot is not null)
            {
                return $"The run service runs the triggers of {Path.GetFileName(Path.TrimEndingDirectorySeparator(_watchedRoot))}. Switching this project on replaces it.";
            }

            if (!_watched)
            {
                return "The triggers of this project fire only while BridaVan Desktop is open.";
            }

            // Watched but not yet held, e.g. the service is stopped; the setting takes effect once
            // it runs.
            return !RunService.HoldsOpenProject
                ? "Switched on. The run service fires this project's triggers once it runs."
                : "The run service fires the triggers of this project, also while BridaVan Desktop is closed.";
        }
    }

    private bool SignedIn => RunService.Status?.SignIn is not null;

    private string ManualRunsText
    {
        get
        {
            if (RunService.TakesManualRuns)
            {
                return "Runs you start by hand run in the run service and use its sign-in.";
            }

            return RunService.State == RunHostState.Running
                ? "The run service has no sign-in, so runs you start by hand run in BridaVan Desktop."
                : "Runs you start by hand run in BridaVan Desktop.";
        }
    }

    private string SignInText
    {
        get
        {
            if (RunService.Status is null)
            {
                return "Shown once the run service runs. Background runs use their own sign-in, not the app's.";
            }

            if (RunService.Status.SignIn is not { } signIn)
            {
                return "Not signed in. Background runs on the BridaVan model fail until you sign in. The sign-in opens in your browser.";
            }

            // Email is optional; without it only the workspace name is shown.
            var account = signIn.Email == null ? signIn.WorkspaceName : $"{signIn.Email}, workspace {signIn.WorkspaceName}";

            return signIn.EndsAt is { } endsAt
                ? $"Signed in as {account}, until {endsAt.ToLocalTime():d}."
                : $"Signed in as {account}.";
        }
    }

    /// <summary>
    /// Not routed through DoAsync, so _busy stays false and the watched state is not reread; only
    /// the listed exception types become an error message.
    /// </summary>
    private async Task SignInAsync()
    {
        _error = null;
        try
        {
            await RunService.SignInAsync();
        }
        catch (Exception ex) when (ex is NotSupportedException or Win32Exception or InvalidOperationException or IOException)
        {
            _error = "The sign-in could not be started: " + ex.Message;
        }
    }

    /// <summary>
    /// Lists only projects that report a problem; with no status the list is empty.
    /// </summary>
    private IEnumerable<string> Problems =>
        [.. RunService.Status?.Projects.Select(p => p.Problem).OfType<string>() ?? []];

    /// <summary>
    /// Service and project events can fire off the renderer's sync context, so the work is
    /// marshalled through InvokeAsync. The task is discarded, so a failure in ReadWatchedAsync here
    /// is not surfaced in _error.
    /// </summary>
    private void OnChanged()
    {
        _ = InvokeAsync(async () =>
        {
            await ReadWatchedAsync();
            StateHasChanged();
        });
    }

    private async Task ReadWatchedAsync()
    {
        _watched = await RunService.WatchesOpenProjectAsync();
        _watchedRoot = await RunService.WatchedProjectAsync();
    }

    private async Task SetWatchedAsync(bool watched)
    {
        await DoAsync(() => RunService.SetWatchedAsync(watched));
    }

    /// <summary>
    /// Wraps every user action: _busy disables the buttons while it runs, and the watched state is
    /// reread after success because starting, stopping or switching a project can change which
    /// project the service holds. Only exceptions Boundary.Tolerates are shown in _error; others
    /// propagate.
    /// </summary>
    private async Task DoAsync(Func<Task> action)
    {
        _busy = true;
        _error = null;
        try
        {
            await action();
            await ReadWatchedAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _error = ex.Message;
        }
        finally
        {
            // Reset in finally so a failed action never leaves the buttons disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// Unsubscribes both handlers so the services stop referencing a disposed card.
    /// </summary>
    public void Dispose()
    {
        RunService.Changed -= OnChanged;
        Project.Changed -= OnChanged;
    }
}
