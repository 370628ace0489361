using BridaVan.Configuration;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.TestCenter.Components.Plans;

/// <summary>
/// The plan editor — a full-window overlay with four tabs: the tests it runs
/// (and its name), the one device it runs on, its report policy and its
/// triggers. Create and edit share one shell.
/// </summary>
public class PlanEditor : ComponentBase, IDisposable
{
    private static readonly (ReportPolicy Policy, string Label)[] PolicyOptions =
    [
        (ReportPolicy.Always, "Always"),
        (ReportPolicy.Failures, "Only for failed or broken tests"),
        (ReportPolicy.Never, "Never")
    ];

    private const string DefaultReporting = "default";

    [Inject] private IServiceProvider Sp { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private DeviceProfileService DeviceProfiles { get; set; } = default!;
    [Inject] private ProjectManager Project { get; set; } = default!;
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public string? Stem { get; set; }
    [Parameter] public EventCallback<(string Stem, TestPlan Plan)> OnSubmit { get; set; }

    private bool IsEdit => Stem != null;

    /// <summary>
    /// The project's copy of the plan this editor is open on — the triggers tab's
    /// target, and absent while a fresh plan hasn't been saved.
    /// </summary>
    private BridaVan.TestCenter.Domain.File? PlanFile =>
        Stem is { } stem ? Project.Current?.Find("plans/" + stem + ".yaml") as BridaVan.TestCenter.Domain.File : null;

    private static string PolicyLabel(ReportPolicy policy) => PolicyOptions.First(p => p.Policy == policy).Label;

    private void OnCreateReportChanged(string value) => _createReport = ReportPolicies.Parse(value);
    private void SetName(string value) => _name = value ?? "";

    private string EditorTitle => SanitizedName.Length > 0 ? SanitizedName
        : Stem ?? "New test plan";

    /// <summary>The reports dropdown's value — an unset policy reads as the project default.</summary>
    private string? ReportingValue => _createReport is { } policy ? ReportPolicies.NameOf(policy) : DefaultReporting;

    /// <summary>
    /// The text the reports dropdown shows for a value — naming the project default
    /// is what makes it resettable without a separate "inherit" button.
    /// </summary>
    private string? ReportingText(string? value)
    {
        if (value != null && value != DefaultReporting)
        return PolicyOptions.FirstOrDefault(p => ReportPolicies.NameOf(p.Policy) == value).Label ?? value;

        return "Project default (" + PolicyLabel(_projectPolicy) + ")";
    }

    /// <summary>
    /// How many tests this plan will run once saved — a folder entry counts as
    /// the tests it covers, not as one.
    /// </summary>
    private int SelectedTestCount => Project.Current is { Tests.Nodes.Count: > 0 } project
        ? PlanSelection.Coverage(_tests, PlanTreeOrder.Of(project.Tests), PlanTreeOrder.FolderEntry(project.Tests)).Selected
        : _tests.Count;

    private string SanitizedName => TestTree.SanitizeFilename(_name.Trim());

    protected override void OnInitialized() => DeviceProfiles.Changed += OnProfilesChanged;

    public void Dispose() => DeviceProfiles.Changed -= OnProfilesChanged;

    private void OnProfilesChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The draft is reloaded only on the closed-to-open edge, so parameter updates while the editor
    /// stays open never overwrite the user's edits; _wasOpen must be updated after the check or the
    /// edge is missed.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Open && !_wasOpen)
        LoadDraft();

        _wasOpen = Open;
    }

    private void LoadDraft()
    {
        ReadDraft();

        _confirmDiscard = false;
        // The baseline is taken after the draft is read, so a freshly opened editor compares equal
        // to itself and reports no unsaved changes, even when reading the plan failed and left the
        // fields empty.
        _loaded = Snapshot();
    }

    /// <summary>
    /// Every field is reset before any early return, so a draft from a previous opening never leaks
    /// into a new plan or into a project that has since closed.
    /// </summary>
    private void ReadDraft()
    {
        _name = "";
        _tests = [];
        _devices = [];
        _createReport = null;
        _error = null;
        _anchor = null;

        if (Project.Current is not { } project)
            return;

        // The project policy is read on every opening so the "Project default (...)" label follows
        // configuration changes; with no config service or no value it falls back to Always.
        _projectPolicy = (Sp.GetService(typeof(IConfigService)) as IConfigService)?.Get<ReportingConfig>().CreateReport
            ?? ReportPolicy.Always;

        if (Stem == null)
            return;

        // The name starts as the stem even if loading fails below, so the title and the save
        // target still name the plan the user opened.
        _name = Stem;
        try
        {
            var plan = TestPlan.LoadByStem(Path.Combine(project.FullPath, "plans"), Stem);
            _tests = plan.Tests.ToList();
            _devices = plan.Devices.ToList();
            _createReport = plan.CreateReport;
        }
        catch (Exception e) when (e is TestPlanException or FileNotFoundException or IOException)
        {
            _error = e.Message;
        }
    }

    /// <summary>
    /// The editor's whole answer to "has the user changed anything?".
    /// </summary>
    public bool HasUnsavedChanges => Open && Snapshot() != _loaded;

    private string _name = "";
    private List<string> _tests = [];
    private List<string> _devices = [];

    /// <summary>
    /// The plan's own report policy — null follows the project default.
    /// </summary>
    private ReportPolicy? _createReport;
    private ReportPolicy _projectPolicy;

    private string? _error;
    private string? _anchor;
    private string _loaded = "";
    private ElementReference _testScroll;
    private bool _wasOpen;
    private bool _confirmDiscard;

    /// <summary>
    /// The snapshot joins every field the user can change, with "--" lines separating the tests,
    /// the devices and the policy so a change moving between them still alters the string. A null
    /// policy renders as an empty last line, distinct from any named policy. A new field must be
    /// added here or edits to it will close without the discard prompt.
    /// </summary>
    private string Snapshot() => $"{_name}\n{string.Join('\n', _tests)}\n--\n{string.Join('\n', _devices)}"
        + $"\n--\n{_createReport}";

    private async Task CloseAsync()
    {
        // With unsaved edits the close is turned into a request for confirmation; the editor stays
        // open until the dialog's Discard calls DiscardConfirmedAsync.
        if (Snapshot() != _loaded)
        {
            _confirmDiscard = true;
            return;
        }

        await OpenChanged.InvokeAsync(false);
    }

    private async Task DiscardConfirmedAsync()
    {
        _confirmDiscard = false;
        await OpenChanged.InvokeAsync(false);
    }

    /// <summary>
    /// Turns on native HTML5 drag for the plan's tree rows once the editor is rendered.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Native drag is enabled once per component instance; JS failures are swallowed because a
        // missing or disconnected script only costs drag support, not editing.
        if (!firstRender)
        return;

        try
        {
            await JS.InvokeVoidAsync("taskSearch.enableNativeDrag");
        }
        catch (Exception e) when (e is JSException or JSDisconnectedException)
        {
        }
    }

    private const string TestsTab = "tests";
    private const string DeviceTab = "device";
    private const string ReportsTab = "reports";
    private const string TriggersTab = "triggers";
    private const string NameField = "name";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The confirm dialog is rendered outside the Open branch so it keeps its own place in the
        // render tree and is present regardless of the editor overlay.
        if (Open)
        {
            builder.OpenComponent<FullPageEditor>(0);
            builder.AddComponentParameter(1, "Parent", "Test Plans");
            builder.AddComponentParameter(2, "Title", EditorTitle);
            builder.AddComponentParameter(3, "SaveText", IsEdit ? "Save" : "Create plan");
            // Saving is allowed only when the name still has characters after trimming and
            // sanitising, matching the first check in SaveAsync.
            builder.AddComponentParameter(4, "CanSave", SanitizedName.Length > 0);
            builder.AddComponentParameter(5, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(SaveAsync));
            builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, new Func<Task>(CloseAsync)));
            builder.AddComponentParameter(7, "FooterNote", (RenderFragment)RenderFooterNote);
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)RenderTabs);
            builder.CloseComponent();
        }

        // The sequence numbers here and in the render fragments are fixed per call site; a new
        // element needs an unused number rather than a renumbering, so Blazor's diff keeps
        // matching existing nodes.
        builder.OpenComponent<ConfirmDialog>(184);
        builder.AddComponentParameter(185, "Open", _confirmDiscard);
        builder.AddComponentParameter(186, "Title", "Discard your changes to " + EditorTitle + "?");
        builder.AddComponentParameter(187, "Description", "The plan keeps what it had before you opened it.");
        builder.AddComponentParameter(188, "Irreversible", true);
        builder.AddComponentParameter(189, "Destructive", true);
        builder.AddComponentParameter(190, "ConfirmText", "Discard");
        builder.AddComponentParameter(191, "CancelText", "Keep editing");
        builder.AddComponentParameter(192, "OnConfirm", EventCallback.Factory.Create(this, new Func<Task>(DiscardConfirmedAsync)));
        builder.AddComponentParameter(193, "OnCancel", EventCallback.Factory.Create(this, () => { _confirmDiscard = false; }));
        builder.CloseComponent();
    }

    private void RenderFooterNote(RenderTreeBuilder builder)
    {
        // A plan with no tests or no device can still be saved; the footer only warns that it
        // can't run yet.
        if (_tests.Count == 0 || _devices.Count == 0)
        {
            builder.OpenComponent<StatusMarker>(8);
            builder.AddComponentParameter(9, "Tone", StatusTone.Warning);
            builder.AddComponentParameter(10, "Label", "Can't run yet — " + MissingHint());
            builder.CloseComponent();
        }
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditorTab>(12);
        builder.AddComponentParameter(13, "Id", TestsTab);
        builder.AddComponentParameter(14, "Title", "Tests");
        builder.AddComponentParameter(15, "Count", (int?)SelectedTestCount);
        builder.AddComponentParameter(16, "Warning", _tests.Count == 0);
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)RenderTestsTab);
        builder.CloseComponent();

        builder.OpenComponent<EditorTab>(122);
        builder.AddComponentParameter(123, "Id", DeviceTab);
        builder.AddComponentParameter(124, "Title", "Device");
        builder.AddComponentParameter(125, "Warning", _devices.Count == 0);
        builder.AddComponentParameter(126, "ChildContent", (RenderFragment)RenderDeviceTab);
        builder.CloseComponent();

        builder.OpenComponent<EditorTab>(136);
        builder.AddComponentParameter(137, "Id", ReportsTab);
        builder.AddComponentParameter(138, "Title", "Reports");
        builder.AddComponentParameter(139, "ChildContent", (RenderFragment)RenderReportsTab);
        builder.CloseComponent();

        builder.OpenComponent<EditorTab>(173);
        builder.AddComponentParameter(174, "Id", TriggersTab);
        builder.AddComponentParameter(175, "Title", "Triggers");
        builder.AddComponentParameter(176, "ChildContent", (RenderFragment)RenderTriggersTab);
        builder.CloseComponent();
    }

    private void RenderTestsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "flex flex-col gap-4");

        if (_error != null)
        {
            builder.OpenComponent<BbAlert>(20);
            builder.AddComponentParameter(21, "Variant", AlertVariant.Destructive);
            builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertTitle>(23);
                alert.AddComponentParameter(24, "ChildContent", (RenderFragment)(title => title.AddContent(25, "Couldn't read this plan")));
                alert.CloseComponent();
                alert.OpenComponent<BbAlertDescription>(27);
                alert.AddComponentParameter(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, _error)));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<BbField>(30);
        builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(32);
            field.AddComponentParameter(33, "For", "plan-name");
            field.AddComponentParameter(34, "ChildContent", (RenderFragment)(label => label.AddContent(35, "Name")));
            field.CloseComponent();

            field.OpenComponent<BbInput>(37);
            field.AddComponentParameter(38, "Id", "plan-name");
            field.AddComponentParameter(39, "AriaLabel", "Plan name");
            field.AddComponentParameter(40, "Placeholder", "e.g. smoke");
            field.AddComponentParameter(41, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(42, "Value", _name);
            field.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, SetName));
            field.AddComponentParameter(44, "Class", "max-w-sm");
            field.CloseComponent();

            field.OpenComponent<BbFieldDescription>(46);
            field.AddComponentParameter(47, "ChildContent", (RenderFragment)(description =>
            {
                description.AddMarkupContent(48, "Saved as ");
                description.OpenElement(49, "span");
                description.AddAttribute(50, "class", "font-mono");
                description.AddContent(51, "plans/");
                description.AddContent(52, SanitizedName.Length > 0 ? SanitizedName : "<name>");
                description.AddContent(53, ".yaml");
                description.CloseElement();
            }));
            field.CloseComponent();

            field.OpenComponent<EditorFieldError>(55);
            field.AddComponentParameter(56, "Field", NameField);
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "flex flex-col min-w-0");
        if (Project.Current is { Tests.Nodes.Count: > 0 } project)
        {
            RenderTestTree(builder, project);
        }
        else
        {
            builder.OpenComponent<BbEmpty>(118);
            builder.AddComponentParameter(119, "Title", "No tests yet");
            builder.AddComponentParameter(120, "Description", "The tests/ folder is empty — write tests on the Tests page first.");
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTestTree(RenderTreeBuilder builder, BridaVan.TestCenter.Domain.Project project)
    {
        var allEntry = PlanTreeOrder.FolderEntry(project.Tests);
        // The whole-project folder entry is a single item in the plan; when it is present the tree
        // shows every test as covered rather than listing each one.
        var allCovered = _tests.Contains(allEntry);
        var treeOrder = PlanTreeOrder.Of(project.Tests);

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "bridavan-item-list p-2");
        builder.AddElementReferenceCapture(62, reference => _testScroll = reference);

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "flex items-center gap-1 h-7 rounded px-1 hover:bg-accent/60 min-w-0 select-none cursor-pointer border-b border-border/50 mb-1");
        builder.AddAttribute(65, "title", allCovered
            ? "Stop running all tests — pick individually below"
            : "Run every test in the project (including tests added later)");
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAllTests(allEntry, treeOrder)));
        builder.AddMarkupContent(67, "<span class=\"w-5 shrink-0\"></span><span class=\"w-5 shrink-0\"></span>");

        var coverage = PlanSelection.Coverage(_tests, treeOrder, allEntry);
        // "Partial" means some tests are selected individually or by folder without the
        // whole-project entry; for example 3 of 12 selected shows the partial box and the "3 of 12
        // selected" text.
        var partlyCovered = !allCovered && coverage.Selected > 0;

        builder.OpenComponent<CheckboxButton>(68);
        builder.AddComponentParameter(69, "Checked", allCovered);
        builder.AddComponentParameter(70, "Partial", partlyCovered);
        builder.AddComponentParameter(71, "Label", "All tests");
        builder.AddComponentParameter(72, "OnToggle", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAllTests(allEntry, treeOrder)));
        builder.CloseComponent();

        builder.AddMarkupContent(74, "<span class=\"text-sm font-medium truncate min-w-0\">All tests</span>");

        if (partlyCovered)
        {
            builder.OpenElement(75, "span");
            builder.AddAttribute(76, "class", "ml-auto pl-2 text-xs text-muted-foreground whitespace-nowrap shrink-0");
            builder.AddAttribute(77, "data-plan-coverage", allEntry);
            builder.AddContent(78, $"{coverage.Selected} of {coverage.Total} selected");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<TestSelectionTree>(80);
        builder.AddComponentParameter(81, "Root", project.Tests);
        builder.AddComponentParameter(82, "Selected", (IReadOnlyList<string>)_tests);
        builder.AddComponentParameter(83, "TreeOrder", treeOrder);
        builder.AddComponentParameter(84, "Covered", allCovered);
        builder.AddComponentParameter(85, "OnSelect", EventCallback.Factory.Create<SelectionGesture>(this, HandleSelect));
        builder.AddComponentParameter(86, "OnReorder",
            EventCallback.Factory.Create<(string, string)>(this, new Func<(string, string), Task>(HandleReorderAsync)));
        builder.AddComponentParameter(87, "OnReorderChildren",
            EventCallback.Factory.Create<(string, IReadOnlyList<string>)>(this,
                new Func<(string, IReadOnlyList<string>), Task>(HandleReorderChildrenAsync)));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(88, "ul");
        builder.AddAttribute(89, "class", "mt-2 flex flex-col gap-1 text-xs text-muted-foreground");

        builder.OpenElement(90, "li");
        builder.AddAttribute(91, "class", "flex items-center gap-1.5");
        builder.OpenComponent<LucideIcon>(92);
        builder.AddComponentParameter(93, "Name", "square");
        builder.AddComponentParameter(94, "Size", 13);
        builder.AddComponentParameter(95, "Class", "shrink-0");
        builder.CloseComponent();
        builder.AddMarkupContent(97, "<span>Not in the plan.</span>");
        builder.CloseElement();

        builder.OpenElement(99, "li");
        builder.AddAttribute(100, "class", "flex items-center gap-1.5");
        builder.OpenComponent<LucideIcon>(101);
        builder.AddComponentParameter(102, "Name", "square-check");
        builder.AddComponentParameter(103, "Size", 13);
        builder.AddComponentParameter(104, "Class", "shrink-0 text-primary");
        builder.CloseComponent();
        builder.AddMarkupContent(106, "<span>The whole folder — tests added to it later run too.</span>");
        builder.CloseElement();

        builder.OpenElement(108, "li");
        builder.AddAttribute(109, "class", "flex items-center gap-1.5");
        builder.OpenComponent<LucideIcon>(110);
        builder.AddComponentParameter(111, "Name", "square-minus");
        builder.AddComponentParameter(112, "Size", 13);
        builder.AddComponentParameter(113, "Class", "shrink-0 text-primary");
        builder.CloseComponent();
        builder.AddMarkupContent(115, "<span>The tests listed under it — a test added later does not run.</span>");
        builder.CloseElement();

        builder.AddMarkupContent(117, "<li class=\"pt-0.5\">Clicking a folder walks these three in turn.</li>");
        builder.CloseElement();
    }

    private void RenderDeviceTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "class", "bridavan-item-list p-2 max-w-xl");
        builder.OpenComponent<PlanDevicePicker>(129);
        builder.AddComponentParameter(130, "Profiles", DeviceProfiles.Profiles);
        builder.AddComponentParameter(131, "Selected", (IReadOnlyList<string>)_devices);
        builder.AddComponentParameter(132, "OnSelect", EventCallback.Factory.Create<string>(this, SelectDevice));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(134, "<p class=\"text-xs text-muted-foreground mt-2\">\n"
            + "                    The plan runs on one device. Every profile is offered —\n"
            + "                    it doesn't need to be connected now, only when the plan runs.\n"
            + "                </p>");
    }

    private void RenderReportsTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(140);
        builder.AddComponentParameter(141, "Class", "max-w-sm");
        builder.AddComponentParameter(142, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(143);
            field.AddComponentParameter(144, "For", "plan-reports");
            field.AddComponentParameter(145, "ChildContent", (RenderFragment)(label => label.AddContent(146, "Execution reports")));
            field.CloseComponent();

            field.OpenComponent<BbSelect<string>>(148);
            field.AddComponentParameter(149, "Value", ReportingValue);
            field.AddComponentParameter(150, "ValueChanged", EventCallback.Factory.Create<string>(this, OnCreateReportChanged));
            field.AddComponentParameter(151, "DisplayTextSelector", new Func<string, string>(value => ReportingText(value)!));
            field.AddComponentParameter(152, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(153);
                select.AddComponentParameter(154, "id", "plan-reports");
                select.AddComponentParameter(155, "aria-label", "Execution reports");
                select.AddComponentParameter(156, "Class", "w-full");
                select.AddComponentParameter(157, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(158);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();

                select.OpenComponent<BbSelectContent<string>>(160);
                select.AddComponentParameter(161, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<BbSelectItem<string>>(162);
                    content.AddComponentParameter(163, "Value", DefaultReporting);
                    content.AddComponentParameter(164, "Text", ReportingText(DefaultReporting));
                    content.CloseComponent();

                    foreach (var (policy, label) in PolicyOptions)
                    {
                        // The default item carries the "default" value rather than a policy name,
                        // which ReportPolicies.Parse is relied on to turn back into null so the
                        // plan follows the project policy again.
                        content.OpenComponent<BbSelectItem<string>>(165);
                        content.AddComponentParameter(166, "Value", ReportPolicies.NameOf(policy));
                        content.AddComponentParameter(167, "Text", label);
                        content.CloseComponent();
                    }
                }));
                select.CloseComponent();
            }));
            field.CloseComponent();

            field.OpenComponent<BbFieldDescription>(169);
            field.AddComponentParameter(170, "ChildContent", (RenderFragment)(description =>
                description.AddContent(171, "Whether a run of this plan writes an execution report per test.")));
            field.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderTriggersTab(RenderTreeBuilder builder)
    {
        // Triggers target the saved plan file, so they appear only when editing and the project
        // can find plans/<stem>.yaml; a plan being created has no file to attach them to.
        if (IsEdit && PlanFile is { } planFile)
        {
            builder.OpenComponent<TriggerEditor>(177);
            builder.AddComponentParameter(178, "TargetFile", planFile);
            builder.AddComponentParameter(179, "TargetIsPlan", true);
            builder.AddComponentParameter(180, "ScopeToTarget", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<BbEmpty>(181);
        builder.AddComponentParameter(182, "Title", "Save the plan first");
        builder.AddComponentParameter(183, "Description", "A plan can be started by a schedule or an email once it exists.");
        builder.CloseComponent();
    }

    private void HandleSelect(SelectionGesture gesture)
    {
        if (Project.Current is not { } project)
        return;

        // A plain click on a folder (entries ending in '/') cycles it through not in the plan, the
        // whole folder, and its listed tests; any other click or a modified click goes through the
        // general selection rules.
        if (gesture.Modifier == SelectionModifier.None && gesture.Entry.EndsWith('/'))
        {
        _tests = PlanSelection.CycleFolder(_tests, PlanTreeOrder.Of(project.Tests), gesture.Entry).ToList();
        // The clicked entry becomes the anchor for a later range selection; toggling "All tests"
        // clears it because the whole-project row is not part of the tree order.
        _anchor = gesture.Entry;
        return;
        }

        // The displayed order is passed alongside the tree order so a range selection spans the
        // rows as the user sees them after reordering.
        _tests = PlanSelection.Apply(_tests, PlanTreeOrder.Of(project.Tests), gesture, _anchor,
            PlanTreeOrder.AsDisplayed(project.Tests, _tests)).ToList();
        _anchor = gesture.Entry;
    }

    /// <summary>
    /// The "All tests" row — adds or removes the entry that runs every test in the project.
    /// </summary>
    private void ToggleAllTests(string allEntry, IReadOnlyList<string> treeOrder)
    {
        _tests = PlanSelection.Toggle(_tests, treeOrder, allEntry).ToList();
        _anchor = null;
    }

    /// <summary>
    /// A drag moved a unit — reorder the plan's entries. The shared pause
    /// (<see cref="ReorderHover"/>) holds the tree's hover still until the
    /// pointer moves.
    /// </summary>
    private async Task HandleReorderAsync((string Moved, string Anchor) move)
    {
        // Hover is paused before the list changes so the re-rendered rows under a still pointer
        // don't flash a hover state until the pointer moves.
        await SuppressTreeHoverAsync();
        _tests = PlanOrdering.Move(_tests, move.Moved, move.Anchor).ToList();
    }

    private async Task HandleReorderChildrenAsync((string ContainerEntry,
        IReadOnlyList<string> ChildOrder) e)
    {
        await SuppressTreeHoverAsync();
        _tests = PlanOrdering.SetChildOrder(_tests, e.ContainerEntry, e.ChildOrder).ToList();
    }

    private Task SuppressTreeHoverAsync()
        => ReorderHover.PauseUntilPointerMovesAsync(JS, _testScroll);

    /// <summary>
    /// A plan runs on one device — picking the chosen one again un-picks it,
    /// picking anything else replaces it.
    /// </summary>
    private void SelectDevice(string deviceId) => _devices = _devices is [var current] && current == deviceId
        ? []
        : [deviceId];

    [Parameter] public Func<string, string?>? NameProblem { get; set; }

    private async Task<IReadOnlyList<EditorError>> SaveAsync()
    {
        // The name is checked and submitted in sanitised form, so the saved stem can differ from
        // what was typed; the "Saved as" hint shows the same sanitised value.
        var name = SanitizedName;
        if (name.Length == 0)
        return [new EditorError(TestsTab, NameField, "Give the plan a name.")];

        // The host's name check runs only after the empty-name check, and any message it returns
        // is shown on the name field in the tests tab without submitting.
        if (NameProblem?.Invoke(name) is { } problem)
        return [new EditorError(TestsTab, NameField, problem)];

        // The owner saves the plan via OnSubmit before the editor closes itself; closing goes
        // straight to OpenChanged and skips the unsaved-changes check.
        await OnSubmit.InvokeAsync((name, new TestPlan
        {
        Tests = _tests.ToArray(),
        Devices = _devices.ToArray(),
        CreateReport = _createReport
        }));

        await OpenChanged.InvokeAsync(false);
        return [];
    }

    /// <summary>
    /// The footer hint names exactly what is missing: both tests and a device, only tests, or only
    /// a device.
    /// </summary>
    private string MissingHint() => _tests.Count == 0 && _devices.Count == 0
        ? "pick at least one test and a device."
        : _tests.Count == 0 ? "pick at least one test."
        : "pick a device.";
}
