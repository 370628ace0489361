using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.TestCenter.Components.Forge;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Forge;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components.Pages;

/// <summary>
/// Forges test files from source material — a screencast, a PDF spec, a CSV of cases,
/// or a plain description. One test per source file, or one from the description.
///
/// <para>
/// Each source is verified in rounds (<see cref="BridaVan.TestCenter.Components.Forge.ForgeThread"/>),
/// every long operation runs through <see cref="BridaVan.TestCenter.Components.Forge.ForgeActivity{TStep}"/>,
/// and a test is generated and written to disk only on <c>Accept</c>. A written test can be
/// edited before moving on to the next source.
/// </para>
/// </summary>
public partial class TestForge : ComponentBase, IDisposable
{
    private const string Intro = "Upload a screencast, a PDF spec, or a CSV of cases, or just describe the test. TestForge drafts one test per file, or one from the description. Review and accept each one; nothing is written until you do.";

    private Stage _stage = Stage.Input;
    private string? _error;
    private string _description = "";
    private UnsavedChangesGuard? _leaveGuard;
    private bool IsEditingResult => _stage == Stage.EditingResult;

    private string _editMarkdown = "";
    // What generation keys off across the run. Resolved once when the run starts.
    private TestForgeContext _context = TestForgeContext.Empty;
    // The run's context with the current item's setup steps, resolved per item in EnterItemAsync.
    private TestForgeContext _itemContext = TestForgeContext.Empty;

    // The verification rounds and verdict of the current item.
    private readonly ForgeThread _thread = new();

    // Every long operation behind the busy state and inline progress.
    private readonly ForgeActivity<Step> _activity = new();

    // What the input step hands over: one test for a description, one per ingested file, in order.
    private IReadOnlyList<TestForgeItem> _items = [];
    private int _currentIndex;
    private int _writtenCount;
    private string? _writtenPath;
    // The file the accepted test was written to — what an edit of that test overwrites.
    private File? _writtenFile;

    // The current source's prepared video; None for prose sources.
    private ForgeVideo? _preparation;
    private GeneratedTest? _generated;

    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IFolderPicker FolderPicker { get; set; } = null!;
    [Inject] private EntitlementService Entitlements { get; set; } = null!;
    [Inject] private TestForgeIngestion Ingestion { get; set; } = null!;
    [Inject] private IForgeVideoPreparer VideoPreparer { get; set; } = null!;
    [Inject] private ITestForgeGenerator Generator { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;

    protected override void OnInitialized()
    {
        Entitlements.OnChange += OnEntitlementsChanged;
        // The ingestion service is injected and may hold sources from an earlier visit, so it is
        // cleared on entry.
        Ingestion.Reset();
    }

    /// <summary>
    /// Unsubscribes so the service does not keep a disposed page alive or call into it.
    /// </summary>
    public void Dispose() => Entitlements.OnChange -= OnEntitlementsChanged;

    // Signing in or out changes which sources are offered.
    private void OnEntitlementsChanged() => InvokeAsync(StateHasChanged);

    private bool OnHub => Entitlements.Current is HubEntitlement;

    private TestForgeItem? CurrentItem =>
        _currentIndex < 0 || _currentIndex >= _items.Count ? null : _items[_currentIndex];

    private bool IsLastItem => _currentIndex >= _items.Count - 1;

    private bool SourcesPickedButNotForged =>
        Ingestion.Items.Count > 0 || !string.IsNullOrWhiteSpace(_description);

    /// <summary>
    /// During forging, an index equal to the item count means every item has been handled, so the
    /// guard stops warning.
    /// </summary>
    private bool ItemsLeftToWrite => _currentIndex < _items.Count;

    /// <summary>
    /// In the input stage the warning covers picked sources or a typed description; afterwards it
    /// covers items not yet handled.
    /// </summary>
    private bool HasUnsavedProgress => _stage == Stage.Input ? SourcesPickedButNotForged : ItemsLeftToWrite;

    private static string KindIcon(TestForgeInputKind kind) => kind switch
    {
        TestForgeInputKind.Video => "video",
        TestForgeInputKind.Pdf => "file-text",
        TestForgeInputKind.Csv => "table",
        _ => "file"
    };

    // --- Input step ----------------------------------------------------------

    // Video sources need sign-in: their voiceover is transcribed on the hub.
    private string SourceAccept => OnHub ? ".mp4,.pdf,.csv,.zip" : ".pdf,.csv,.zip";

    private string SourceHint => OnHub
        ? "One test per file. A video's voiceover is transcribed — English and German. Zip a folder to keep its sub-folders, or pick it below."
        : "One test per file. Zip a folder to keep its sub-folders, or pick it below.";

    private async Task AddSourcesAsync(IReadOnlyList<IBrowserFile> files)
    {
        // The flag is set before each ingestion because sign-in can change while the page is open.
        Ingestion.VideosAllowed = OnHub;
        await RunAsync(Step.Ingest, () => Ingestion.AddFilesAsync(files));
    }

    private void Leave() =>
        Nav.NavigateTo("/tests");

    private string PrimaryLabel => _stage switch
    {
        Stage.Input => $"Start forging {PendingItems().Count} {(PendingItems().Count == 1 ? "test" : "tests")}",
        Stage.EditingResult => "Done",
        _ when _generated is not null => IsLastItem ? "Done" : "Next test",
        _ when _thread.Verdict is { Rejected: true } => "Skip this source",
        _ when _thread.Verdict is { Sufficient: true } => "Accept & write test",
        _ => "Continue"
    };

    private string PrimaryBusyText => _stage switch
    {
        Stage.Input => "Starting…",
        Stage.EditingResult => "Saving…",
        _ when _generated is not null || _thread.Verdict is { Rejected: true } => "Opening the next source…",
        _ when _thread.Verdict is { Sufficient: true } => "Writing the test…",
        _ => "Checking…"
    };

    // Re-verification needs the prepared source.
    private bool CanPrimary => _stage == Stage.Input
        ? !_activity.Busy && PendingItems().Count > 0
        : _generated is not null || _thread.Verdict is { Rejected: true }
            ? !_activity.Busy
            : _thread.Verdict is { Sufficient: true } ? !_activity.Busy : !_activity.Busy && _preparation is not null;

    private async Task<IReadOnlyList<EditorError>> PrimaryAsync()
    {
        await PrimaryActionAsync();
        return [];
    }

    private Task PrimaryActionAsync() => _stage switch
    {
        Stage.Input => StartAsync(),
        Stage.EditingResult => SaveEditAndAdvanceAsync(),
        _ when _generated is not null || _thread.Verdict is { Rejected: true } => AdvanceAsync(),
        _ when _thread.Verdict is { Sufficient: true } => AcceptAsync(),
        _ => VerifyAsync()
    };

    // The whole pick-and-walk goes through the page-level busy state so the folder
    // cannot be picked again while it is still being read.
    private async Task BrowseForFolderAsync()
    {
        var picked = await FolderPicker.PickFolderAsync("Pick a folder of tests to forge");
        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        Ingestion.VideosAllowed = OnHub;
        await RunAsync(Step.Ingest, () => Ingestion.AddFolderAsync(picked));
    }

    private void ClearIngestion()
    {
        Ingestion.Reset();
        _error = null;
    }

    private IReadOnlyList<TestForgeItem> PendingItems()
    {
        // Ingested files take precedence; the description then only adds context to each file
        // rather than producing its own test.
        if (Ingestion.Items.Count > 0)
        {
            return Ingestion.Items;
        }

        return string.IsNullOrWhiteSpace(_description)
            ? Array.Empty<TestForgeItem>()
            : [TestForgeItem.FromDescription()];
    }

    private async Task StartAsync()
    {
        // The list is copied so that later changes to the ingestion do not alter the running set
        // of items.
        _items = PendingItems().ToList();
        if (_items.Count == 0)
        {
            return;
        }

        _stage = Stage.Forging;
        _currentIndex = 0;
        _writtenCount = 0;
        // The context is resolved once per run; a failure falls back to the empty context instead
        // of stopping the run.
        _context = await ResolveContextAsync();
        await EnterItemAsync();
    }

    private async Task<TestForgeContext> ResolveContextAsync()
    {
        var project = Project.Current;
        if (project is null)
        {
            return TestForgeContext.Empty;
        }

        try
        {
            return await TestForgeContextResolver.ResolveAsync(project);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            return TestForgeContext.Empty;
        }
    }

    private async Task EnterItemAsync()
    {
        // Every per-item field is reset before the item is looked up, so entering past the last
        // item still leaves a clean state.
        _thread.Reset();
        _generated = null;
        _writtenPath = null;
        _writtenFile = null;
        _stage = Stage.Forging;
        _editMarkdown = "";
        _preparation = null;
        _error = null;

        var item = CurrentItem;
        if (item is null)
        {
            return;
        }

        _itemContext = _context;
        var project = Project.Current;
        if (project is not null)
        {
            try
            {
                var setupSteps = TestForgeContextResolver.ResolveSetupSteps(project, item.SuggestedTestPath());
                // Setup steps depend on the item's suggested test path, so they are resolved per
                // item on top of the run's context.
                _itemContext = _context with { SetupSteps = setupSteps };
            }
            catch (Exception e) when (Boundary.Tolerates(e))
            {
                // A source that can't be probed for setup keeps the run's context.
            }
        }

        // A failed preparation leaves the item's error in place; re-entering the item retries.
        if (item.Kind == TestForgeInputKind.Video)
        {
            // The prepared video is assigned inside the step, so a failed preparation leaves
            // _preparation null, which keeps Continue and the primary action disabled until a
            // retry.
            await RunAsync(Step.Prepare, async () => _preparation =
                await VideoPreparer.PrepareAsync(item.SourcePath));
        }
        else
        {
            // Prose sources need no preparation, but a non-null value is what lets Request build a
            // request.
            _preparation = ForgeVideo.None;
        }
    }

    private TestForgeRequest? Request()
    {
        var item = CurrentItem;
        return item is not null && _preparation is { } preparation
            ? new TestForgeRequest(item, preparation, _description, _thread.WithOpenRound(), _itemContext)
            : null;
    }

    private async Task VerifyAsync()
    {
        if (_preparation is null)
        {
            return;
        }

        // The typed answer becomes a committed round before the request is built, so the verifier
        // sees it as part of the thread.
        _thread.CommitOpenRound();
        var request = Request();
        if (request is null)
        {
            return;
        }

        await RunAsync(Step.Verify, async () => _thread.Show(await Generator.VerifyAsync(request)));
    }

    private async Task AcceptAsync()
    {
        var request = Request();
        if (request is null)
        {
            return;
        }

        string? writtenPath = null;
        // Generation and the write run as one step; the result fields are set only after the file
        // exists, so a failed write leaves no generated test shown.
        await RunAsync(Step.Accept, async () =>
        {
            var test = await Generator.GenerateAsync(request);
            var file = await WriteTestFileAsync(request.Item, test);
            _generated = test;
            _writtenFile = file;
            writtenPath = _writtenPath = file.RelativePath;
        });
        // RunAsync records a failure in _error instead of throwing, so the count and toast follow
        // only a step that completed and produced a path.
        if (_error is null && writtenPath is not null)
        {
            _writtenCount++;
            Toast.Success($"Added {writtenPath}");
        }
    }

    // The accepted test as an editable Markdown area.
    private void StartEdit()
    {
        if (_generated is null)
        {
            return;
        }

        _editMarkdown = _generated.Markdown;
        _stage = Stage.EditingResult;
    }

    private void CancelEdit()
    {
        _stage = Stage.Forging;
        _editMarkdown = "";
    }

    // Overwrites the accepted test and moves on. A failed save keeps the edit in the area
    // for another try.
    private async Task SaveEditAndAdvanceAsync()
    {
        var file = _writtenFile;
        var test = _generated;
        if (file is null || test is null)
        {
            return;
        }

        // An empty edit is refused before writing, leaving the generated file unchanged.
        if (string.IsNullOrWhiteSpace(_editMarkdown))
        {
            _error = "A test can't be empty — add content or Cancel to keep the generated one.";
            return;
        }

        // The stored edit is trimmed; the area keeps the untrimmed text if the save fails.
        var edited = _editMarkdown.Trim();
        await RunAsync(Step.Save, async () =>
        {
            await file.WriteTextAsync(edited);
            // The draft is removed only after the edited text has been written.
            file.DeleteDraft();
            _generated = test with { Markdown = edited };
            // The stage returns to forging inside the step, so a failed save stays in editing with
            // the text intact.
            _stage = Stage.Forging;
        });
        if (_error is null)
        {
            Toast.Success($"Saved {file.RelativePath}");
            // Advancing happens only after a successful save.
            await AdvanceAsync();
        }
    }

    private Task SkipCurrentAsync() => AdvanceAsync();

    private Task RetryCurrentItemAsync() => EnterItemAsync();

    private bool HasVideoSources => Ingestion.Items.Any(i => i.Kind == TestForgeInputKind.Video);
    private async Task AdvanceAsync()
    {
        // Advancing past the last item leaves the page; AllowNext lets that navigation through the
        // guard, since it is not a loss of work.
        _currentIndex++;
        if (CurrentItem is null)
        {
            _leaveGuard?.AllowNext();
            Nav.NavigateTo("/tests");
            return;
        }

        await EnterItemAsync();
    }

    // Writes the generated test into the open project through ForgeResults.
    private async Task<File> WriteTestFileAsync(TestForgeItem item, GeneratedTest test)
    {
        if (Project.Current is { } project)
        {
            return await BridaVan.Projects.Forge.ForgeResults.WriteTestAsync(project, item, test);
        }

        // Thrown inside the Accept step, where it becomes the page's error rather than escaping.
        throw new ProjectOperationException("No project is open.");
    }

    private string? CopyTextForAdvisory()
    {
        var parts = new List<string>();
        if (CurrentItem is { } item)
        {
            parts.Add($"Source: {item.RelativePath}");
        }

        if (!string.IsNullOrWhiteSpace(_description))
        {
            parts.Add(_description.Trim());
        }

        // The rounds' transcript follows the source and description, joined by blank lines, so the
        // copied text reads in order.
        parts.AddRange(ForgeRound.Transcript(_thread.Rounds));
        return string.Join("\n\n", parts);
    }

    private async Task RunAsync(Step step, Func<Task> action)
    {
        _error = null;
        // The error is cleared first so the page shows no stale message while the step runs; the
        // step's outcome then replaces it, null on success.
        _error = await _activity.RunAsync(step, action);
    }

    private enum Stage
    {
        Input,
        Forging,
        EditingResult
    }

    private enum Step
    {
        Ingest,
        Prepare,
        Verify,
        Accept,
        Save
    }
}
