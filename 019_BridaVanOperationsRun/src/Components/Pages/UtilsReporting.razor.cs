using System.Collections.Concurrent;
using System.Collections.Immutable;
using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Persistence;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BridaVan.Shared;

namespace BridaVan.Operations.Run.Components.Pages;

/// <summary>
/// Utils → <b>Reporting</b> (routes `/utils/reporting` and `/utils/format`): how generated
/// execution reports are produced — when a report is written during a run, which model writes it,
/// and the report format file. Global for the whole project.
/// </summary>
[Route("/utils/reporting")]
[Route("/utils/format")]
public partial class UtilsReporting : ComponentBase, IDisposable
{
    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject]
    private IServiceProvider Sp { get; set; } = null!;

    [Inject]
    private ProjectManager Project { get; set; } = null!;

    /// <summary>
    /// Resolved on each use, so the page works with no config service registered; every load and
    /// save then does nothing.
    /// </summary>
    private IConfigService? Config => Sp.GetService<IConfigService>();

    // Handlers for the per-entry radio loop.
    private readonly LoopHandlers _loop = new();

    private ReportingConfig _reporting = new();

    // The three mutually exclusive radio choices; each radio's value is `ReportPolicies.NameOf`.
    private static readonly (ReportPolicy Value, string Label, string Description)[] PolicyOptions =
    [
        (ReportPolicy.Always, "Always", "Every finished test gets a report."),
        (ReportPolicy.JudgedOnly, "Only for failed or broken tests",
            "Passed tests get none — the cheapest way to keep the reports you read."),
        (ReportPolicy.Never, "Never", "No report is written during runs; generate one on demand from the Runs page."),
    ];

    /// <summary>
    /// Reads and writes `Model` on `ReportingConfig` through `with`, at project scope.
    /// </summary>
    private static readonly ModelSlot ReportingModel = ModelSlot.Of<ReportingConfig>(
        "reporting.model",
        r => r.Model,
        (r, s) => r with { Model = s },
        PersistenceScope.Project);

    /// <summary>
    /// Subscribed here and removed in Dispose; without the removal the manager would keep this page
    /// alive and reload it after it is gone.
    /// </summary>
    protected override void OnInitialized()
    {
        ((IProjectScope)Project).Changed += OnProjectSwitched;
    }

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        var config = Config;
        if (config == null) return;
        try
        {
            // A read failure is shown as a toast instead of failing the page.
            await config.LoadAsync();
        }
        catch (ConfigException e)
        {
            Toast.Error(e.Message, "Couldn't read the configuration");
        }

        // Runs even when the load threw, so the page shows whatever the service holds rather than
        // keeping the previous project's values.
        _reporting = config.Get<ReportingConfig>();
    }

    // Saved as soon as a radio is picked.
    private Task SetPolicyAsync(ReportPolicy policy) =>
        SaveAsync(c => c with { CreateReport = policy }, "Couldn't save when reports are written");

    // Writes the given change and adopts the saved value.
    private async Task SaveAsync(
        Func<ReportingConfig, ReportingConfig> change,
        string failure)
    {
        var config = Config;
        if (config == null) return;
        try
        {
            var result = await config.ChangeAsync<ReportingConfig>(change);
            // The page adopts the value the service returns rather than the requested change, so
            // the radios show what was actually stored.
            _reporting = result.Value;
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            Toast.Error(e.Message, failure);
        }
    }

    public void Dispose() => ((IProjectScope)Project).Changed -= OnProjectSwitched;

    /// <summary>
    /// Project switches can fire off the render thread, so reload and re-render go through
    /// InvokeAsync; the returned task is discarded on purpose.
    /// </summary>
    private void OnProjectSwitched() => _ = InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });
}
