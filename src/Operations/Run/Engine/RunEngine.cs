using BridaVan.Caching;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine {
  public sealed class RunEngine {
    private readonly RunnerContext _context;
    private readonly RunHooks _hooks;
    private readonly SystemPromptFactory _prompts;
    private readonly CachingOptions? _cachingTemplate;
    private readonly InFlightGuidance.InFlightGuideCallback? _guide;

    /// <summary>
    /// One recorder is shared by every phase and by the record_test_result tool. Each phase calls
    /// Begin and then Take, so phases must run one at a time.
    /// </summary>
    private readonly TestResultRecorder _results = new TestResultRecorder();
    private readonly RecordTestResultTool _recordResult;

    public const string MissingResultReason = "The test ended without recording a result.";

    public RunEngine(
      RunnerContext context,
      RunHooks hooks,
      CachingOptions? cachingTemplate = null,
      InFlightGuidance.InFlightGuideCallback? guide = null
    ) {
      _context = context;
      _hooks = hooks;
      _prompts = new SystemPromptFactory(context);
      _cachingTemplate = cachingTemplate;
      _guide = guide;
      _recordResult = new RecordTestResultTool(_results);
      // The workspace has to exist before any result file is written into it.
      Directory.CreateDirectory(context.AgentWorkspace);
      EnsureStatusDefinitions(context, hooks);
    }

    /// <summary>
    /// Construction with hooks that only write to the given log.
    /// </summary>
    public RunEngine(
      RunnerContext context,
      RunLogger log,
      CachingOptions? cachingTemplate = null,
      InFlightGuidance.InFlightGuideCallback? guide = null
    ) : this(context, new RunHooks(log), cachingTemplate, guide) { }

    /// <summary>
    /// Make the project's status definitions file present, so the owner has something to edit
    /// the moment the project exists. The class fallback stands while it does not.
    /// </summary>
    private static void EnsureStatusDefinitions(RunnerContext context, RunHooks hooks) {
      try {
        ReportingFiles.EnsureStatusDefinitions(context.ProjectRoot);
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        // A missing definitions file does not stop construction, because the built-in definitions
        // are used instead.
        hooks.OnNotice($"Could not create utils/status.md: {ex.Message}. " +
          "The default definitions apply.");
      }
    }

    public RunLogBuffer Buffer => _hooks.Log.Buffer;
    public RunLogger Log => _hooks.Log;
    internal RunnerContext Context => _context;

    /// <summary>
    /// Running does not throw for a failure the boundary tolerates: it is reported once through the hooks as a readable
    /// line. Only the cancellation passes through, since it has to be able to stop a run.
    /// </summary>
    public async Task RunTargetAsync(Agent agent, string target, string? plan, CancellationToken cancellationToken = default,
      IReadOnlyList<string>? testFiles = null) {
      string resolved = Path.IsPathRooted(target) ? target : Path.Combine(_context.ProjectRoot, target);

      try {
        await DispatchLifecycleAsync(agent, resolved, string.IsNullOrEmpty(plan) ? null : plan, testFiles, cancellationToken)
          .ConfigureAwait(false);
      } catch (OperationCanceledException) {
        // Cancellation is rethrown before the tolerant catch runs, so a stop request is never
        // turned into an error line.
        throw;
      } catch (Exception ex) when (Boundary.Tolerates(ex)) {
        // An operation that aborts is reported here once, as a readable line rather than an exception.
        // Rejected credentials are also remembered, because only the host decides what to do about them.
        if (ex is AuthenticationException rejected) {
          // The last rejection seen is kept. It is never cleared, so it persists across later
          // calls on this engine.
          CredentialsRejected = rejected;
        }
        _hooks.OnError("Runner error: " + DescribeError(ex));
      }
    }

    /// <summary>
    /// Set when the provider refused the credentials. A run like that cannot pass any test, so the host can react to
    /// this rather than treat it as a crash.
    /// </summary>
    public AuthenticationException? CredentialsRejected { get; private set; }

    /// <summary>
    /// The line shown for a failure of the run, with the provider's own explanation attached when it has one. A rejection
    /// is not its bare status code: the provider's wording names the method that was tried, and that method is the one
    /// thing the caller can act on.
    /// </summary>
    private string DescribeError(Exception ex) {
      if (ex is AuthenticationException rejected) {
        return DescribeRejection(_context.ModelAccess, rejected.Detail);
      }

      // The provider detail is appended only when the ApiException carries one. Every other
      // exception shows just its message.
      return ex is ApiException api && api.Detail is { } detail ? $"{api.Message} {detail}" : ex.Message;
    }

    /// <summary>
    /// Internal so the message can be checked without a live provider.
    /// </summary>
    internal static string DescribeRejection(ModelAccess access, string? detail) {
      // A bare "Unauthorized" or "Forbidden" adds nothing to the status, so it is dropped. For
      // example, a detail of "Invalid key." becomes ": Invalid key" after the trailing period is
      // trimmed.
      string named = detail is null || detail == "Unauthorized" || detail == "Forbidden" ? "" : $": {detail.TrimEnd('.')}";

      return $"{access.Provider} rejected this run's credentials{named}. {access.Remedy}";
    }

    private async Task DispatchLifecycleAsync(Agent agent, string target, string? plan,
      IReadOnlyList<string>? testFiles, CancellationToken cancellationToken) {
      // The order of precedence is fixed: an explicit selection wins over a plan, and a plan wins
      // over the target path. In both of the first two cases the target is not checked for
      // existence.
      if (testFiles is { Count: > 0 }) {
        await RunSelectionAsync(agent, Rooted(testFiles), cancellationToken).ConfigureAwait(false);
        return;
      }

      if (plan is not null) {
        await RunPlanAsync(agent, plan, cancellationToken).ConfigureAwait(false);
        return;
      }

      bool isFile = File.Exists(target);
      if (!isFile && !Directory.Exists(target)) {
        throw new FileNotFoundException($"Target not found: {target}");
      }

      // The extension check uses the set's own comparer. The message lists the supported
      // extensions in ordinal order, so it reads the same on every run.
      if (isFile && !TestTree.TestExtensions.Contains(Path.GetExtension(target))) {
        throw new ArgumentException($"Unsupported test file type: {Path.GetExtension(target)}. " +
          $"Supported: {string.Join(", ", TestTree.TestExtensions.Order(StringComparer.Ordinal))}");
      }

      string startFolder = isFile ? Path.GetDirectoryName(target)! : target;
      // Targets inside the tests directory collect setup, rules and ui from the tests root down to
      // the target. Targets outside it start from their own folder.
      string testRoot = TestTree.IsWithin(startFolder, _context.TestsDir)
        ? Path.GetFullPath(_context.TestsDir)
        : startFolder;
      if (isFile) {
        await RunSingleTestWithLifecycleAsync(agent, target, testRoot, cancellationToken).ConfigureAwait(false);
      } else {
        await RunFolderWithLifecycleAsync(agent, startFolder, testRoot, cancellationToken).ConfigureAwait(false);
      }
    }

    // ----- lifecycle ---------------------------------------------------------

    private async Task<string?> RunSetupAsync(Agent agent, string folder, PhaseContext context,
        CancellationToken cancellationToken, string? runningAsTest = null) {
      string? setupPath = TestTree.FindSpecialFile(folder, "setup");
      // No setup file, or a setup file that is itself the test being run, means no setup runs and
      // no blocker is set.
      if (setupPath is null || IsTheTarget(setupPath, runningAsTest)) {
        return null;
      }

      // The result name is sanitized once. The caching name next to it is passed raw, and
      // MakeCachingOptions sanitizes it.
      string sanitized = TestTree.SanitizeFilename(Path.GetFileName(folder) + "_setup");

      return await RunLifecyclePhaseAsync(agent, new LifecyclePhase(PhaseKind.Setup, setupPath, sanitized, "setup"), context,
        Path.GetFileName(folder) + "_setup", cancellationToken).ConfigureAwait(false);
    }

    private async Task RunTeardownAsync(Agent agent, string folder, PhaseContext context, CancellationToken cancellationToken,
        string? runningAsTest = null) {
      string? teardownPath = TestTree.FindSpecialFile(folder, "teardown");
      // A teardown file chosen as the target runs only as the test, never a second time as
      // cleanup.
      if (teardownPath is null || IsTheTarget(teardownPath, runningAsTest)) {
        return;
      }

      string sanitized = TestTree.SanitizeFilename(Path.GetFileName(folder) + "_teardown");

      await RunLifecyclePhaseAsync(agent, new LifecyclePhase(PhaseKind.Teardown, teardownPath, sanitized, "teardown/cleanup"),
        context, Path.GetFileName(folder) + "_teardown", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Run a setup or teardown document and settle its result. The agent records a result or it does not; the result is
    /// stored and judged, and a break that the agent's own recording does not settle is stored and passed on.
    /// </summary>
    private async Task<string?> RunLifecyclePhaseAsync(Agent agent, LifecyclePhase phase, PhaseContext context,
      string cachingName, CancellationToken cancellationToken) {
      _hooks.OnPhaseStart(phase.Kind, phase.File);
      _results.Begin(phase.ResultName);
      var startedAt = DateTimeOffset.UtcNow;

      try {
        await ActAsync(agent, LifecycleGoal(phase.Noun, TestTree.ReadFileContent(phase.File)), context, cachingName,
          cancellationToken).ConfigureAwait(false);
      } catch (Exception ex) when (Boundary.Tolerates(ex)) {
        var recorded = _results.Take();
        // An exception_tool call made after a result was recorded does not overturn that result.
        // The phase is settled as if it had ended normally.
        if (ResultStands(ex, recorded) is (var reported, var reason)) {
          return SettlePhase(phase, startedAt, (reported, reason));
        }

        if (recorded is (var recordedStatus, var _)) {
          _hooks.OnNotice($"The {PhaseWire.Of(phase.Kind)} {phase.ResultName} broke after it recorded {recordedStatus}: {ex.Message} " +
            "The recorded result stands.");
        }
        // If nothing was recorded, the break is stored as BROKEN. The exception is then rethrown,
        // so the caller's Boundary filter turns it into a blocker or a swallowed teardown failure.
        SettleResult(TestResultStore.WritePhase, phase.ResultName, phase.File, startedAt,
          recorded ?? ("BROKEN", $"The {phase.Noun} could not be completed: {ex.Message}"));
        _hooks.OnPhaseEnd(phase.Kind, phase.File, PhaseStatus.Fail, ex.Message);

        throw;
      }

      // A setup or teardown that records nothing counts as PASSED. A test that records nothing
      // counts as UNCLEAR instead.
      return SettlePhase(phase, startedAt,
        _results.Take() ?? ("PASSED", $"The {phase.Noun} completed without recording a result."));
    }

    /// <summary>
    /// Store a setup or teardown result, then report and judge its status. Shared by the outcome relayed from the agent
    /// and the one settled here, so the report's view of them and the run's view of them cannot come apart.
    /// </summary>
    private string? SettlePhase(LifecyclePhase phase, DateTimeOffset startedAt, (string Status, string Reason) result) {
      SettleResult(TestResultStore.WritePhase, phase.ResultName, phase.File, startedAt, result);

      // A failure status is stored first and only then thrown. This way the report has the line
      // even though the caller sees an exception.
      if (TestResultStatus.IsFailure(result.Status)) {
        _hooks.OnPhaseEnd(phase.Kind, phase.File, PhaseStatus.Fail, result.Reason);
        throw new InvalidOperationException($"The {phase.Noun} recorded {result.Status}: {result.Reason}");
      }

      _hooks.OnPhaseEnd(phase.Kind, phase.File, PhaseStatus.Pass);

      // Setup is the one phase a SKIPPED status acts on: it names what it prepares, and the
      // tests that need it are then held back.
      return phase.Kind == PhaseKind.Setup && result.Status == "SKIPPED" ? result.Reason : null;
    }

    /// <summary>
    /// The goal a setup or teardown document is run with. Small on purpose: the document is read off disk and appended, and
    /// everything else it is told -- the tools, the bounds, what settles it -- is the shared lifecycle configuration rather
    /// than something restated per host.
    /// </summary>
    internal static string LifecycleGoal(string noun, string content) => $"""
      Execute the following {noun} steps:

      {content}

      ## Result
      When the {noun} is done, call `record_test_result` exactly once:
      - PASSED when it completed cleanly.
      - WARNING when it completed, but something went wrong that later tests should know about. Describe it in the reason.
      - SKIPPED when what it prepares does not exist on this system, so the tests that need it cannot apply. Say what is not available.
      - UNCLEAR when you cannot tell whether it completed. Say what was missing and where you looked.
      - FAILED or BROKEN when it could not be completed. Say why in the reason.

      """;

    private async Task RunSingleTestAsync(Agent agent, string testFile, PhaseContext context,
      CancellationToken cancellationToken) {
      string testContent = TestTree.ReadFileContent(testFile);
      string testName = TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(testFile));

      _hooks.OnTestStart(testFile);
      _hooks.OnPhaseStart(PhaseKind.Test, testFile);
      _results.Begin(testName);
      var startedAt = DateTimeOffset.UtcNow;

      try {
        await ActAsync(agent, TestGoal(testContent), context, testName, cancellationToken).ConfigureAwait(false);
      } catch (Exception ex) when (Boundary.Tolerates(ex)) {
        var recorded = _results.Take();
        if (ResultStands(ex, recorded) is (var reported, var reason)) {
          // The agent's own report stands, so the test ends as Pass for the phase hooks, whatever
          // status it recorded.
          SettleResult(TestResultStore.Write, testName, testFile, startedAt, (reported, reason));
          _hooks.OnPhaseEnd(PhaseKind.Test, testFile, PhaseStatus.Pass);

          return;
        }

        // The agent reported what happened and then some operation broke, so the report
        // that stands is the one it gave: overwriting it would say the opposite of what
        // happened. The break stays with the caller — a failed test is a failed test.
        if (recorded is (var recordedStatus, var _)) {
          _hooks.OnNotice($"The test {testName} broke after it recorded {recordedStatus}: {DescribeError(ex)} The recorded result stands.");
        }
        SettleResult(TestResultStore.Write, testName, testFile, startedAt,
          recorded ?? ("BROKEN", $"The test could not be completed: {DescribeError(ex)}"));
        // No reason is passed here, unlike the phase path. The stored verdict carries the
        // description instead.
        _hooks.OnPhaseEnd(PhaseKind.Test, testFile, PhaseStatus.Fail);

        throw;
      }

      // Stored before the phase is declared over, so a host that reacts to it knows the verdict
      // is already written.
      SettleResult(TestResultStore.Write, testName, testFile, startedAt,
        _results.Take() ?? ("UNCLEAR", MissingResultReason));
      _hooks.OnPhaseEnd(PhaseKind.Test, testFile, PhaseStatus.Pass);
    }

    /// <summary>
    /// What an operation's exception changes when the agent had already recorded.
    /// Null when the exception gets no say — it is not a failure the agent reported, or nothing was recorded.
    /// </summary>
    private (string Status, string Reason)? ResultStands(Exception ex, (string Status, string Reason)? recorded) {
      if (ex is not AgentReportedFailureError || recorded is not (var status, var reason)) {
        return null;
      }

      _hooks.OnNotice($"The agent called exception_tool after recording {status} (\"{ex.Message}\"); " +
        "the recorded result stands.");

      return (status, reason);
    }

    internal static string TestGoal(string testContent) => $"""
      Execute the following test.

      ## Test
      {testContent}

      ## Instructions
      1. Execute each test step in order.
      2. After each step, take a screenshot and verify the actual result against the expected result.
      3. If a step fails, note the failure and continue with the remaining steps, unless the error-handling rules tell you to abort.
      4. When the test is done, call `record_test_result` exactly once with the final status and a short reason.
      Do not write a report or save screenshots to files — the report is written separately from this conversation.

      """;

    private void SettleResult(Action<string, TestVerdict> store, string testName, string testFile,
        DateTimeOffset startedAt, (string Status, string Reason) verdict) {
      try {
        store(_context.AgentWorkspace, new TestVerdict(1, testName,
            testFile, verdict.Status, verdict.Reason, startedAt, DateTimeOffset.UtcNow));
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        // The result file feeds the report, not the run: losing it loses a line in the report
        // and nothing else, so it does not end a test that otherwise worked.
        _hooks.OnNotice($"Could not save the result of {testName}: {ex.Message}");
      }
    }

    // ----- plans -------------------------------------------------------------

    private async Task RunPlanAsync(Agent agent, string plan, CancellationToken cancellationToken) {
      // Missing plan entries are reported but do not stop the run. Only a plan that selects
      // nothing at all is an error.
      TestPlanSelection selection = TestPlan.LoadByStem(_context.PlansDir, plan).Expand(_context.ProjectRoot);
      foreach (string missing in selection.MissingEntries) {
        _hooks.OnError($"Test plan notice: entry not found — skipped: {missing}");
      }
      if (selection.TestFiles.Count == 0) {
        throw new InvalidOperationException(
          $"Test plan '{plan}' selects no tests. Open the plan and pick at least one test.");
      }

      await RunSelectionAsync(agent, selection.TestFiles, cancellationToken).ConfigureAwait(false);
    }

    // ----- explicit selection ------------------------------------------------

    private List<string> Rooted(IReadOnlyList<string> paths) =>
      paths.Select(f => Path.IsPathRooted(f) ? f : Path.Combine(_context.ProjectRoot, f)).ToList();

    /// <summary>
    /// Run an explicit list of tests in the given order. The setups and teardowns of a test's enclosing folders
    /// apply around it, and stay open while consecutive tests share those folders.
    /// </summary>
    private async Task RunSelectionAsync(Agent agent, IReadOnlyList<string> testFiles, CancellationToken cancellationToken) {
      var open = new List<OpenLevel>();

      try {
        foreach (string testFile in testFiles) {
          string folder = Path.GetDirectoryName(testFile)!;
          string testRoot = TestTree.IsWithin(folder, _context.TestsDir)
            ? Path.GetFullPath(_context.TestsDir)
            : folder;
          IReadOnlyList<string> chain = TestTree.CollectFolderChain(folder, testRoot);

          await LeaveLevelsBelowAsync(agent, open, SharedPrefixLength(open, chain), cancellationToken).ConfigureAwait(false);
          await EnterLevelsAsync(agent, open, chain, cancellationToken).ConfigureAwait(false);

          // A setup that recorded SKIPPED holds its level's tests back: the test is skipped rather than
          // run against a system that does not have what it needs.
          if (open.Count > 0 && open[^1].Blocker is { } held) {
            HoldBack(testFile, held);
            continue;
          }

          // Tests outside any level run with empty rules and ui.
          PhaseContext innermost = open.Count > 0 ? open[^1].Context : PhaseContext.Empty;
          await RunSingleTestAsync(agent, testFile, innermost, cancellationToken).ConfigureAwait(false);
        }
      } finally {
        // Teardowns are skipped once cancellation is requested, so a cancelled run stops without
        // starting more agent work. Otherwise every level still open is closed, innermost first,
        // even when a test threw.
        if (!cancellationToken.IsCancellationRequested) {
          await LeaveLevelsBelowAsync(agent, open, 0, cancellationToken).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// A test whose setup did not apply: reported as skipped, with the reason the setup gave, so a skip is
    /// visible in the terminal and the report rather than only in a log.
    /// </summary>
    private void HoldBack(string testFile, Blocker blocker) {
      _hooks.OnPhaseStart(PhaseKind.Test, testFile);
      _hooks.OnPhaseEnd(PhaseKind.Test, testFile, blocker.Status, blocker.Reason);
    }

    /// <summary>
    /// The outcome of a setup, read as data: a decline is <see cref="PhaseStatus.Skipped"/>, and a failure the boundary
    /// tolerates is <see cref="Blocker.SetupFailed"/>. Any other failure still travels.
    /// </summary>
    private static async Task<Blocker?> SetupAsync(Task<string?> setup) {
      try {
        // A null result, meaning the setup did not decline, yields no blocker.
        return Blocker.SkippedFor(await setup.ConfigureAwait(false));
      } catch (Exception ex) when (Boundary.Tolerates(ex)) {
        return Blocker.SetupFailed;
      }
    }

    private static int SharedPrefixLength(List<OpenLevel> open, IReadOnlyList<string> chain) {
      int shared = 0;
      // The folders are compared as full paths with ordinal equality, so "tests/a" and "tests/./a"
      // count as one level. The count stops at the first difference: with open [root, a, b] and
      // chain [root, a, c] it is 2, so only b is torn down before c is entered.
      while (shared < open.Count && shared < chain.Count &&
          string.Equals(Path.GetFullPath(open[shared].Folder), Path.GetFullPath(chain[shared]), StringComparison.Ordinal)) {
        shared++;
      }

      return shared;
    }

    private async Task EnterLevelsAsync(Agent agent, List<OpenLevel> open, IReadOnlyList<string> chain,
      CancellationToken cancellationToken) {
      for (int i = open.Count; i < chain.Count; i++) {
        OpenLevel? above = open.Count > 0 ? open[^1] : null;
        PhaseContext context = (above?.Context ?? PhaseContext.Empty).Extend(chain[i]);

        // A level above that already broke or declined holds this one back, and its setup does not run.
        Blocker? blocker = above?.Blocker ?? await SetupAsync(RunSetupAsync(agent, chain[i], context, cancellationToken)).ConfigureAwait(false);

        open.Add(new OpenLevel(chain[i], context, blocker));
      }
    }

    private async Task LeaveLevelsBelowAsync(Agent agent, List<OpenLevel> open, int keep, CancellationToken cancellationToken) {
      for (int i = open.Count - 1; i >= keep; i--) {
        try {
          await RunTeardownAsync(agent, open[i].Folder, open[i].Context, cancellationToken).ConfigureAwait(false);
        } catch (Exception ex) when (Boundary.Tolerates(ex)) {
          // Teardown is binding and best-effort: a failed cleanup must not mask the outcome of the tests.
        }
        // The level is removed whether or not its teardown succeeded, so a failing cleanup is
        // never retried for the next test.
        open.RemoveAt(i);
      }
    }

    // ----- single test path (lifecycle added) ---------------------

    private async Task RunSingleTestWithLifecycleAsync(Agent agent, string testFile, string testRoot,
        CancellationToken cancellationToken) {
      IReadOnlyList<string> chain = TestTree.CollectFolderChain(Path.GetDirectoryName(testFile)!, testRoot);
      var levels = new List<(string Folder, PhaseContext Context)>();
      PhaseContext cumulative = PhaseContext.Empty;
      foreach (string folder in chain) {
        cumulative = cumulative.Extend(folder);

        levels.Add((folder, cumulative));
      }

      Blocker? blocker = null;
      foreach (var (folder, context) in levels) {
        // Passing the target as runningAsTest keeps a setup file that is itself the chosen test
        // from running as its own setup. The first blocker stops deeper setups.
        blocker = await SetupAsync(RunSetupAsync(agent, folder, context, cancellationToken, runningAsTest: testFile)).ConfigureAwait(false);
        if (blocker is not null) {
          break;
        }
      }

      // A setup that recorded SKIPPED holds its level's tests back, the same as a failed setup: the test would otherwise
      // run against a system that does not have what it needs. The teardowns still run in the reverse order below.
      try {
        if (blocker is { } held) {
          HoldBack(testFile, held);
        } else {
          await RunSingleTestAsync(agent, testFile, cumulative, cancellationToken).ConfigureAwait(false);
        }
      } finally {
        // This walks every level in the chain, innermost first, including levels deeper than the one
        // whose setup blocked.
        if (!cancellationToken.IsCancellationRequested) {
          foreach (var (folder, context) in levels.AsEnumerable().Reverse()) {
            try {
              await RunTeardownAsync(agent, folder, context, cancellationToken, runningAsTest: testFile).ConfigureAwait(false);
            } catch (Exception ex) when (Boundary.Tolerates(ex)) {
              // A failed teardown must not mask the test's own outcome.
            }
          }
        }
      }
    }

    /// <summary>True when the lifecycle file at this path is the target itself, which runs as the test, not as setup or teardown.</summary>
    private static bool IsTheTarget(string lifecycleFile, string? runningAsTest) =>
      runningAsTest is not null &&
      string.Equals(Path.GetFullPath(lifecycleFile), Path.GetFullPath(runningAsTest), StringComparison.Ordinal);

    // ----- folder walk (lifecycle added) ---------------------------

    private async Task RunFolderAsync(Agent agent, string folder, PhaseContext parentContext, CancellationToken cancellationToken) {
      PhaseContext context = parentContext.Extend(folder);
      Blocker? blocker = await SetupAsync(RunSetupAsync(agent, folder, context, cancellationToken)).ConfigureAwait(false);

      try {
        if (blocker is null) {
          foreach (string testFile in TestTree.CollectTestFiles(folder)) {
            await RunSingleTestAsync(agent, testFile, context, cancellationToken).ConfigureAwait(false);
          }

          foreach (string sub in TestTree.CollectSubgroups(folder)) {
            await RunFolderAsync(agent, sub, context, cancellationToken).ConfigureAwait(false);
          }
        } else {
          // The held-back tests are still reported one by one, nested folders included, and this
          // folder's teardown still runs below.
          HoldBackTestsUnder(folder, blocker.Value);
        }
      } finally {
        // A failed teardown here is swallowed, so sibling folders continue to run.
        if (!cancellationToken.IsCancellationRequested) {
          await SucceedsAsync(RunTeardownAsync(agent, folder, context, cancellationToken)).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// Whether a phase completed. A failure the boundary tolerates comes back as false; any other failure escapes the call.
    /// </summary>
    private static async Task<bool> SucceedsAsync(Task phase) {
      try {
        await phase.ConfigureAwait(false);
        return true;
      } catch (Exception ex) when (Boundary.Tolerates(ex)) {
        return false;
      }
    }

    /// <summary>A setup that did not apply: every test in that folder, nested folders included, is held back with its reason.</summary>
    private void HoldBackTestsUnder(string folder, Blocker blocker) {
      foreach (string testFile in TestTree.CollectTestFiles(folder)) {
        HoldBack(testFile, blocker);
      }

      foreach (string sub in TestTree.CollectSubgroups(folder)) {
        HoldBackTestsUnder(sub, blocker);
      }
    }

    private async Task RunFolderWithLifecycleAsync(Agent agent, string folder, string testRoot, CancellationToken cancellationToken) {
      // The chain stops at the folder's parent, because RunFolderAsync opens the folder itself,
      // with its own setup and teardown. Walking the folder here too would run them twice.
      IReadOnlyList<string> chain = TestTree.CollectFolderChain(
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder))!, testRoot);
      var levels = new List<(string Folder, PhaseContext Context)>();
      PhaseContext cumulative = PhaseContext.Empty;
      foreach (string chainFolder in chain) {
        cumulative = cumulative.Extend(chainFolder);

        levels.Add((chainFolder, cumulative));
      }

      Blocker? blocker = null;
      foreach (var (chainFolder, context) in levels) {
        blocker = await SetupAsync(RunSetupAsync(agent, chainFolder, context, cancellationToken)).ConfigureAwait(false);
        if (blocker is not null) {
          break;
        }
      }

      try {
        if (blocker is { } held) {
          HoldBackTestsUnder(folder, held);
        } else {
          await RunFolderAsync(agent, folder, cumulative, cancellationToken).ConfigureAwait(false);
        }
      } finally {
        // This folder's teardown ran inside RunFolderAsync; run the ancestors' teardowns now,
        // innermost first, ignoring failures so a cleanup problem can't mask the run result.
        if (!cancellationToken.IsCancellationRequested) {
          foreach (var (chainFolder, context) in levels.AsEnumerable().Reverse()) {
            await SucceedsAsync(RunTeardownAsync(agent, chainFolder, context, cancellationToken)).ConfigureAwait(false);
          }
        }
      }
    }

    // ----- act ---------------------------------------------------------

    private async Task ActAsync(Agent agent, string goal, PhaseContext context, string? cachingName, CancellationToken cancellationToken) {
      if (_guide is not null) {
        // Settled before the goal is given, so the supervisor judges the test as written rather than an empty stand-in.
        _guide.CurrentTestDefinition = goal;
      }

      var options = new ActOptions {
        System = _prompts.Create(context.Ui, context.Rules, _guide is not null),
        Caching = MakeCachingOptions(cachingName),
        Tools = new[] { _recordResult }
      };

      ActResult result = await agent.ActAsync(goal, options, cancellationToken).ConfigureAwait(false);

      // Turning GoalNotAchieved into an exception routes it through the same catch as any other
      // break, so the recorded result or BROKEN is settled there.
      if (result.StopReason == ActStopReason.Failed) {
        throw new InvalidOperationException("The agent failed to complete the goal" +
          (string.IsNullOrEmpty(result.FinalText) ? "." : $": {result.FinalText}"));
      }
    }

    /// <summary>
    /// Cache options carry the test name, so the file is named after the test from the start and its
    /// replays line up with the report instead of being renamed afterwards.
    /// </summary>
    private CachingOptions? MakeCachingOptions(string? name) {
      // Without a template or a name, no caching is used for this phase.
      if (_cachingTemplate is null || name is null) {
        return null;
      }

      // A template without writing options gets defaults, so a filename can always be set. The
      // with-expressions leave the shared template unchanged.
      CacheWritingOptions writing = _cachingTemplate.Writing ?? new CacheWritingOptions();
      return _cachingTemplate with {
        Writing = writing with { Filename = TestTree.SanitizeFilename(name) }
      };
    }

    /// <summary>
    /// The natural-language instructions a goal is run under: every rules file from the test root down to
    /// the test's folder, in order, and every ui file read the same way. Stored as the texts themselves — the
    /// folder walk that settled a context is the only part of building one that touches the disk.
    /// </summary>
    private readonly record struct PhaseContext(string Rules, string Ui) {
      public static readonly PhaseContext Empty = new("", "");

      public PhaseContext Extend(string folder) {
        string? rulesFile = TestTree.FindSpecialFile(folder, "rules");
        string? uiFile = TestTree.FindSpecialFile(folder, "ui");

        return new PhaseContext(
          JoinNonEmpty(Rules, rulesFile is null ? "" : TestTree.ReadFileContent(rulesFile)),
          JoinNonEmpty(Ui, uiFile is null ? "" : TestTree.ReadFileContent(uiFile)));
      }

      private static string JoinNonEmpty(string a, string b) =>
        string.Join("\n\n", new[] { a, b }.Where(s => !string.IsNullOrEmpty(s)));
    }

    /// <summary>
    /// One setup or teardown document, the result it is filed under, and the noun its goal uses.
    /// </summary>
    private readonly record struct LifecyclePhase(
      PhaseKind Kind,
      string File,
      string ResultName,
      string Noun);

    /// <summary>
    /// One level already entered while walking a selection of tests.
    /// </summary>
    private sealed record OpenLevel(
      string Folder,
      PhaseContext Context,
      Blocker? Blocker);

    /// <summary>
    /// Why a level's tests must not run, and how they are reported. <see cref="Status"/>
    /// is what the skipped tests become in the terminal and the report:
    /// <see cref="PhaseStatus.Blocked"/> when the setup broke, and
    /// <see cref="PhaseStatus.Skipped"/> when the setup declined.
    /// </summary>
    private readonly record struct Blocker(PhaseStatus Status, string? Reason) {
      /// <summary>
      /// A null reason means the setup did not decline, so there is no blocker.
      /// </summary>
      public static Blocker? SkippedFor(string? reason) => reason is null ? null : new Blocker(PhaseStatus.Skipped, reason);

      /// <summary>
      /// A setup failure carries no reason of its own. The failure was already reported when its
      /// phase ended.
      /// </summary>
      public static readonly Blocker SetupFailed = new(PhaseStatus.Blocked, null);
    }
  }
}
