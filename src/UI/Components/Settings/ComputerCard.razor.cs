using BridaVan.Configuration;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Services;
using BridaVan.Devices.Setup.AgentOs;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// The local computer half of AgentOS: whether it's set up, and the controller path override that
/// decides what a local device connects to. Installing the controller is a local step — only the
/// computer it's installed on can do it.
/// </summary>
public partial class ComputerCard : ComponentBase, IDisposable
{
    [Inject] private ToastService ToastService { get; set; } = null!;

    [Inject] private IServiceProvider Sp { get; set; } = null!;

    private IConfigService? Config => Sp.GetService<IConfigService>();

    /// <summary>The saved override. Empty means auto-discovery.</summary>
    private string? _saved;
    private string _draft = "";
    private string? _validationError;

    /// <summary>What discovery finds when there's no override.</summary>
    private ControllerPathResolver.Discovery? _discovered;

    private bool IsOverride => !string.IsNullOrWhiteSpace(_saved);
    /// <summary>
    /// Trimmed so trailing spaces alone don't enable Save; "  /a " against a saved "/a" is no
    /// change. _saved is always stored trimmed, so only the draft needs it.
    /// </summary>
    private bool HasChanges => (_draft ?? "").Trim() != (_saved ?? "");

    /// <summary>The BridaVan-managed controller.</summary>
    private ISetup? AgentOs => Sp.GetService<SetupService>()?.Find("agentos");

    /// <summary>AgentOS doesn't run on this computer at all — an arm64-only build on an Intel Mac, say.</summary>
    private bool Unavailable => AgentOs?.Status is SetupStatus.Unsupported;

    private string? UnavailableDetail => AgentOs?.Status.Unmet.FirstOrDefault()?.Detail;

    private static readonly IReadOnlyList<string> AgentOsNeeds = ["agentos"];

    protected override async Task OnInitializedAsync()
    {
        if (Config is null)
            return;
        // Remembers whether an install was already running, so the first Changed after it ends
        // still counts as finishing.
        if (AgentOs is { } agentOs)
        {
            _wasInstalling = agentOs.IsBusy();
            agentOs.Changed += OnSetupChanged;
        }

        await LoadAsync();
    }

    public void Dispose()
    {
        if (AgentOs is { } agentOs) agentOs.Changed -= OnSetupChanged;
    }

    /// <summary>
    /// Refreshed from discovery on install, because installing puts the controller where nothing
    /// checked before, and the card said "no controller found" with the Install button right there.
    /// </summary>
    private bool _wasInstalling;

    /// <summary>
    /// Changed can fire off the render thread, so the handler hops onto the renderer's context
    /// before touching state.
    /// </summary>
    private void OnSetupChanged() => InvokeAsync(async () =>
    {
        var isInstalling = AgentOs?.IsBusy() == true;
        // Reloads only on the busy-to-idle edge, so a fresh install gets discovered once rather
        // than on every progress event.
        var justFinished = _wasInstalling && !isInstalling;
        _wasInstalling = isInstalling;
        if (justFinished)
            await LoadAsync();
        StateHasChanged();
    });

    private async Task LoadAsync()
    {
        // Config is non-null here; both callers return early when it is null.
        var saved = await AgentOsSettingsKeys.ControllerSection(Config!).ReadAsync();
        _saved = saved.ControllerPath;
        _draft = _saved ?? "";
        _discovered = ControllerPathResolver.Resolve();
    }

    private async Task SaveAsync()
    {
        if (Config is null)
            return;
        // An empty draft after trimming means removing the override and going back to discovery,
        // not saving an empty path.
        var trimmed = (_draft ?? "").Trim();
        // Validation runs before any write; on error nothing is saved and the message shows under
        // the field.
        _validationError = ControllerPathResolver.ValidateOverride(trimmed);
        if (_validationError is not null)
            return;
        try
        {
            if (trimmed.Length == 0)
            {
                await AgentOsSettingsKeys.ControllerSection(Config).ChangeAsync(c => c with { ControllerPath = null });
                _saved = null;
                ToastService.Success("Controller path override removed — discovery applies on the next connect.");
            }
            else
            {
                await AgentOsSettingsKeys.ControllerSection(Config).ChangeAsync(c => c with { ControllerPath = trimmed });
                _saved = trimmed;
                ToastService.Success("Controller path saved — applies on the next device connect.");
            }
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't save controller path");
            return;
        }

        // Check against the controller this save just changed.
        if (AgentOs is { } agentOs)
            await agentOs.RecheckAsync();
    }

    private async Task ResetAsync()
    {
        // Clearing the draft makes SaveAsync take the removal path.
        _draft = "";
        _validationError = null;
        await SaveAsync();
    }
}
