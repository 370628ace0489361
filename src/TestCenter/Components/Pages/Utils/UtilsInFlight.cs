using System.Globalization;

using BridaVan.Configuration;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Persistence;
using BridaVan.Projects.Extending;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

using BlazorBlueprint.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

using static BridaVan.Shared.Boundary;

namespace BridaVan.TestCenter.Components.Pages.Utils;

[Route("/utils/inflight")]
public class UtilsInFlight : ComponentBase, IDisposable
{
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private IServiceProvider Sp { get; set; } = null!;
    [Inject] private ProjectSettings Settings { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;

    private EntitlementService? _entitlement;

    private InFlightGuidanceConfig _config = new();

    /// <summary>
    /// Resolved per use rather than injected, because the container may have no config service;
    /// callers treat null as "nothing to load or save".
    /// </summary>
    private IConfigService? ConfigService => Sp.GetService<IConfigService>();

    /// <summary>
    /// Model choice lives under the project scope, so switching projects shows that project's
    /// reviewer model.
    /// </summary>
    private static readonly ModelSlot InFlightGuidanceModel = ModelSlot.Of<InFlightGuidanceConfig>(
        key: "inFlightGuidance.model",
        get: c => c.Model,
        set: (c, s) => c with { Model = s },
        PersistenceScope.Project);

    /// <summary>
    /// The slider moves over positions in this list, not over raw step counts.
    /// </summary>
    private static IReadOnlyList<int> CadenceStops => InFlightGuidanceConfig.CadenceStops;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "In-Flight Guidance")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<ExtendingPage>(4);
        builder.AddComponentParameter(5, "Section", "inflight");
        builder.AddComponentParameter(6, "Title", "In-Flight Guidance");
        builder.AddComponentParameter(7, "Description", "An independent reviewer watches each run and can nudge the agent back on course.");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(page =>
        {
            // Cadence and model tabs appear only once enabled; while disabled the page shows just
            // the opt-in switch.
            if (_config.Enabled)
            {
                page.OpenComponent<PageTabs>(9);
                page.AddAttribute(10, "ChildContent", (RenderFragment)(tabs =>
                {
                    tabs.OpenComponent<PageTab>(11);
                    tabs.AddComponentParameter(12, "Id", "setup");
                    tabs.AddComponentParameter(13, "Title", "Setup");
                    tabs.AddAttribute(14, "ChildContent", (RenderFragment)(setup => setup.AddContent(15, OptIn)));
                    tabs.CloseComponent();
                    tabs.AddMarkupContent(16, "\n                ");

                    tabs.OpenComponent<PageTab>(17);
                    tabs.AddComponentParameter(18, "Id", "cadence");
                    tabs.AddComponentParameter(19, "Title", "Cadence");
                    tabs.AddAttribute(20, "ChildContent", (RenderFragment)(cadence =>
                    {
                        cadence.OpenComponent<Section>(21);
                        cadence.AddComponentParameter(22, "Title", "Review every");
                        cadence.AddComponentParameter(23, "Description", "Lower is a tighter safety net but costs more reviewer calls; higher is cheaper.");
                        cadence.AddAttribute(24, "ChildContent", (RenderFragment)(section =>
                        {
                            section.OpenElement(25, "span");
                            section.AddAttribute(26, "class", "text-muted-foreground");
                            section.OpenElement(27, "span");
                            section.AddAttribute(28, "class", "font-mono text-foreground");
                            section.AddContent(29, _config.Cadence);
                            section.CloseElement();
                            section.AddMarkupContent(30, " steps\n                        ");
                            section.CloseElement();
                            section.AddMarkupContent(31, "\n                        ");

                            section.OpenComponent<BbSlider>(32);
                            section.AddComponentParameter(33, "Min", 0d);
                            // Slider range is list indices, e.g. five stops give positions 0
                            // through 4.
                            section.AddComponentParameter(34, "Max", (double)(CadenceStops.Count - 1));
                            section.AddComponentParameter(35, "Step", 1d);
                            section.AddComponentParameter(36, "Value", (double)CadenceIndex);
                            // Each position change goes through SetCadenceIndexAsync, which
                            // ignores moves that land on the current stop.
                            section.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<double>(this, SetCadenceIndexAsync));
                            section.AddComponentParameter(38, "aria-label", "Review every how many steps");
                            section.CloseComponent();
                            section.AddMarkupContent(39, "\n                        ");

                            section.OpenElement(40, "div");
                            section.AddAttribute(41, "class", "flex justify-between text-xs font-mono");
                            // Every label reuses sequence numbers 42 to 44 because a loop in a
                            // render tree repeats the same source positions.
                            for (var i = 0; i < CadenceStops.Count; i++)
                            {
                                section.OpenElement(42, "span");
                                section.AddAttribute(43, "class", i == CadenceIndex ? "text-primary font-medium" : "text-muted-foreground");
                                section.AddContent(44, CadenceStops[i]);
                                section.CloseElement();
                            }
                            section.CloseElement();
                        }));
                        cadence.CloseComponent();
                    }));
                    tabs.CloseComponent();
                    tabs.AddMarkupContent(45, "\n                ");

                    tabs.OpenComponent<PageTab>(46);
                    tabs.AddComponentParameter(47, "Id", "model");
                    tabs.AddComponentParameter(48, "Title", "Model");
                    tabs.AddAttribute(49, "ChildContent", (RenderFragment)(model =>
                    {
                        model.OpenComponent<Section>(50);
                        model.AddComponentParameter(51, "Title", "In-Flight Guidance model");
                        model.AddComponentParameter(52, "Description", "Which model reviews your runs. Pick a stronger one to supervise a cheaper or local executor — a hosted model can supervise a run on your own model too.");
                        model.AddAttribute(53, "ChildContent", (RenderFragment)(section =>
                        {
                            section.OpenComponent<ModelConfigForm>(54);
                            section.AddComponentParameter(55, "Slot", InFlightGuidanceModel);
                            section.AddComponentParameter(56, "Name", "In-Flight Guidance model");
                            section.CloseComponent();
                        }));
                        model.CloseComponent();
                    }));
                    tabs.CloseComponent();
                }));
                page.CloseComponent();
            }
            else
            {
                page.AddContent(57, OptIn);
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared by the disabled page and the Setup tab, so the switch looks the same in both places.
    /// </summary>
    private RenderFragment OptIn => builder =>
    {
        builder.OpenComponent<Section>(58);
        builder.AddComponentParameter(59, "Title", "In-Flight Guidance for this project");
        builder.AddComponentParameter(60, "Description", "While a test runs, an independent reviewer inspects it every few steps and can nudge the agent back on course — useful for keeping a weaker or local model on track. It only sends messages to the agent; it never edits your project files.");
        builder.AddAttribute(61, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<BbSwitch>(62);
            actions.AddComponentParameter(63, "Size", SwitchSize.Small);
            actions.AddComponentParameter(64, "AriaLabel", _config.Enabled ? "Turn off In-Flight Guidance" : "Turn on In-Flight Guidance");
            actions.AddComponentParameter(65, "Checked", _config.Enabled);
            actions.AddComponentParameter(66, "CheckedChanged", EventCallback.Factory.Create<bool>(this, OnEnableToggledAsync));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Subscriptions are made before loading so a project switch during the load still triggers a
    /// reload; Dispose removes both.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _entitlement = Sp.GetService<EntitlementService>();
        // Entitlement service is optional; its events only force a re-render.
        if (_entitlement is not null) _entitlement.OnChange += OnEntitlementChanged;
        Project.Changed += OnProjectSwitched;
        await LoadAsync();
    }

    /// <summary>
    /// Events may arrive off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnEntitlementChanged() => InvokeAsync(StateHasChanged);

    private async Task LoadAsync()
    {
        var config = ConfigService;
        // With no config service the page keeps default settings; saves are also skipped for the
        // same reason.
        if (config is null) return; // no task engine in this container — the page shows the opt-in
        try
        {
            await config.LoadAsync();
        }
        catch (ConfigException ex)
        {
            // A read failure is shown but not rethrown; the settings below are still read from
            // whatever the service holds.
            Toast.Error(ex.Message, "Couldn't read the configuration");
        }
        _config = config.Get<InFlightGuidanceConfig>();
    }

    /// <summary>
    /// Reloading on project switch keeps the page from showing or saving the previous project's
    /// settings.
    /// </summary>
    private void OnProjectSwitched() => InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    public void Dispose()
    {
        Project.Changed -= OnProjectSwitched;
        if (_entitlement is not null) _entitlement.OnChange -= OnEntitlementChanged;
    }

    /// <summary>
    /// Maps a stored cadence to the nearest stop, so values not in the list still position the
    /// slider. With stops 2, 5, 10 and cadence 7 the distances are 5, 2 and 3, giving index 1. A
    /// tie keeps the earlier stop because the comparison is strict.
    /// </summary>
    private int CadenceIndex
    {
        get
        {
            var index = 0;
            for (var i = 1; i < CadenceStops.Count; i++)
            {
                if (Math.Abs(CadenceStops[i] - _config.Cadence) < Math.Abs(CadenceStops[index] - _config.Cadence))
                    index = i;
            }
            return index;
        }
    }

    private Task OnEnableToggledAsync(bool enabled) => SaveAsync("enabled", enabled ? "true" : "false");

    private Task SetCadenceIndexAsync(double position)
    {
        // The slider reports a double; rounding and clamping keep the index inside the list even
        // for out-of-range input.
        var index = Math.Clamp((int)Math.Round(position), 0, CadenceStops.Count - 1);
        if (CadenceStops[index] == _config.Cadence) return Task.CompletedTask; // release-only move — no round trip
        return SaveAsync("cadence", CadenceStops[index].ToString(CultureInfo.InvariantCulture));
    }

    private async Task SaveAsync(string name, string value)
    {
        var config = ConfigService;
        var project = Project.Current;
        // Without a current project there is nowhere to write, so the toggle or slider change is
        // dropped silently.
        if (config is null || project is null) return;
        try
        {
            // Values are written as invariant text, e.g. "true" or "10", into the
            // in_flight_guidance section of the project's settings.
            await Settings.SetAsync(ProjectRoot.Of(project.FullPath), "in_flight_guidance", name, value,
                confirmTurningOn: (_, _) => Task.CompletedTask);
        }
        catch (Exception ex) when (Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save the In-Flight Guidance settings");
        }
        // Re-read after saving, even on failure, so the switch and slider reflect what the config
        // actually holds rather than the attempted value.
        _config = config.Get<InFlightGuidanceConfig>();
    }
}
