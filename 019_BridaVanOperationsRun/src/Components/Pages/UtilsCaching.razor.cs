using System.Globalization;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Shared;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Pages;

/// <summary>
/// Project-level settings for the replay cache.
/// </summary>
/// <remarks>
/// <para>
/// Nothing is replayed unless this page <b>enables</b> caching for the current project.
/// </para>
/// <para>
/// Turning it on goes through a confirmation dialog. Turning it
/// off is a single switch with no ceremony, since removing an opt-in cannot cause a
/// replay that would not otherwise happen.
/// </para>
/// </remarks>
[Route("/utils/caching")]
public partial class UtilsCaching : ComponentBase, IDisposable
{
    [Inject] private ToastService Toast { get; set; } = null!;

    [Inject] private ProjectManager Project { get; set; } = null!;

    private CachingConfig _config = new();

    private bool _showActivation;
    private bool _showMore;
    private bool _showAdvanced;

    // The switch is rendered with an explicit key, and every cancel path increments this.
    //
    // Why: <see cref="BbSwitch"/> is a two-way bound primitive. When its new value is not
    // committed back by the parent — which is exactly what cancelling the confirmation
    // dialog does — the component keeps rendering the value it was last told about and never
    // lets go. The switch then sits there looking on while the configuration says off.
    // Re-keying makes the widget remount from the authoritative value instead of carrying on
    // from its own stale record.
    private int _switchNonce;

    // Numeric settings are parsed with InvariantCulture, which keeps the stored text parseable
    // regardless of the machine's locale.

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        ((IProjectScope)Project).Changed += OnProjectSwitched;
        Reload();
    }

    private void OnProjectSwitched()
    {
        // Settings belong to one project — see CachingConfig.Load. The page is created once and
        // then rebound, so without this it would keep the previous project's switch and
        // thresholds, and writing them back would write them into the project just opened.
        _ = InvokeAsync(() =>
        {
            Reload();
            // Collapsed so the next project's page opens in its default layout.
            _showAdvanced = false;
            _showActivation = false;
            // See _switchNonce. A switch activated but not yet saved belongs to the project
            // just left and must not be carried into this one.
            _switchNonce++;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribes so the project scope no longer calls into a disposed page.
    /// </summary>
    public void Dispose() => ((IProjectScope)Project).Changed -= OnProjectSwitched;

    private void Reload()
    {
        var project = Project.Current;
        if (project == null)
        {
            // With no project there is nothing to load, so the page shows defaults.
            _config = new CachingConfig();
            return;
        }

        try { _config = CachingConfig.Load(project.FullPath); }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // This screen is how caching gets switched on, so a file it cannot read must not
            // be a reason it will not open; defaults are shown instead.
            _config = new CachingConfig();
            // Only exceptions Boundary.Tolerates accepts are caught here; others still propagate.
            Toast.Error(ex.Message, "Couldn't read the caching settings");
        }
    }

    private async Task SaveAsync(CachingConfig updated)
    {
        var project = Project.Current;
        // With no project open there is nowhere to write, so the change is dropped and the shown
        // settings stay as they were.
        if (project == null) return;

        // The new value is adopted before the write, so the page shows it even when saving fails
        // and only the toast reports the failure.
        _config = updated;
        try
        {
            // The file write runs off the render thread; the project is captured first so a switch
            // during the write still saves into the project that was current.
            await Task.Run(() => _config.Save(project.FullPath));
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save the caching settings");
        }
    }

    // ---- Enable / disable -------------------------------------------------------
    //
    // Switching off and switching on go through different paths on purpose.
    //
    // Switching off is immediate: removing an opt-in can only mean less caching, and there is
    // nothing to worry about in that direction.
    //
    // Switching on opens a dialog and writes only after the user confirms. The text is in
    // CachingActivationDialog.

    private Task OnEnableToggledAsync(bool value)
    {
        // Turning on only opens the dialog; nothing is written until ActivateAsync runs.
        if (value)
        {
            _showActivation = true;
            return Task.CompletedTask;
        }

        return SaveAsync(_config with { Enabled = false });
    }

    private Task ActivateAsync()
    {
        _showActivation = false;
        // Collapses the extra information, which stays visible while caching is off.
        _showMore = false;
        return SaveAsync(_config with { Enabled = true });
    }

    private void CancelActivation()
    {
        _showActivation = false;
        // Re-syncs the switch to its unchanged state — see _switchNonce. Without this the
        // widget stays on the position it was dragged to, and the next attempt silently does
        // nothing because the UI believes caching is already on.
        _switchNonce++;
    }

    // ---- Advanced settings ------------------------------------------------------

    private Task OnVisualMethodChangedAsync(ChangeEventArgs e) =>
        SaveAsync(_config with { VisualMethod = e.Value?.ToString() ?? "phash" });

    private Task OnParameterStrategyChangedAsync(ChangeEventArgs e) =>
        SaveAsync(_config with { ParameterStrategy = e.Value?.ToString() ?? "llm" });

    private Task OnSkipVisualChangedAsync(ChangeEventArgs e)
    {
        // A `with` copy so the flag can be set on the copy; _config is replaced only inside
        // SaveAsync.
        var updated = _config with { };
        // Anything other than a boxed true, including null or a string, counts as unchecked.
        updated.SkipVisualValidation = e.Value is bool skip && skip;
        return SaveAsync(updated);
    }

    private Task OnThresholdChangedAsync(ChangeEventArgs e) =>
        SaveAsync(_config with { VisualThreshold = Math.Clamp(ParseInt(e.Value, 10), 0, 64) });

    private Task OnRegionSizeChangedAsync(ChangeEventArgs e) =>
        SaveAsync(_config with { VisualRegionSize = Math.Clamp(ParseInt(e.Value, 100), 1, 1000) });

    private Task OnDelayChangedAsync(ChangeEventArgs e) =>
        SaveAsync(_config with
        {
            DelaySeconds = Math.Clamp(ParseDouble(e.Value, 1.0), 0.0, 30.0)
        });

    private static int ParseInt(object? value, int fallback) =>
        int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : fallback;

    private static double ParseDouble(object? value, double fallback) =>
        double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : fallback;

    // Replaces everything below with the defaults while leaving the on/off switch where it is.
    private Task ResetDefaultsAsync() => SaveAsync(new CachingConfig { Enabled = _config.Enabled });
}
