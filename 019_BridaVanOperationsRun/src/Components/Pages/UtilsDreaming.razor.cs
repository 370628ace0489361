using BridaVan.Configuration;
using BridaVan.Operations.Run.Components.Dreaming;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.Persistence;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Operations.Run.Components.Pages;

[Route("/utils/dreaming")]
public partial class UtilsDreaming : ComponentBase, IDisposable
{
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private IServiceProvider Sp { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;
    [Inject] private DreamingSettings Config { get; set; } = null!;
    [Inject] private DreamingService Dreaming { get; set; } = null!;

    private bool _showActivation;
    private int _switchNonce;
    private bool _showMore;

    private IConfigService? ConfigService => Sp.GetService<IConfigService>();

    private string LastSessionLabel
    {
        get
        {
            var last = Dreaming.LastSession;
            if (last is null) return "No analysis has run yet.";

            var label = $"Last analysis reviewed {last.RunsAnalyzed} "
                        + $"{(last.RunsAnalyzed == 1 ? "run" : "runs")}";
            var cost = DreamCostFormat.Approx(last.Cost);
            // A null cost leaves the label without a cost part.
            return cost is null ? label + "." : label + " · cost " + cost + ".";
        }
    }

    private EntitlementService? _entitlement;

    protected override void OnInitialized()
    {
        // Every handler subscribed here must be removed in Dispose, or these services keep this
        // page alive and keep re-rendering it after navigation.
        Config.Changed += OnChanged;
        Dreaming.Changed += OnChanged;
        Project.Changed += OnChanged;
        // EntitlementService is optional; when it is not registered the page simply skips
        // entitlement updates.
        _entitlement = Sp.GetService<EntitlementService>();
        if (_entitlement is not null)
        {
            _entitlement.OnChange += OnChanged;
        }
        // This page may be the entry point, and the read it paints from would
        // otherwise still be the empty default.
        Config.LoadAsync();
    }

    protected override async Task OnInitializedAsync()
    {
        // With no IConfigService registered the page renders without loading configuration.
        var svc = ConfigService;
        if (svc is null) return;
        try
        {
            await svc.LoadAsync();
        }
        catch (ConfigException ex)
        {
            // A configuration read failure is shown as a toast and the page still renders.
            Toast.Error(ex.Message, "Couldn't read the configuration");
        }
    }

    /// <summary>
    /// Change events can be raised off the render thread, so the re-render is marshalled through
    /// InvokeAsync; the task is discarded on purpose.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    private async Task OnEnableToggledAsync(bool value)
    {
        if (value)
        {
            // Activation first — nothing turns on until the user has agreed, and a
            // cancelled dialog leaves Dreaming switched off.
            _showActivation = true;
            return;
        }

        // Turning off needs no confirmation and saves at once.
        await Config.SetEnabledAsync(false);
    }

    private async Task ActivateAsync()
    {
        // Close the dialog before awaiting the save; collapsing the info list matches the enabled
        // layout, where the list is hidden behind "More information".
        _showActivation = false;
        _showMore = false;
        await Config.SetEnabledAsync(true);
    }

    private void CancelActivation()
    {
        _showActivation = false;
        // Re-key the switch so the one click doesn't leave it showing on while
        // Dreaming stayed off.
        _switchNonce++;
    }

    /// <summary>
    /// Static and shared by every instance; the model choice is saved per project.
    /// </summary>
    private static readonly ModelSlot AnalysisModel =
        ModelSlot.Of<DreamingConfig>(
            "dreaming.model",
            d => d.Model,
            (d, s) => d with { Model = s },
            PersistenceScope.Project);

    // Explicit "Analyze now" — runs a pass over the pending runs. The card shows the
    // count, and the results once the pass finishes (DreamingService.Changed drives
    // both refreshes).
    private void StartAnalyze() => _ = Dreaming.AnalyzeAsync();

    private void OpenReview() => Nav.NavigateTo("/dreaming/review");

    public void Dispose()
    {
        Config.Changed -= OnChanged;
        Dreaming.Changed -= OnChanged;
        Project.Changed -= OnChanged;
        if (_entitlement is not null)
        {
            _entitlement.OnChange -= OnChanged;
        }
    }
}
