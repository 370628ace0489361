using BridaVan.Configuration;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BridaVan.TestCenter.Components.Plans;

public partial class PlanEditDialog : IDisposable
{
    [Inject]
    private IServiceProvider Sp { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = null!;

    [Inject]
    private ProjectManager Project { get; set; } = null!;

    private const string DefaultReporting = "default";

    private static readonly (ReportPolicy Policy, string Label)[] PolicyOptions =
    [
        (ReportPolicy.Always, "Always"),
        (ReportPolicy.Failures, "Only for failed or broken tests"),
        (ReportPolicy.Never, "Never")
    ];

    private ReportPolicy? _createReport;

    private string _name = "";
    private List<string> _tests = [];
    private List<string> _devices = [];

    private ReportPolicy _projectPolicy = ReportPolicy.Always;
    private string? _error;
    private string? _anchor;
    private ElementReference _overlay;
    private ElementReference _testScroll;
    private bool _wasOpen;
    private bool _focusPending;

    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    [Parameter]
    public string? Stem { get; set; }

    [Parameter]
    public EventCallback<(string Name, TestPlan Plan)> OnSubmit { get; set; }

    // Edit and create diverge only in these few places; everything else
    // is shared.
    private bool IsEdit => Stem is not null;

    private Domain.File? PlanFile => Stem is { } stem
        ? Project.Current?.Find($"plans/{stem}.yaml") as Domain.File
        : null;

    protected override void OnInitialized() =>
        DeviceProfiles.Changed += OnProfilesChanged;

    public void Dispose() =>
        DeviceProfiles.Changed -= OnProfilesChanged;

    private void OnProfilesChanged() =>
        // The picker must repaint when the profiles change.
        InvokeAsync(StateHasChanged);

    private static string PolicyLabel(ReportPolicy policy) =>
        PolicyOptions.First(p => p.Policy == policy).Label;

    private void OnCreateReportChanged(ChangeEventArgs e) =>
        _createReport = ReportPolicies.Parse(e.Value?.ToString());

    protected override void OnParametersSet()
    {
        // Reload on every open: the dialog is one component instance reused
        // across opens, so the draft is reseeded when it goes from closed
        // to open.
        if (Open && !_wasOpen)
            LoadDraft();

        _wasOpen = Open;
    }

    private void LoadDraft()
    {
        _name = "";
        _tests = [];
        _devices = [];
        _createReport = null;
        _error = null;
        // The anchor for range gestures is cleared so a shift-click after reopening cannot extend
        // from a previous session's entry.
        _anchor = null;
        // Focus moves to the overlay after the next render so Escape reaches its keydown handler
        // without a click first.
        _focusPending = true;

        var project = Project.Current;

        if (project is null)
            return;

        // Read on each open so the "Project default" label follows the current project setting;
        // without a config service it shows Always.
        _projectPolicy = Sp.GetService<IConfigService>()?.Get<ReportingConfig>().CreateReport ?? ReportPolicy.Always;

        if (Stem is null)
            return;

        _name = Stem;

        try
        {
            var plan = TestPlan.LoadByStem(Path.Combine(project.FullPath, "plans"), Stem);
            _tests = [.. plan.Tests];
            _devices = [.. plan.Devices];
            // Null keeps the plan on the project default rather than pinning the policy the
            // project has now.
            _createReport = plan.CreateReport;
        }
        catch (Exception e) when (e is TestPlanException or FileNotFoundException or IOException)
        {
            // The dialog stays usable after a failed load: it shows the message and falls back to
            // an empty draft under the stem's name.
            _error = e.Message;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                await JS.InvokeVoidAsync("taskSearch.enableNativeDrag");
            }
            catch (Exception e) when (e is JSException or JSDisconnectedException)
            {
                // JS interop unavailable (e.g. prerendered).
            }
        }

        if (Open && _focusPending)
        {
            // Cleared before awaiting so a render that lands during the focus call does not focus
            // again.
            _focusPending = false;
            await _overlay.FocusAsync();
        }
    }

    private string SanitizedName =>
        TestTree.SanitizeFilename(_name.Trim());

    private void HandleSelect(SelectionGesture gesture)
    {
        var project = Project.Current;

        if (project is null)
            return;

        // A plain click on a folder entry (trailing '/') cycles it through not selected, whole
        // folder and listed tests, instead of the usual selection rules.
        if (gesture is { Modifier: SelectionModifier.Plain } && gesture.Entry.EndsWith('/'))
        {
            _tests = [.. PlanSelection.CycleFolder(_tests, PlanTreeOrder.Of(project.Tests), gesture.Entry)];
            // The folder becomes the anchor, so a later shift-click extends from it.
            _anchor = gesture.Entry;
            return;
        }

        // Modified gestures need both the full tree order and the order shown, since a range runs
        // over the entries as displayed.
        _tests = [.. PlanSelection.Apply(_tests, PlanTreeOrder.Of(project.Tests), gesture, _anchor, PlanTreeOrder.AsDisplayed(project.Tests, _tests))];
        _anchor = gesture.Entry;
    }

    private void ToggleAllTests(string allEntry, IReadOnlyList<string> treeOrder)
    {
        _tests = [.. PlanSelection.Toggle(_tests, treeOrder, allEntry)];
        // Toggling "All tests" clears the anchor; a range from an entry chosen before the toggle
        // would no longer line up with the selection.
        _anchor = null;
    }

    private async Task HandleReorderAsync((string Moved, string Beside) move)
    {
        // The list is about to rebuild under the cursor; see
        // SuppressTreeHoverAsync.
        await SuppressTreeHoverAsync();
        _tests = [.. PlanOrdering.Move(_tests, move.Moved, move.Beside)];
    }

    private async Task HandleReorderChildrenAsync((string Folder, IReadOnlyList<string> Children) e)
    {
        // The list is about to rebuild under the cursor; see
        // SuppressTreeHoverAsync.
        await SuppressTreeHoverAsync();
        _tests = [.. PlanOrdering.SetChildOrder(_tests, e.Folder, e.Children)];
    }

    // Reordering a test does not move the cursor — the list just rebuilds
    // underneath it — so the browser would paint the :hover highlight on
    // whichever item came to rest under the pointer, even though the user
    // never moved. `bridavan-suppress-hover` holds the highlight back until the
    // pointer next moves.
    private async Task SuppressTreeHoverAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("taskSearch.suppressHoverUntilMove", _testScroll, "bridavan-suppress-hover");
        }
        catch (Exception e) when (e is JSException or JSDisconnectedException)
        {
        }
    }

    private void SelectDevice(string deviceId)
    {
        // A plan holds at most one device: clicking the selected device clears the choice, any
        // other replaces it.
        _devices = _devices is [var only] && only == deviceId ? [] : [deviceId];
    }

    private async Task SubmitAsync()
    {
        // The name typed is trimmed and sanitized before use, so the submitted name matches the
        // "Saved as" preview.
        var name = SanitizedName;
        // Also guards the Enter key, which submits the form even though the button is disabled.
        if (name.Length == 0)
            return;

        // Copies are passed so later edits to the draft cannot alter the submitted plan.
        await OnSubmit.InvokeAsync((name, new TestPlan
        {
            Tests = [.. _tests],
            Devices = [.. _devices],
            CreateReport = _createReport
        }));

        // Closes only after the submit handler finishes.
        await OpenChanged.InvokeAsync(false);
    }

    private async Task CloseAsync() =>
        await OpenChanged.InvokeAsync(false);

    private string MissingHint() =>
        _tests.Count == 0 && _devices.Count == 0
            ? "pick at least one test and a device."
            : _tests.Count == 0 ? "pick at least one test." : "pick a device.";
}
