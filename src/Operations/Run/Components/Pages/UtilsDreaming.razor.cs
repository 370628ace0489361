using BridaVan.Configuration;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Components.Dreaming;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.Persistence;
using BridaVan.Projects.Extending;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Operations.Run.Components.Pages;

// utils/dreaming — the status, the setup, the analysis model and the activity of
// Dreaming for the open project. The review is a separate page this one opens.
[Route("/utils/dreaming")]
public class UtilsDreaming : ComponentBase, IDisposable
{
    /// <summary>
    /// This is true only while the activation dialog is open. The switch is never turned on
    /// directly.
    /// </summary>
    bool _showActivation;
    /// <summary>
    /// This only ever increases. Each cancelled activation gives the switch a new key.
    /// </summary>
    int _switchNonce;

    // The "More information" disclosure, open or not. OnChanged never resets it;
    // only a confirmed activation collapses it again.
    bool _showMore;

    EntitlementService? _entitlement;

    [Inject] ToastService Toast { get; set; } = default!;
    [Inject] IServiceProvider Sp { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] ProjectManager Project { get; set; } = default!;
    [Inject] ProjectSettings Settings { get; set; } = default!;
    [Inject] DreamingSettings Config { get; set; } = default!;
    [Inject] DreamingService Dreaming { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Dreaming")));
        builder.CloseComponent();

        builder.OpenComponent<ExtendingPage>(3);
        builder.AddComponentParameter(4, "Section", "dreaming");
        builder.AddComponentParameter(5, "Title", "Dreaming");
        builder.AddComponentParameter(6, "Description", "Proposes improvements to your rules and tests from the runs you make.");
        // While Dreaming is off there is no header action at all. The only control is the switch
        // in OptIn.
        builder.AddComponentParameter(7, "Actions", Config.Enabled ? PrimaryAction : null);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
        {
            // When enabled, the opt-in section moves into the Setup tab. When disabled, it is the
            // whole page body.
            if (Config.Enabled)
            {
                RenderStatus(content);
                RenderTabs(content);
                return;
            }

            content.AddContent(9, OptIn);
        }));
        builder.CloseComponent();

        builder.OpenComponent<DreamingActivationDialog>(10);
        builder.AddComponentParameter(11, "Open", _showActivation);
        builder.AddComponentParameter(12, "OnActivate", EventCallback.Factory.Create(this, ActivateAsync));
        builder.AddComponentParameter(13, "OnCancel", EventCallback.Factory.Create(this, CancelActivation));
        builder.CloseComponent();
    }

    // The alert above the tabs: progress while analyzing, a note when results are
    // ready, otherwise what it is waiting for or how many runs are queued — and
    // the last error after a failed analysis.
    void RenderStatus(RenderTreeBuilder builder)
    {
        if (Dreaming.State == DreamingState.Analyzing)
        {
            builder.OpenComponent<BbAlert>(20);
            builder.AddComponentParameter(21, "Variant", AlertVariant.Info);
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertTitle>(23);
                alert.AddAttribute(24, "ChildContent", (RenderFragment)(title =>
                {
                    title.OpenElement(25, "span");
                    title.AddAttribute(26, "class", "flex items-center gap-2");
                    // The spinner and the progress bar never show together. The spinner appears
                    // only while no percentage is known, and the bar appears only once one is.
                    if (Dreaming.Progress?.Percent == null)
                    {
                        title.OpenComponent<BbSpinner>(27);
                        title.AddComponentParameter(28, "Size", SpinnerSize.Small);
                        title.CloseComponent();
                    }

                    title.AddContent(29, "Analyzing your recent runs…");
                    // The ETA is independent of the percentage and can show beside either the
                    // spinner or the bar.
                    if (Dreaming.Progress?.Eta is { } eta)
                    {
                        title.OpenElement(30, "span");
                        title.AddAttribute(31, "class", "ml-auto text-xs text-muted-foreground tabular-nums");
                        title.AddContent(32, EtaLabel.Format(eta));
                        title.AddContent(33, " left");
                        title.CloseElement();
                    }

                    title.CloseElement();
                }));
                alert.CloseComponent();

                if (Dreaming.Progress?.Percent is { } percent)
                {
                    alert.OpenComponent<BbAlertDescription>(34);
                    alert.AddAttribute(35, "ChildContent", (RenderFragment)(description =>
                    {
                        description.OpenComponent<BbProgress>(36);
                        // Max is fixed at 100, so Percent is read on a 0–100 scale. For example,
                        // 42 fills 42% of the bar.
                        description.AddComponentParameter(37, "Value", (double)percent);
                        description.AddComponentParameter(38, "Max", 100d);
                        description.AddComponentParameter(39, "ShowLabel", true);
                        description.CloseComponent();
                    }));
                    alert.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
        else if (Dreaming.State == DreamingState.ResultsReady)
        {
            builder.OpenComponent<BbAlert>(40);
            builder.AddComponentParameter(41, "Variant", AlertVariant.Info);
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertTitle>(43);
                alert.AddAttribute(44, "ChildContent", (RenderFragment)(title => title.AddContent(45, "Results ready to review")));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            // A readiness message takes priority over the queued count. When there is no message
            // and RunsToAnalyze is 0, no status alert is rendered at all.
            string? waiting = Dreaming.Readiness.Message;
            if (waiting != null)
            {
                builder.OpenComponent<BbAlert>(46);
                builder.AddComponentParameter(47, "Variant", AlertVariant.Default);
                builder.AddAttribute(48, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<BbAlertDescription>(49);
                    alert.AddAttribute(50, "ChildContent", (RenderFragment)(description => description.AddContent(51, waiting)));
                    alert.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else if (Dreaming.RunsToAnalyze > 0)
            {
                builder.OpenComponent<BbAlert>(52);
                builder.AddComponentParameter(53, "Variant", AlertVariant.Info);
                builder.AddAttribute(54, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<BbAlertDescription>(55);
                    // For example, 1 reads "1 run to analyze." and 3 reads "3 runs to analyze."
                    alert.AddAttribute(56, "ChildContent", (RenderFragment)(description =>
                        description.AddContent(57, $"{Dreaming.RunsToAnalyze} {(Dreaming.RunsToAnalyze == 1 ? "run" : "runs")} to analyze.")));
                    alert.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        // This check stands apart from the chain above. A Failed state also falls into the else
        // branch, so the readiness message or queued count is shown first, with the error alert
        // below it. The error alert needs both Failed and a non-null LastError.
        if (Dreaming.State == DreamingState.Failed && Dreaming.LastError is { } error)
        {
            builder.OpenComponent<BbAlert>(58);
            builder.AddComponentParameter(59, "Variant", AlertVariant.Destructive);
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertTitle>(61);
                alert.AddAttribute(62, "ChildContent", (RenderFragment)(title => title.AddContent(63, "Last analysis couldn't finish")));
                alert.CloseComponent();
                alert.OpenComponent<BbAlertDescription>(64);
                alert.AddAttribute(65, "ChildContent", (RenderFragment)(description => description.AddContent(66, error)));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTabs>(70);
        builder.AddAttribute(71, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<PageTab>(72);
            tabs.AddComponentParameter(73, "Id", "setup");
            tabs.AddComponentParameter(74, "Title", "Setup");
            tabs.AddAttribute(75, "ChildContent", (RenderFragment)(tab => tab.AddContent(76, OptIn)));
            tabs.CloseComponent();

            tabs.OpenComponent<PageTab>(77);
            tabs.AddComponentParameter(78, "Id", "model");
            tabs.AddComponentParameter(79, "Title", "Model");
            tabs.AddAttribute(80, "ChildContent", (RenderFragment)(tab =>
            {
                tab.OpenComponent<Section>(81);
                tab.AddComponentParameter(82, "Title", "Analysis model");
                tab.AddComponentParameter(83, "Description", "Which model reasons over this project's runs. We recommend the best available model: Dreaming runs only occasionally, so stronger reasoning is worth far more than saving a few cents. It reads run transcripts only.");
                tab.AddAttribute(84, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenComponent<ModelConfigForm>(85);
                    section.AddComponentParameter(86, "Slot", AnalysisModel);
                    section.AddComponentParameter(87, "Name", "Analysis model");
                    section.CloseComponent();
                }));
                tab.CloseComponent();
            }));
            tabs.CloseComponent();

            tabs.OpenComponent<PageTab>(88);
            tabs.AddComponentParameter(89, "Id", "activity");
            tabs.AddComponentParameter(90, "Title", "Activity");
            tabs.AddAttribute(91, "ChildContent", (RenderFragment)(tab =>
            {
                tab.OpenComponent<Section>(92);
                tab.AddComponentParameter(93, "Title", "Activity");
                tab.AddComponentParameter(94, "Description", SessionsLabel);
                tab.AddAttribute(95, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenElement(96, "p");
                    section.AddAttribute(97, "class", "text-muted-foreground");
                    section.AddContent(98, LastSessionLabel);
                    section.CloseElement();
                }));
                tab.CloseComponent();
            }));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    RenderFragment OptIn => builder =>
    {
        builder.OpenComponent<Section>(100);
        builder.AddComponentParameter(101, "Title", "Dreaming for this project");
        builder.AddComponentParameter(102, "Description", "On, it learns from the runs you make from now on. You approve every change it proposes.");
        builder.AddAttribute(103, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<BbSwitch>(104);
            actions.AddComponentParameter(105, "Size", SwitchSize.Sm);
            actions.AddComponentParameter(106, "AriaLabel", Config.Enabled ? "Turn off Dreaming" : "Turn on Dreaming");
            actions.AddComponentParameter(107, "Checked", Config.Enabled);
            actions.AddComponentParameter(108, "CheckedChanged", EventCallback.Factory.Create<bool>(this, OnEnableToggledAsync));
            // The key is what CancelActivation bumps. A new value makes Blazor throw away this
            // switch and build a fresh one from Checked, instead of patching the old instance.
            actions.SetKey(_switchNonce);
            actions.CloseComponent();
        }));
        builder.AddAttribute(109, "ChildContent", (RenderFragment)(content =>
        {
            RenderFragment info = list => list.AddMarkupContent(110,
                "<ul class=\"text-muted-foreground leading-relaxed space-y-1.5 list-disc pl-5\">"
                + "<li>It only learns from runs you make <strong>after</strong> you turn it on — it won't comb through your whole history.</li>"
                + "<li>You approve every change. Dreaming never edits anything on its own.</li>"
                + "<li>It won't change things for the sake of it — if your tests keep passing, it suggests nothing.</li>"
                + "<li>If you've edited a test or rule yourself since a run, it works from your current version — it won't undo your changes or repeat something you've already fixed.</li>"
                + "<li>Every change is an ordinary edit to your project files — review it, and undo it like any other change.</li>"
                + "</ul>");
            // Once enabled, the explanatory list is folded behind a disclosure. Before enabling it
            // is shown inline, so it is read before turning the feature on.
            if (Config.Enabled)
            {
                content.OpenComponent<Disclosure>(111);
                content.AddComponentParameter(112, "Label", "More information");
                content.AddComponentParameter(113, "Open", _showMore);
                // This records the user's open or closed choice so later re-renders keep it.
                content.AddComponentParameter(114, "OpenChanged", EventCallback.Factory.Create<bool>(this, v => { _showMore = v; }));
                content.AddAttribute(115, "ChildContent", (RenderFragment)(disclosure => disclosure.AddContent(116, info)));
                content.CloseComponent();
                return;
            }

            content.AddContent(117, info);
        }));
        builder.CloseComponent();
    };

    /// <summary>Plural "session" summary of the sessions this project has run.</summary>
    string SessionsLabel
        => $"{Dreaming.SessionCount} {(Dreaming.SessionCount == 1 ? "session" : "sessions")} run";

    RenderFragment PrimaryAction => builder =>
    {
        if (Dreaming.State == DreamingState.ResultsReady)
        {
            builder.OpenComponent<BbButton>(120);
            builder.AddComponentParameter(121, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenReview));
            builder.AddAttribute(122, "ChildContent", (RenderFragment)(button => button.AddContent(123, "Review results")));
            builder.CloseComponent();
            return;
        }
        // Analyzing takes precedence over any readiness message, so the button's title explains
        // the wait while a run is in progress.
        string? blocked = Dreaming.State == DreamingState.Analyzing
            ? "Analyzing your recent runs…"
            : Dreaming.Readiness.Message;
        // Plain disabled + title, not a Tooltip wrapper.
        builder.OpenComponent<BbButton>(124);
        // The button is disabled while something blocks it, and also when nothing is queued, even
        // if nothing blocks it. In that second case the title is null, so there is no hover text.
        builder.AddComponentParameter(125, "Disabled", blocked != null || Dreaming.RunsToAnalyze == 0);
        builder.AddComponentParameter(126, "title", blocked);
        builder.AddComponentParameter(127, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAnalyze));
        builder.AddAttribute(128, "ChildContent", (RenderFragment)(button => button.AddContent(129, "Analyze now")));
        builder.CloseComponent();
    };

    // "Analysis model" reads and writes the dreaming.model setting.
    static readonly ModelSlot AnalysisModel = ModelSlot.Of<DreamingConfig>(
        "dreaming.model",
        d => d.Model,
        (d, s) => d with { Model = s },
        PersistenceScope.Global);

    /// <summary>
    /// This is resolved from the container on each access. It is null when the service is not
    /// registered, and then OnInitializedAsync skips loading.
    /// </summary>
    IConfigService? ConfigService => Sp.GetService<IConfigService>();

    /// <summary>
    /// One sentence about the project's last analyzed session — how many runs it reviewed,
    /// and its approximate cost when one is known.
    /// </summary>
    string LastSessionLabel
    {
        get
        {
            DreamSessionSummary? last = Dreaming.LastSession;
            if (last == null)
            {
                return "No analysis has run yet.";
            }

            // For example, 1 run with a known cost reads "Last analysis reviewed 1 run · cost …".
            // With no known cost it reads "Last analysis reviewed 5 runs."
            var line = $"Last analysis reviewed {last.RunsAnalyzed} {(last.RunsAnalyzed == 1 ? "run" : "runs")}";
            // Blank reads as "omit the cost", never "$0.00".
            string? cost = CostFormat.Approx(last.Cost);
            return cost == null ? line + "." : line + " · cost " + cost + ".";
        }
    }

    protected override void OnInitialized()
    {
        // Every handler added here is removed in Dispose. Without that, the services would keep
        // this page alive and keep re-rendering it after navigation away.
        Config.Changed += OnChanged;
        Dreaming.Changed += OnChanged;
        Project.Changed += OnChanged;
        // The entitlement service is optional. GetService returns null when it is not registered,
        // and then there is nothing to subscribe to or to unsubscribe from in Dispose.
        _entitlement = Sp.GetService<EntitlementService>();
        if (_entitlement != null)
        {
            _entitlement.OnChange += OnChanged;
        }

        // The result is not awaited here. The page re-renders when Config raises Changed.
        Config.LoadAsync();
    }

    // The configuration behind the "analysis model" form is loaded once;
    // `OnChanged` never reloads it.
    protected override async Task OnInitializedAsync()
    {
        if (ConfigService is not { } svc)
        {
            return;
        }

        try
        {
            await svc.LoadAsync();
        }
        catch (ConfigException ex)
        {
            // Only ConfigException is reported, as a toast, and the page still renders with
            // whatever the form can show.
            Toast.Error(ex.Message, "Couldn't read the configuration");
        }
    }

    /// <summary>
    /// The Changed and OnChange events can fire outside the renderer's synchronization context, so
    /// the re-render is marshalled through InvokeAsync rather than calling StateHasChanged
    /// directly.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    async Task OnEnableToggledAsync(bool value)
    {
        if (value)
        {
            // Turning it on opens the activation dialog first, and the switch
            // only follows what the user confirms there.
            _showActivation = true;
            return;
        }

        // Turning it off needs no confirmation and is saved straight away.
        await SetEnabledAsync(false);
    }

    async Task ActivateAsync()
    {
        // The dialog closes and the disclosure collapses before the save is awaited, so both
        // happen on the first render even if saving is slow or fails.
        _showActivation = false;
        _showMore = false;
        await SetEnabledAsync(true);
    }

    async Task SetEnabledAsync(bool value)
    {
        // With no open project nothing is written and nothing is reloaded. The switch keeps
        // showing the last loaded value.
        if (Project.Current is not { } current)
        {
            return;
        }

        try
        {
            // The value is stored as the literal strings "true" and "false" under the "dreaming"
            // section, key "enabled", for this project's root. The trailing callback does nothing.
            await Settings.SetAsync(ProjectRoot.Of(current.FullPath), "dreaming", "enabled", value ? "true" : "false", (_, _) => Task.CompletedTask);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The toggle reverts to the saved value on the reload below.
            Toast.Error(ex.Message, "Couldn't save the Dreaming setting");
        }

        // The reload runs whether or not the save succeeded. The switch and the page layout follow
        // Config.Enabled after this reload, not the value passed in.
        await Config.LoadAsync();
    }

    void CancelActivation()
    {
        _showActivation = false;
        // Bounce the switch back to off — it still reads the saved (disabled)
        // value, but bumping the key rebuilds it rather than trusting the
        // uncontrolled input not to stay checked.
        _switchNonce++;
    }

    /// <summary>
    /// The returned task is not awaited. Progress and state changes reach the page through
    /// Dreaming.Changed.
    /// </summary>
    void StartAnalyze() => Dreaming.AnalyzeAsync();

    /// <summary>
    /// The review is a separate page, so this leaves the settings page and its subscriptions are
    /// released through Dispose.
    /// </summary>
    void OpenReview() => Nav.NavigateTo("/dreaming/review");

    /// <summary>
    /// This mirrors OnInitialized, including the null check on the optional entitlement service.
    /// </summary>
    public void Dispose()
    {
        Config.Changed -= OnChanged;
        Dreaming.Changed -= OnChanged;
        Project.Changed -= OnChanged;
        if (_entitlement != null)
        {
            _entitlement.OnChange -= OnChanged;
        }
    }
}
