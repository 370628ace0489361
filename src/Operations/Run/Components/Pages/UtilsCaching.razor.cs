using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Components.Caching;
using BridaVan.Persistence;
using BridaVan.Projects.Extending;
using BridaVan.Shared;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Operations.Run.Components.Pages;

public partial class UtilsCaching : IDisposable
{
    private const string DelaySeconds = "delaySeconds";
    private const string SkipVisualValidation = "skipVisualValidation";
    private const string VisualThreshold = "visualThreshold";
    private const string VisualRegionSize = "visualRegionSize";
    private const string VisualMethod = "visualMethod";
    private const string ParameterStrategy = "parameterStrategy";

    private static readonly IReadOnlyList<Choice<string>> VisualMethods =
    [
        new("phash", "Perceptual hash (recommended)"),
        new("ahash", "Average hash (faster)"),
        new("none", "Off (record no screen state)"),
    ];

    private static readonly IReadOnlyList<Choice<string>> ParameterStrategies =
    [
        new("llm", "Let the model find them (recommended)"),
        new("preset", "Only ones I marked myself"),
    ];

    [Inject] private ToastService Toast { get; set; } = null!;

    [Inject] private ProjectSettings Settings { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;

    private CachingConfig _config = new();
    private bool _showActivation;
    private bool _showMore;

    // Bumped to rebuild the enable switch, so cancelling the question after a
    // switch was left on visibly turns it off again.
    private int _switchNonce;

    protected override void OnInitialized()
    {
        ((IProjectScope)Project).Changed += OnProjectSwitched;
        Reload();
    }

    /// <summary>
    /// Unsubscribing here keeps a project switch from calling back into a disposed page.
    /// </summary>
    public void Dispose() => ((IProjectScope)Project).Changed -= OnProjectSwitched;

    private void OnProjectSwitched()
    {
        // The handler may run on another thread.
        _ = InvokeAsync(() =>
        {
            Reload();
            // A dialog opened for the previous project must not activate caching in the new one.
            _showActivation = false;
            // A switch left on for the old project is rebuilt from the new project's state.
            _switchNonce++;
            StateHasChanged();
        });
    }

    private void Reload()
    {
        var project = Project.Current;
        // With no open project, the page shows a default config and nothing is saved.
        if (project is null)
        {
            _config = new CachingConfig();
            return;
        }

        try
        {
            _config = CachingConfig.Load(project.FullPath);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // An unreadable file leaves the page on defaults and reports the error instead of
            // failing the render.
            _config = new CachingConfig();
            Toast.Error(exception.Message, "Couldn't read the caching settings");
        }
    }

    private async Task SetAsync(string name, string value)
    {
        var project = Project.Current;
        if (project is null)
        {
            return;
        }

        try
        {
            // The setting is written into the project's "caching" section and the config is then
            // reloaded from disk, so the page shows what was stored rather than what was typed.
            await Settings.SetAsync(ProjectRoot.Of(project.FullPath), "caching", name, value, AlreadyAskedAsync);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            Toast.Error(exception.Message, "Couldn't save the caching settings");
        }

        // Runs after a failed save too, so the controls snap back to the stored values.
        Reload();
    }

    // Nothing to ask here: this page shows every caching field.
    private static Task AlreadyAskedAsync(string question, CancellationToken cancellationToken) => Task.CompletedTask;

    private Task OnEnableToggledAsync(bool value)
    {
        // Only turning caching on goes through the dialog; turning it off is saved at once.
        if (value)
        {
            // Turning caching on is the one setting that must not happen by
            // accident: first the caller decides what every test still needs,
            // and only then is it switched on.
            _showActivation = true;
            return Task.CompletedTask;
        }

        return SetAsync("enabled", "false");
    }

    private Task ActivateAsync()
    {
        _showActivation = false;
        // Once caching is enabled, the information list moves into a disclosure, which starts
        // closed.
        _showMore = false;
        return SetAsync("enabled", "true");
    }

    private void CancelActivation()
    {
        _showActivation = false;
        // The switch was left on while the dialog was open; rebuilding it shows the stored,
        // still-off value again.
        _switchNonce++;
    }

    /// <summary>
    /// A null selection is saved as the first listed method rather than left empty.
    /// </summary>
    private Task OnVisualMethodChangedAsync(string value) => SetAsync(VisualMethod, value ?? "phash");

    /// <summary>
    /// A null selection is saved as the first listed strategy.
    /// </summary>
    private Task OnParameterStrategyChangedAsync(string value) => SetAsync(ParameterStrategy, value ?? "llm");

    private Task OnSkipVisualChangedAsync(bool skip) => SetAsync(SkipVisualValidation, skip ? "true" : "false");

    // Invalid input falls back to the default rather than disabling a guarantee.
    private Task OnThresholdChangedAsync(string value) => SetAsync(VisualThreshold, CachingConfig.Clamp(VisualThreshold, value));
    private Task OnRegionSizeChangedAsync(string value) => SetAsync(VisualRegionSize, CachingConfig.Clamp(VisualRegionSize, value));
    private Task OnDelayChangedAsync(string value) => SetAsync(DelaySeconds, CachingConfig.Clamp(DelaySeconds, value));

    private async Task ResetDefaultsAsync()
    {
        var project = Project.Current;
        if (project is null)
        {
            return;
        }

        try
        {
            // Reset needs no per-field writes; the config is then reloaded so every control shows
            // the defaults.
            await ProjectSettings.ResetCachingAsync(ProjectRoot.Of(project.FullPath));
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            Toast.Error(exception.Message, "Couldn't save the caching settings");
        }

        Reload();
    }
}
