using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using DesignSystem = BridaVan.DesignSystem;

namespace BridaVan.UI.Components.Settings;

/// <summary>Sums up the state of the given setups in a single status marker and follows their changes.</summary>
public class SetupSummary : ComponentBase, IDisposable
{
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    [Parameter] public IReadOnlyList<string> Ids { get; set; } = Array.Empty<string>();

    private SetupService? _setups;

    /// <summary>
    /// The service is optional. When none is registered the marker never renders and no change
    /// handler is attached.
    /// </summary>
    private SetupService? Setups => _setups ??= Sp.GetService<SetupService>();

    private IReadOnlyList<BridaVan.Devices.Declarations.Setup.ISetup> Shown
    {
        get
        {
            SetupService? setups = Setups;
            if (setups is null)
            {
                return Array.Empty<BridaVan.Devices.Declarations.Setup.ISetup>();
            }

            List<BridaVan.Devices.Declarations.Setup.ISetup> resolved = new();
            // Ids that Find does not resolve are dropped, so an unknown id neither counts as
            // missing nor blocks the summary.
            resolved.AddRange(Ids.Select(setups.Find).OfType<BridaVan.Devices.Declarations.Setup.ISetup>());
            return resolved;
        }
    }

    protected override void OnInitialized()
    {
        if (Setups is not null)
        {
            Setups.Changed += OnChanged;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (Setups is not null)
        {
            Setups.Changed -= OnChanged;
        }
    }

    /// <summary>
    /// Changed may fire off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync; the task is not awaited.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Summary() is { } line)
        {
            __builder.OpenComponent<DesignSystem.Components.StatusMarker>(0);
            __builder.AddComponentParameter(1, "Tone", line.Tone);
            __builder.AddComponentParameter(2, "Label", line.Text);
            __builder.CloseComponent();
        }
    }

    private Line? Summary()
    {
        IReadOnlyList<BridaVan.Devices.Declarations.Setup.ISetup> shown = Shown;
        // No marker while nothing is shown or any setup is still Unchecked, so a partial check
        // never reads as "Present".
        if (shown.Count == 0 || shown.Any(s => s.Status is BridaVan.Devices.Declarations.Setup.SetupStatus.Unchecked))
        {
            return null;
        }

        // The checks run in priority order: busy beats failed, failed beats unsupported,
        // unsupported beats the missing count.
        if (shown.Any(s => s.IsBusy()))
        {
            return new Line("Setting up…", DesignSystem.StatusTone.Running);
        }

        if (shown.Any(s => s.Status is BridaVan.Devices.Declarations.Setup.SetupStatus.Missing { LastFailure: not null }))
        {
            return new Line("Failed", DesignSystem.StatusTone.Failed);
        }

        // Only when every setup is Unsupported; a mix of Unsupported and Present falls through to
        // "Present".
        if (shown.All(s => s.Status is BridaVan.Devices.Declarations.Setup.SetupStatus.Unsupported))
        {
            return new Line("Not supported", DesignSystem.StatusTone.Skipped);
        }

        // Missing setups without a LastFailure land here, e.g. 2 of 3 engines missing gives "2
        // missing".
        int missing = shown.Count(s => s.Status is BridaVan.Devices.Declarations.Setup.SetupStatus.Missing);
        return missing > 0
            ? new Line($"{missing} missing", DesignSystem.StatusTone.Warning)
            : new Line("Present", DesignSystem.StatusTone.Passed);
    }

    private sealed record Line(string Text, DesignSystem.StatusTone Tone);
}
