using BridaVan.Configuration;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Components.Utils;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Models;
using BridaVan.Persistence;
using BridaVan.Projects.Extending;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Operations.Run.Components.Pages;

/// <summary>
/// Utils → Reporting. When reports are written, which model writes them, what each test status means, and the
/// format the reports follow.
///
/// The statuses are read from <see cref="TestOutcomeDisplay.RecordedOutcomes"/>, so a new outcome shows up here on
/// its own; it does not need adding to the list.
/// </summary>
[Route("/utils/reporting")]
[Route("/utils/format")]
public class UtilsReporting : ComponentBase, IDisposable
{
    /// <summary>
    /// The choices for when a report is written, each with the line that says what it buys.
    /// </summary>
    private static readonly (ReportPolicy policy, string label, string hint)[] PolicyOptions =
    [
        (ReportPolicy.Always, "Always", "Every finished test gets a report."),
        (ReportPolicy.Failures, "Only for failed or broken tests", "Passed tests get none — the cheapest way to keep the reports you read."),
        (ReportPolicy.Never, "Never", "No report is written during runs; generate one on demand from the Runs page."),
    ];

    // The reporting model, saved per project under `reporting.model`.
    private static readonly ModelSlot ReportingModel = ModelSlot.Of<ReportingConfig>(
        "reporting.model",
        r => r.Model,
        (r, selection) => r with { Model = selection },
        PersistenceScope.Project);
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private IServiceProvider Sp { get; set; } = default!;
    [Inject] private ProjectSettings Settings { get; set; } = default!;
    [Inject] private ProjectManager Project { get; set; } = default!;

    /// <summary>The reporting configuration as last read.</summary>
    private ReportingConfig _reporting = new();

    /// <summary>
    /// Resolved on each access rather than injected, so the page still renders when no
    /// IConfigService is registered. Load and save then return early and the form keeps the
    /// defaults of a new ReportingConfig.
    /// </summary>
    private IConfigService? Config => Sp.GetService<IConfigService>();

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Reporting")));
        builder.CloseComponent();

        builder.OpenComponent<ExtendingPage>(3);
        builder.AddComponentParameter(4, "Section", "reporting");
        builder.AddComponentParameter(5, "Title", "Reporting");
        builder.AddComponentParameter(6, "Description", "When an execution report is written, which model writes it, and the format it follows.");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<PageTabs>(8);
            page.AddAttribute(9, "ChildContent", (RenderFragment)(tabs =>
            {
                tabs.OpenComponent<PageTab>(10);
                tabs.AddComponentParameter(11, "Id", "when");
                tabs.AddComponentParameter(12, "Title", "When");
                tabs.AddAttribute(13, "ChildContent", (RenderFragment)RenderWhenTab);
                tabs.CloseComponent();

                tabs.OpenComponent<PageTab>(14);
                tabs.AddComponentParameter(15, "Id", "model");
                tabs.AddComponentParameter(16, "Title", "Model");
                tabs.AddAttribute(17, "ChildContent", (RenderFragment)RenderModelTab);
                tabs.CloseComponent();

                tabs.OpenComponent<PageTab>(18);
                tabs.AddComponentParameter(19, "Id", "statuses");
                tabs.AddComponentParameter(20, "Title", "Statuses");
                tabs.AddAttribute(21, "ChildContent", (RenderFragment)RenderStatusesTab);
                tabs.CloseComponent();

                tabs.OpenComponent<PageTab>(22);
                tabs.AddComponentParameter(23, "Id", "format");
                tabs.AddComponentParameter(24, "Title", "Format");
                tabs.AddAttribute(25, "ChildContent", (RenderFragment)RenderFormatTab);
                tabs.CloseComponent();
            }));
            page.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The "When" tab: when a report is written.</summary>
    private void RenderWhenTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "Create report");
        builder.AddComponentParameter(2, "Description", "An execution report is written after a test has finished, by a separate agent that reads the test's conversation — the next test does not wait for it. The test's verdict never depends on it. Any test without a report can get one later: right-click it on the Runs page.");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<BbRadioGroup<ReportPolicy>>(4);
            section.AddComponentParameter(5, "Value", _reporting.CreateReport);
            // The radio group does not keep its own value. The selection shown comes back from the
            // reloaded _reporting after SaveAsync finishes.
            section.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<ReportPolicy>(this, SetPolicyAsync));
            section.AddComponentParameter(7, "AriaLabel", "Create report");
            section.AddComponentParameter(8, "Class", "space-y-2");
            section.AddAttribute(9, "ChildContent", (RenderFragment)RenderPolicyOptions);
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>One radio item per choice, with its label and the line under it.</summary>
    private void RenderPolicyOptions(RenderTreeBuilder builder)
    {
        foreach (var (policy, label, hint) in PolicyOptions)
        {
            // The radio item and its label are paired through this id, which needs to be unique on
            // the page. Each policy name yields a different one.
            var id = "create-report-" + ReportPolicies.NameOf(policy);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex items-start gap-2");

            builder.OpenComponent<BbRadioGroupItem<ReportPolicy>>(2);
            builder.AddComponentParameter(3, "Value", policy);
            builder.AddComponentParameter(4, "Id", id);
            builder.AddComponentParameter(5, "Class", "mt-0.5");
            // Passed through to the radio item as an extra attribute, tagging each choice with its
            // policy name.
            builder.AddComponentParameter(6, "data-policy", ReportPolicies.NameOf(policy));
            builder.CloseComponent();

            builder.OpenComponent<BbLabel>(7);
            builder.AddComponentParameter(8, "For", id);
            builder.AddComponentParameter(9, "Class", "cursor-pointer font-normal");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenElement(11, "span");
                text.AddAttribute(12, "class", "font-medium");
                text.AddContent(13, label);
                text.CloseElement();
                text.OpenElement(14, "span");
                text.AddAttribute(15, "class", "block text-xs text-muted-foreground");
                text.AddContent(16, hint);
                text.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }
    }

    /// <summary>The "Model" tab: which model writes the reports.</summary>
    private void RenderModelTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "Reporting model");
        builder.AddComponentParameter(2, "Description", "Which model writes the reports. A report reads one test, so the model of your test runs is usually enough. Pick a stronger one for more careful reports. It must read screenshots.");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<ModelConfigForm>(4);
            section.AddComponentParameter(5, "Slot", ReportingModel);
            section.AddComponentParameter(6, "Name", "Reporting model");
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The "Statuses" tab: what each test status means.</summary>
    private void RenderStatusesTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "data-section", "test-statuses");
        builder.OpenComponent<Section>(2);
        builder.AddComponentParameter(3, "Title", "Test statuses");
        builder.AddComponentParameter(4, "Description", "What each status a test can end with means, and who acts on the ones that are not conclusive.");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderStatusList);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>The statuses in order, which of them are conclusive, and a link to the guide.</summary>
    private void RenderStatusList(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "flex flex-col gap-2");
        // Driven entirely by RecordedOutcomes, so adding an outcome there adds a list item and a
        // place in the conclusive sentence without changes here.
        foreach (var outcome in TestOutcomeDisplay.RecordedOutcomes)
        {
            builder.OpenElement(2, "li");
            builder.AddAttribute(3, "class", "flex flex-col gap-0.5");
            builder.AddAttribute(4, "data-status", TestOutcomes.StatusWord(outcome));

            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "data-field", "meaning");
            builder.AddAttribute(7, "class", "flex items-start gap-2");
            builder.OpenComponent<StatusMarker>(8);
            builder.AddComponentParameter(9, "Tone", TestOutcomeDisplay.Tone(outcome));
            builder.AddComponentParameter(10, "Label", TestOutcomes.StatusWord(outcome));
            builder.CloseComponent();
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "text-muted-foreground");
            builder.AddMarkupContent(13, "— ");
            builder.AddContent(14, TestOutcomeDisplay.Description(outcome));
            builder.CloseElement();
            builder.CloseElement();

            // Only outcomes with a non-empty WhoActs text get the second line. For the rest the
            // item holds just the marker and meaning.
            var whoActs = TestOutcomeDisplay.WhoActs(outcome);
            if (!string.IsNullOrEmpty(whoActs))
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "pl-5 text-xs text-muted-foreground");
                builder.AddAttribute(17, "data-field", "who-acts");
                builder.AddContent(18, whoActs);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(19, "p");
        builder.AddAttribute(20, "class", "text-sm text-muted-foreground");
        builder.AddAttribute(21, "data-field", "conclusive");
        builder.AddContent(22, Words(true));
        builder.AddContent(23, " are conclusive; ");
        builder.AddContent(24, Words(false));
        // The exit codes are fixed text here, not read from the CLI. If the CLI's exit codes
        // change, this sentence has to change with it.
        builder.AddMarkupContent(25, " are not.\n    In CI, the CLI exits with 1 when a test failed, and with 5 when nothing failed but a test is not conclusive.\n");
        builder.CloseElement();

        builder.OpenComponent<TextLink>(26);
        builder.AddComponentParameter(27, "Href", "https://docs.product.example/docs/results/test-statuses");
        builder.AddComponentParameter(28, "External", true);
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(link => link.AddContent(30, "What each status means")));
        builder.CloseComponent();
    }

    /// <summary>The "Format" tab: the project file the report writer follows.</summary>
    private void RenderFormatTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CollapsibleProjectFileEditor>(0);
        builder.AddComponentParameter(1, "Title", "Report format");
        builder.AddComponentParameter(2, "RelativePath", "utils/format.md");
        // Used when the project has no format file yet. The key has to exist in
        // ProjectScaffold.Files, or the indexer throws while rendering.
        builder.AddComponentParameter(3, "DefaultContent", ProjectScaffold.Files["utils/format.md"]);
        builder.AddComponentParameter(4, "Description", "How the report writer lays out each execution report — skeleton, step table, embedded screenshots. Global for all runs.");
        builder.CloseComponent();
    }

    /// <summary>
    /// The statuses that are, or are not, conclusive — so the reader sees which to act on and which only to note.
    /// </summary>
    /// <param name="conclusive">Whether the statuses to put in the sentence are the conclusive ones.</param>
    /// <returns>The statuses, in order, as they read in prose: "Passed, Failed, Broken and Incomplete".</returns>
    private static string Words(bool conclusive)
    {
        // Follows the order of RecordedOutcomes, so the sentence lists statuses in the same order
        // as the list above it.
        var words = TestOutcomeDisplay.RecordedOutcomes
            .Where(o => TestOutcomes.IsConclusive(o) == conclusive)
            .Select(o => TestOutcomes.StatusWord(o))
            .OfType<string>()
            .ToList();
        // Example: ["Passed", "Failed", "Broken"] reads "Passed, Failed and Broken". One word is
        // returned as it is, and none gives an empty string.
        return words.Count >= 2
            ? string.Join(", ", words[..^1]) + " and " + words[^1]
            : string.Concat(words);
    }

    /// <inheritdoc />
    protected override void OnInitialized() => Project.Changed += OnProjectSwitched;

    /// <inheritdoc />
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>Reads the project's configuration — what `createReport` says, and the reporting model.</summary>
    private async Task LoadAsync()
    {
        if (Config is not { } config)
            return;
        try
        {
            await config.LoadAsync();
        }
        catch (ConfigException e)
        {
            Toast.Error(e.Message, "Couldn't read the configuration");
        }

        // Runs after both success and failure of LoadAsync above, so _reporting is always replaced
        // once a config service exists.
        _reporting = config.Get<ReportingConfig>();
    }

    /// <summary>Saves `createReport` — into the project that is open now (see <see cref="SaveAsync"/>).</summary>
    private Task SetPolicyAsync(ReportPolicy policy) =>
        SaveAsync("createReport", ReportPolicies.NameOf(policy), "Couldn't save when reports are written");

    /// <summary>
    /// Saves one setting into the project that is open <b>right now</b> — not the one the page loaded under, which is what
    /// made the shown value go stale when the project changed — then reloads the form.
    /// </summary>
    private async Task SaveAsync(string name, string value, string failure)
    {
        // Both the config service and an open project are needed. Without either, nothing is saved
        // and no message is shown.
        if (Config is not { } config || Project.Current is not { } project)
            return;
        try
        {
            // The project root is taken from Project.Current at the moment of saving. A switch
            // made after the page loaded therefore writes into the newly opened project. The
            // callback passed here does nothing.
            await Settings.SetAsync(ProjectRoot.Of(project.FullPath), "reporting", name, value, (_, _) => Task.CompletedTask);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            Toast.Error(e.Message, failure);
        }

        // Re-read even when the save failed, so the radio group shows the stored value again
        // rather than the one just clicked.
        _reporting = config.Get<ReportingConfig>();
    }

    /// <summary>Unhooks the project-switch handler.</summary>
    public void Dispose()
    {
        // Without this the project manager keeps a reference to a disposed page and would call
        // StateHasChanged on it after every project switch.
        Project.Changed -= OnProjectSwitched;
    }
    /// <summary>Re-reads the configuration when the open project changes — the choices shown here belong to a project.</summary>
    private void OnProjectSwitched()
    {
        // Changed can be raised off the render thread. InvokeAsync moves the reload and the
        // re-render onto the component's dispatcher; the returned task is not awaited.
        InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }
}
