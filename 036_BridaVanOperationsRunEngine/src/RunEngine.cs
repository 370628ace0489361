using BridaVan.Caching;
using BridaVan.Conversations;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Operations.Run.Engine.InFlightGuidance;
using BridaVan.Operations.Run.Engine.Mcp;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Tools;
using BridaVan.Tools.Android;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Ios;
using BridaVan.Tools.Web;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Runs tests through an agent, wraps each folder's setup and teardown around them, and settles one
/// verdict per test or phase. All goals share one recorder and run one after another.
/// </summary>
public sealed class RunEngine
{
    /// <summary>
    /// The reason recorded when a run ended with no result at all.
    /// </summary>
    ///
    /// <remarks>
    /// A run that never records a result has nothing to stand on, so the boundary records it
    /// itself rather than treating it as a pass. A test waiting on the result needs something to
    /// read, and silence is not a verdict.
    /// </remarks>
    public const string MissingResultReason =
        "The test ended without recording a result (record_test_result was not called).";

    private readonly RunnerContext _context;
    private readonly ConversationBuffer _buffer;
    private readonly SystemPromptFactory _prompts;
    private readonly CachingOptions? _cachingTemplate;
    private readonly InFlightGuideCallback? _guide;

    /// <summary>
    /// The outcome of the test a run attempted last, for the harness to read after the run ends.
    /// </summary>
    private readonly TestResultRecorder _results = new();

    public RunEngine(
        RunnerContext context,
        ConversationBuffer buffer,
        CachingOptions? cachingTemplate = null,
        InFlightGuideCallback? guide = null
    )
    {
        _context = context;
        _buffer = buffer;
        _prompts = new SystemPromptFactory(context);
        _cachingTemplate = cachingTemplate;
        _guide = guide;
        // The workspace must exist before SettleResult writes any result into it.
        Directory.CreateDirectory(context.AgentWorkspace);
        EnsureStatusDefinitions(context, buffer);
    }

    /// <summary>
    /// Creates the status definition file so the project carries its own outcome rules, and keeps
    /// the user's version whenever one already exists.
    /// </summary>
    ///
    /// <remarks>
    /// Failing to write the file is reported and the default definitions apply, rather than
    /// failing the run. That matters where the host filesystem refuses writes, because a read only
    /// volume must not turn a working test into a failing one.
    /// </remarks>
    private static void EnsureStatusDefinitions(RunnerContext context, ConversationBuffer buffer)
    {
        try
        {
            ReportingFiles.EnsureStatusDefinitions(context.ProjectRoot);
        }
        catch (Exception ex)
            when (ex is IOException
                || ex is UnauthorizedAccessException)
        {
            buffer.AddNotice(
                $"Could not create utils/status.md: {ex.Message}. "
                    + "The default definitions apply."
            );
        }
    }

    /// <summary>
    /// The buffer this engine writes its trace into, for the displayer to subscribe to.
    /// </summary>
    /// <remarks>
    /// A test runs concurrently with the displayer that follows it, so the trace is an event source
    /// rather than a value to read after the run ends. Exposing the buffer lets the host attach
    /// before the run begins.
    /// </remarks>
    public ConversationBuffer Buffer => _buffer;

    /// <summary>
    /// Builds the act tools for a Computer device: the record result tool, the built-in and store
    /// tools, then the custom tools defined in the project's tool scripts.
    /// </summary>
    /// <remarks>
    /// Kept on the engine so scripted tools depend on the device abstraction
    /// rather than raw device primitives — the caller supplies the grounded
    /// computer layer. Phones, tablets and the browser each build their own.
    /// </remarks>
    public async Task<IReadOnlyList<Tool>> BuildComputerActToolsAsync(
        IAgentOs deviceLayer,
        CancellationToken cancellationToken = default
    ) => await BuildUniversalActToolsAsync(
            ScriptDeviceContext.FromComputer(deviceLayer),
            cancellationToken
        )
        .ConfigureAwait(false);

    /// <summary>
    /// Builds the act tools for a Web device, using the device's native methods — page
    /// navigation, URL, title.
    /// </summary>
    public async Task<IReadOnlyList<Tool>> BuildWebActToolsAsync(
        IWebAgentOs deviceLayer,
        CancellationToken cancellationToken = default
    ) => await BuildUniversalActToolsAsync(
            ScriptDeviceContext.FromWeb(deviceLayer),
            cancellationToken
        )
        .ConfigureAwait(false);

    /// <summary>
    /// Builds the act tools for an Android device, using the device's native methods — app
    /// launching, and `adb`.
    /// </summary>
    public async Task<IReadOnlyList<Tool>> BuildAndroidActToolsAsync(
        IAndroidAgentOs deviceLayer,
        CancellationToken cancellationToken = default
    ) => await BuildUniversalActToolsAsync(
            ScriptDeviceContext.FromAndroid(deviceLayer),
            cancellationToken
        )
        .ConfigureAwait(false);

    /// <summary>
    /// Builds the act tools for an iOS device, using the device's native methods — Shortcuts, and
    /// `xcrun`.
    /// </summary>
    public async Task<IReadOnlyList<Tool>> BuildIosActToolsAsync(
        IIosAgentOs deviceLayer,
        CancellationToken cancellationToken = default
    ) => await BuildUniversalActToolsAsync(
            ScriptDeviceContext.FromIos(deviceLayer),
            cancellationToken
        )
        .ConfigureAwait(false);

    private async Task<List<Tool>> BuildUniversalActToolsAsync(
        ScriptDeviceContext deviceContext,
        CancellationToken cancellationToken
    )
    {
        // Tool configuration is read from disk each time tools are built, so edits to tools.json
        // apply on the next build.
        var policy = ToolsConfig.Load(_context.ProjectRoot);

        foreach (var notice in policy.Notices)
        {
            _buffer.AddNotice($"Tool configuration notice\n{notice}");
        }

        // The record result tool shares _results with the engine, and every verdict this engine
        // settles is read from that instance.
        var tools = new List<Tool>
        {
            new RecordTestResultTool(_results),
        };

        tools.AddRange(BuiltinDefaultTools.Build(_context, policy));
        tools.AddRange(BuildStoreTools(policy, deviceContext));
        tools.AddRange(await RoslynScriptLoader
            .LoadAsync(_context, _buffer, deviceContext, cancellationToken)
            .ConfigureAwait(false));
        return tools;
    }

    /// <summary>
    /// Constructs the store defaults the project's tools.json enables for this run's device,
    /// against the policy's per-tool config sections.
    /// </summary>
    ///
    /// <remarks>
    /// A tool whose device is absent is simply not constructed, and an enabled entry whose device
    /// is not this run's device is skipped with a buffer notice naming what was skipped and why.
    /// </remarks>
    private List<Tool> BuildStoreTools(ToolsConfig config, ScriptDeviceContext deviceContext)
    {
        WarnUnknownToolIds(config);

        var tools = new List<Tool>();
        var skipped = new List<string>();
        var secrets = _context.Secrets;
        var capabilities = new RunCapabilities
        {
            Secrets = secrets,
            Authenticators = _context.Authenticators,
            Integrations = _context.Integrations,
            RunWorkspace = _context.AgentWorkspace,
        };

        foreach (var entry in ToolCatalog.Entries)
        {
            // Entries without a type or not enabled are skipped without notice. Only a device
            // mismatch is reported.
            if (entry.Type == null || !config.IsEnabled(entry.Id, entry.Kind))
            {
                continue;
            }

            var tool = ToolConstructor.TryConstruct(
                entry.Type,
                deviceContext,
                config.ConfigOf(entry.Id),
                capabilities
            );
            if (tool == null)
            {
                var reason = ToolConstructor.DescribeSkippedReason(entry.Type, deviceContext);
                // A null reason means the tool is dropped silently.
                if (reason != null)
                {
                    skipped.Add(reason);
                }

                continue;
            }

            // An expanding tool contributes the tools it expands into, not itself.
            if (tool is IExpandingTool schemas)
            {
                tools.AddRange(schemas.Expand());
            }
            else
            {
                tools.Add(tool);
            }
        }

        if (skipped.Count > 0)
        {
            _buffer.AddNotice(
                "Store tools skipped — device not available for this run\n"
                    + string.Join("\n", skipped)
                    + "\nThese tools will be active when the project is run against the matching device type."
            );
        }

        return tools;
    }

    private void WarnUnknownToolIds(ToolsConfig config)
    {
        foreach (var id in config.Tools.Keys)
        {
            if (ToolCatalog.Find(id) == null)
            {
                _buffer.AddNotice(
                    "Unknown tool ID in utils/tools.json\n"
                        + $"'{id}' does not exist "
                        + "in this app version — the entry is ignored."
                );
            }
        }
    }

    /// <summary>
    /// Connects the project's enabled MCP servers and returns the connections and their
    /// tools.
    /// </summary>
    ///
    /// <remarks>
    /// Each returned connection is owned by the caller, which disposes it once the run has
    /// ended. Servers that fail to connect surface through the ConversationBuffer as notices and
    /// are omitted — see McpToolConnector.
    /// </remarks>
    public Task<McpToolConnector.Connections> ConnectMcpToolsAsync(
        CancellationToken cancellationToken = default
    ) => McpToolConnector.ConnectAsync(
            _context.ProjectRoot,
            _buffer,
            cancellationToken,
            _context.Secrets
        );

    /// <summary>
    /// Runs the target — an explicit selection of test files, a test plan, a single test file or
    /// a folder of tests — with the setup and teardown of each enclosing folder around it.
    /// </summary>
    public async Task RunTargetAsync(
        AgentBase agent,
        string target,
        string? plan,
        CancellationToken cancellationToken = default,
        IReadOnlyList<string>? testFiles = null
    )
    {
        // Relative targets resolve against ProjectRoot, not the process's working directory.
        var targetPath = Path.IsPathRooted(target)
            ? target
            : Path.Combine(_context.ProjectRoot, target);

        try
        {
            await DispatchLifecycleAsync(
                    agent,
                    targetPath,
                    string.IsNullOrEmpty(plan) ? null : plan,
                    testFiles,
                    cancellationToken
                )
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is, so it is never reported as a runner error.
            throw;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The rejection is recorded apart from the error it becomes, so the verdict is read
            // from the account that was rejected rather than reconstructed from the text.
            if (ex is AuthenticationException auth)
            {
                CredentialsRejected = auth;
            }

            // Any other tolerated failure ends the run as a buffer error rather than an exception
            // to the caller.
            _buffer.AddError($"Runner error: {DescribeError(ex)}");
        }
    }

    /// <summary>
    /// The credentials the provider rejected during this run, or <c>null</c> when it was not
    /// rejected.
    /// </summary>
    public AuthenticationException? CredentialsRejected { get; private set; }

    private string DescribeError(Exception ex)
    {
        if (ex is AuthenticationException rejected)
        {
            return DescribeRejection(_context.ModelAccess, rejected.Detail);
        }

        // An ApiException with a Detail gets it appended to its message. Every other exception
        // reports only its message.
        return ex is ApiException apiError && apiError.Detail is { } detail
            ? $"{apiError.Message} {detail}"
            : ex.Message;
    }

    /// <summary>
    /// Words the rejection for the account that will be charged, naming where the credentials
    /// live and how they get there.
    /// </summary>
    ///
    /// <remarks>
    /// The provider's own wording is passed through, because a rejection need not be a revoked
    /// key. Bare status words say nothing more than the rejection itself and are left out.
    /// </remarks>
    internal static string DescribeRejection(ModelAccess access, string? detail)
    {
        // Example: detail "Invalid API key." gives the message "{provider} rejected this run's
        // credentials: Invalid API key. {remedy}". Null, "Unauthorized" or "Forbidden" leave the
        // reason out.
        var reason = detail is null || detail == "Unauthorized" || detail == "Forbidden"
            ? ""
            : $": {detail.TrimEnd('.')}";

        return $"{access.Provider} rejected this run's credentials{reason}. {access.Remedy}";
    }

    private async Task DispatchLifecycleAsync(
        AgentBase agent,
        string target,
        string? plan,
        IReadOnlyList<string>? testFiles,
        CancellationToken cancellationToken
    )
    {
        // A non-empty selection wins over a plan, and a plan over the target path. The target path
        // is then not checked at all.
        if (testFiles is { Count: > 0 })
        {
            await RunSelectionAsync(agent, Rooted(testFiles), cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (plan != null)
        {
            await RunPlanAsync(agent, plan, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var isFile = File.Exists(target);
        if (!isFile && !Directory.Exists(target))
        {
            throw new FileNotFoundException($"Target not found: {target}");
        }

        if (isFile && !TestTree.TestExtensions.Contains(Path.GetExtension(target)))
        {
            throw new ArgumentException(
                $"Unsupported test file type: {Path.GetExtension(target)}. "
                + $"Supported: {string.Join(", ", TestTree.TestExtensions.OrderBy(e => e, StringComparer.Ordinal))}"
            );
        }

        // Under TestsDir the chain starts at TestsDir, so every ancestor's setup and teardown wrap
        // the target. Outside it only the target's own folder applies.
        var startDir = isFile ? Path.GetDirectoryName(target)! : target;
        var testRoot = TestTree.IsWithin(startDir, _context.TestsDir)
            ? Path.GetFullPath(_context.TestsDir)
            : startDir;

        if (isFile)
        {
            await RunSingleTestWithLifecycleAsync(
                    agent,
                    target,
                    testRoot,
                    cancellationToken
                )
                .ConfigureAwait(false);
        }
        else
        {
            await RunFolderWithLifecycleAsync(
                    agent,
                    startDir,
                    testRoot,
                    cancellationToken
                )
                .ConfigureAwait(false);
        }
    }

    private async Task RunSetupAsync(
        AgentBase agent,
        string folder,
        PhaseContext context,
        CancellationToken cancellationToken,
        string? runningAsTest = null
    )
    {
        var setupFile = TestTree.FindSpecialFile(
            folder,
            "setup"
        );
        // When the target itself is this folder's setup or teardown file, it runs as the test and
        // is not also run as a phase. Only the single test path passes runningAsTest.
        if (setupFile == null
            || IsTheTarget(setupFile, runningAsTest))
        {
            return;
        }

        var setupName = TestTree.SanitizeFilename(
            Path.GetFileName(folder) + "_setup"
        );
        await RunLifecyclePhaseAsync(
                agent,
                new LifecyclePhase(
                    Kind: "setup",
                    File: setupFile,
                    ResultName: setupName,
                    Noun: "setup"
                ),
                context,
                Path.GetFileName(folder) + "_setup",
                cancellationToken
            )
            .ConfigureAwait(false);
    }

    private async Task RunTeardownAsync(
        AgentBase agent,
        string folder,
        PhaseContext context,
        CancellationToken cancellationToken,
        string? runningAsTest = null
    )
    {
        var teardownFile = TestTree.FindSpecialFile(
            folder,
            "teardown"
        );
        if (teardownFile == null
            || IsTheTarget(teardownFile, runningAsTest))
        {
            return;
        }

        var teardownName = TestTree.SanitizeFilename(
            Path.GetFileName(folder) + "_teardown"
        );
        await RunLifecyclePhaseAsync(
                agent,
                new LifecyclePhase(
                    Kind: "teardown",
                    File: teardownFile,
                    ResultName: teardownName,
                    Noun: "teardown/cleanup"
                ),
                context,
                Path.GetFileName(folder) + "_teardown",
                cancellationToken
            )
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a setup or teardown phase under the same contract a test runs under: one goal, one
    /// recorded result, and a settled name that belongs to this test alone.
    /// </summary>
    ///
    /// <remarks>
    /// The two are not a special case of the same machinery — they are the same machinery. Each is
    /// one goal, it records one result, and that result is read the moment its goal returns, so it
    /// can never be taken as the enclosing test's own.
    ///
    /// The goal is the file's content and the file is not edited.
    /// </remarks>
    private async Task RunLifecyclePhaseAsync(
        AgentBase agent,
        LifecyclePhase phase,
        PhaseContext context,
        string cachingName,
        CancellationToken cancellationToken
    )
    {
        _buffer.AddPhase(phase.Kind, phase.File);
        // Begin names the result before the goal starts, so anything the agent records during it
        // belongs to this phase and not to a test.
        _results.Begin(phase.ResultName);

        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            await ActAsync(
                    agent,
                    LifecycleGoal(phase.Noun, TestTree.ReadFileContent(phase.File)),
                    context,
                    cachingName,
                    cancellationToken
                )
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            var recorded = _results.Take();
            if (ResultStands(ex, recorded) is (var status, var reason))
            {
                SettlePhase(phase, startedAt, (status, reason));
                return;
            }

            SettleResult(
                TestResultStore.WritePhase,
                phase.ResultName,
                phase.File,
                startedAt,
                recorded is ("BROKEN", _) ? recorded.Value : (
                    "BROKEN", $"The {phase.Noun} could not be completed: {ex.Message}"
                )
            );
            _buffer.AddPhaseEnd(phase.Kind, phase.File, "fail", ex.Message);
            // Rethrown after settling, so the caller treats this level's setup as failed and
            // blocks what is under it.
            throw;
        }

        // With no recorded result a setup or teardown counts as PASSED, unlike a test, which is
        // settled as BROKEN at the same point. A phase that simply ran its steps is taken as done.
        SettlePhase(
            phase,
            startedAt,
            _results.Take()
                ?? ("PASSED", $"The {phase.Noun} completed without recording a result.")
        );
    }

    /// <summary>
    /// Settles a phase's recorded result and decides whether it lets the run continue.
    /// </summary>
    ///
    /// <remarks>
    /// WARNING is a completed phase: it is recorded, but it does not stop what follows, because the
    /// test itself still runs against the device as it stands. Only a failing status stops the
    /// run, which is what a setup or teardown that could not be made good deserves.
    /// </remarks>
    private void SettlePhase(
        LifecyclePhase phase,
        DateTimeOffset startedAt,
        (string Status, string Reason) result
    )
    {
        SettleResult(
            TestResultStore.WritePhase,
            phase.ResultName,
            phase.File,
            startedAt,
            result
        );
        // Only statuses IsFailure accepts stop the run, so PASSED and WARNING are recorded and the
        // run continues. The thrown exception is what callers see as a failed setup.
        if (TestResultStatus.IsFailure(result.Status))
        {
            _buffer.AddPhaseEnd(phase.Kind, phase.File, "fail", result.Reason);
            throw new InvalidOperationException(
                $"The {phase.Noun} recorded {result.Status}: {result.Reason}"
            );
        }

        _buffer.AddPhaseEnd(phase.Kind, phase.File, "pass", null);
    }

    /// <summary>
    /// Words a setup or teardown phase as a goal, so the agent's one obligation and its
    /// boundary are the same one — the recording of the result.
    /// </summary>
    internal static string LifecycleGoal(string noun, string content) =>
        $"Execute the following {noun} steps:\n\n{content}\n\n"
        + $"## Result\nWhen the {noun} is done, call `record_test_result` exactly once:\n"
        + "- PASSED when it completed cleanly.\n"
        + "- WARNING when it completed, but something went wrong that later tests should know about. Describe it in the reason.\n"
        + "- FAILED or BROKEN when it could not be completed. Say why in the reason.\n";

    private async Task RunSingleTestAsync(
        AgentBase agent,
        string testFile,
        PhaseContext context,
        CancellationToken cancellationToken
    )
    {
        var content = TestTree.ReadFileContent(testFile);
        var testName = TestTree.SanitizeFilename(
            Path.GetFileNameWithoutExtension(testFile)
        );
        _buffer.AddPhase("test", testFile);

        // The boundary owns the record. Whatever the agent meant to do, a test that ended without
        // a result is BROKEN, and that is recorded here rather than left open for a test to wait
        // on.
        _results.Begin(testName);

        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            await ActAsync(
                    agent,
                    TestGoal(content),
                    context,
                    testName,
                    cancellationToken
                )
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            var recorded = _results.Take();
            if (ResultStands(ex, recorded) is (var status, var reason))
            {
                SettleResult(
                    TestResultStore.Write,
                    testName,
                    testFile,
                    startedAt,
                    (status, reason)
                );
                // The exception is swallowed here. The recorded verdict stands, the test counts as
                // ended, and the caller goes on to the next test.
                _buffer.AddPhaseEnd("test", testFile, "pass", null);
                return;
            }

            SettleResult(
                TestResultStore.Write,
                testName,
                testFile,
                startedAt,
                recorded is ("BROKEN", _)
                    ? recorded.Value
                    : ("BROKEN", $"The test could not be completed: {DescribeError(ex)}")
            );
            _buffer.AddPhaseEnd("test", testFile, "fail", null);
            // Rethrown only after the BROKEN verdict has been written, so the result exists before
            // the exception leaves the test.
            throw;
        }

        // A test that returned normally but never called record_test_result is settled as BROKEN
        // with MissingResultReason, never as a pass.
        SettleResult(
            TestResultStore.Write,
            testName,
            testFile,
            startedAt,
            _results.Take() ?? ("BROKEN", MissingResultReason)
        );

        // Reaching this point is not a pass and does not claim one — it means the run ended, which
        // is exactly what it records about itself. The verdict is the result above.
        _buffer.AddPhaseEnd("test", testFile, "pass", null);
    }

    /// <summary>
    /// Decides whether the result a run recorded stands when the run then ended in trouble.
    /// </summary>
    ///
    /// <remarks>
    /// Only a report made after the verdict stands. When the agent records the result and then
    /// calls exception_tool, the exception is a botched report — not the test going wrong —
    /// and discarding the verdict because of it would hand a test that really passed a FAILED.
    /// Anything else means the test itself was undone, so the recording of the result changes
    /// nothing.
    /// </remarks>
    private (string Status, string Reason)? ResultStands(
        Exception ex,
        (string Status, string Reason)? recorded
    )
    {
        // Any other exception type, or no recorded result, returns null and the caller treats the
        // test as undone.
        if (ex is not AgentReportedFailureException || recorded is not { } result)
        {
            return null;
        }

        _buffer.AddNotice(
            $"The agent called exception_tool after recording {result.Status} (\"{ex.Message}\"); "
            + "the recorded result stands."
        );
        return recorded;
    }

    /// <summary>
    /// Words a test file as the goal a run executes.
    ///
    /// Internal so a run can be held up against what it was asked to do.
    /// </summary>
    internal static string TestGoal(string testContent) =>
        $"Execute the following test.\n\n## Test\n{testContent}\n\n"
        + "## Instructions\n"
        + "1. Execute each test step in order.\n"
        + "2. After each step, take a screenshot and verify the actual result against the expected result.\n"
        + "3. If a step fails, note the failure and continue with the remaining steps, unless the error-handling rules tell you to abort.\n"
        + "4. When the test is done, call `record_test_result` exactly once with the final status and a short reason.\n"
        + "Do not write a report or save screenshots to files — the report is written separately from this conversation.\n";

    private void SettleResult(
        Action<string, TestVerdict> store,
        string testName,
        string testFile,
        DateTimeOffset startedAt,
        (string Status, string Reason) verdict
    )
    {
        try
        {
            // Version marks the shape of the stored record.
            store(
                _context.AgentWorkspace,
                new TestVerdict(
                    Version: 1,
                    TestName: testName,
                    TestFile: testFile,
                    Status: verdict.Status,
                    Reason: verdict.Reason,
                    StartedAt: startedAt,
                    EndedAt: DateTimeOffset.UtcNow
                )
            );
        }
        catch (Exception ex)
            when (ex is IOException
                || ex is UnauthorizedAccessException)
        {
            _buffer.AddNotice($"Could not save the result of {testName}: {ex.Message}");
        }
    }

    private async Task RunPlanAsync(
        AgentBase agent,
        string plan,
        CancellationToken cancellationToken
    )
    {
        var selection = TestPlan
            .LoadByStem(_context.PlansDir, plan)
            .Expand(_context.ProjectRoot);

        foreach (var missing in selection.MissingEntries)
        {
            _buffer.AddError($"Test plan notice: entry not found — skipped: {missing}");
        }

        // Missing entries only produce errors in the buffer, but a plan that selects nothing fails
        // the run.
        if (selection.TestFiles.Count == 0)
        {
            throw new InvalidOperationException(
                $"Test plan '{plan}' selects no tests. "
                + "Open the plan and pick at least one test."
            );
        }

        await RunSelectionAsync(agent, selection.TestFiles, cancellationToken)
            .ConfigureAwait(false);
    }

    private List<string> Rooted(IReadOnlyList<string> paths) =>
        paths
            .Select(file => Path.IsPathRooted(file)
                ? file
                : Path.Combine(_context.ProjectRoot, file))
            .ToList();

    private async Task RunSelectionAsync(
        AgentBase agent,
        IReadOnlyList<string> testFiles,
        CancellationToken cancellationToken
    )
    {
        var open = new List<OpenLevel>();
        try
        {
            foreach (var testFile in testFiles)
            {
                var dir = Path.GetDirectoryName(testFile)!;
                // Each file gets its own root, so files inside and outside TestsDir can share one
                // selection.
                var testRoot = TestTree.IsWithin(dir, _context.TestsDir)
                    ? Path.GetFullPath(_context.TestsDir)
                    : dir;

                var chain = TestTree.CollectFolderChain(dir, testRoot);
                // Levels shared with the previous test stay open, so a folder's setup runs once
                // for consecutive tests in it. Example: open is [tests, tests/a, tests/a/b] and
                // the next test lives in tests/a/c, so the chain is [tests, tests/a, tests/a/c]
                // and shared is 2. tests/a/b is torn down and tests/a/c is set up. Files of one
                // folder that are not adjacent in the selection reopen that folder.
                var shared = SharedPrefixLength(open, chain);

                await LeaveLevelsBelowAsync(
                        agent, open, keep: shared, cancellationToken
                    )
                    .ConfigureAwait(false);
                await EnterLevelsAsync(agent, open, chain, cancellationToken)
                    .ConfigureAwait(false);

                if (open.Count > 0 && open[^1].SetupFailed)
                {
                    // A blocked test gets its phase events but no SettleResult call, so no verdict
                    // is written for it.
                    _buffer.AddPhase("test", testFile);
                    _buffer.AddPhaseEnd("test", testFile, "blocked", null);
                    continue;
                }

                var context = open.Count > 0
                    ? open[^1].Context
                    : PhaseContext.Empty;
                await RunSingleTestAsync(
                        agent,
                        testFile,
                        context,
                        cancellationToken
                    )
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // On cancellation the remaining teardowns are skipped, since each would start under an
            // already cancelled token. Otherwise every level still open is torn down, including
            // after a test threw.
            if (!cancellationToken.IsCancellationRequested)
            {
                await LeaveLevelsBelowAsync(
                        agent, open, keep: 0, cancellationToken
                    )
                    .ConfigureAwait(false);
            }
        }
    }

    private static int SharedPrefixLength(
        List<OpenLevel> open,
        IReadOnlyList<string> chain
    )
    {
        var shared = 0;
        // Full paths are compared ordinally, so the same folder spelled with different case counts
        // as a different level.
        while (shared < open.Count
            && shared < chain.Count
            && string.Equals(
                Path.GetFullPath(open[shared].Folder),
                Path.GetFullPath(chain[shared]),
                StringComparison.Ordinal
            ))
        {
            shared++;
        }

        return shared;
    }

    /// <summary>
    /// Rules and ui text gathered from each folder on the way down. Extend returns a new value, so
    /// a sibling folder never sees another's additions.
    /// </summary>
    private readonly record struct PhaseContext(
        string Rules,
        string Ui
    )
    {
        public static readonly PhaseContext Empty = new(Rules: "", Ui: "");

        public PhaseContext Extend(string folder)
        {
            var rulesFile = TestTree.FindSpecialFile(folder, "rules");
            var uiFile = TestTree.FindSpecialFile(folder, "ui");
            return new PhaseContext(
                JoinNonEmpty(Rules, rulesFile != null ? TestTree.ReadFileContent(rulesFile) : ""),
                JoinNonEmpty(Ui, uiFile != null ? TestTree.ReadFileContent(uiFile) : "")
            );
        }

        /// <summary>
        /// Empty parts are dropped so no stray separators appear. Example: "" and "b" give "b",
        /// while "a" and "b" give "a\n\nb", outer folder first.
        /// </summary>
        private static string JoinNonEmpty(string a, string b) =>
            string.Join("\n\n", new[] { a, b }.Where(s => !string.IsNullOrEmpty(s)));
    }

    private readonly record struct LifecyclePhase(
        string Kind,
        string File,
        string ResultName,
        string Noun
    );

    /// <summary>
    /// A folder whose setup has been attempted and whose teardown is still owed during a selection
    /// run.
    /// </summary>
    private sealed record OpenLevel(
        string Folder,
        PhaseContext Context,
        bool SetupFailed
    );

    private async Task EnterLevelsAsync(
        AgentBase agent,
        List<OpenLevel> open,
        IReadOnlyList<string> chain,
        CancellationToken cancellationToken
    )
    {
        // Starts at open.Count because the previous call has cut open down to a prefix of chain,
        // so open[i] and chain[i] name the same folder for every i below it.
        for (var depth = open.Count; depth < chain.Count; depth++)
        {
            var parent = open.Count > 0
                ? open[^1]
                : (OpenLevel?)null;
            var context = (parent?.Context ?? PhaseContext.Empty)
                .Extend(chain[depth]);
            // A failed setup is inherited, so deeper levels skip their own setup, and checking
            // only the last open level is enough to know a test is blocked.
            var failed = parent?.SetupFailed ?? false;

            if (!failed)
            {
                try
                {
                    await RunSetupAsync(
                            agent,
                            chain[depth],
                            context,
                            cancellationToken
                        )
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (Boundary.Tolerates(ex))
                {
                    failed = true;
                }
            }

            // A level is pushed even when its setup failed or was skipped, so it is still torn
            // down when left.
            open.Add(new OpenLevel(chain[depth], context, failed));
        }
    }

    private async Task LeaveLevelsBelowAsync(
        AgentBase agent,
        List<OpenLevel> open,
        int keep,
        CancellationToken cancellationToken
    )
    {
        // Deepest level first. A tolerated teardown failure is swallowed so the remaining levels
        // are still left, and the level is removed either way.
        for (var depth = open.Count - 1; depth >= keep; depth--)
        {
            try
            {
                await RunTeardownAsync(
                        agent,
                        open[depth].Folder,
                        open[depth].Context,
                        cancellationToken
                    )
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
            }

            open.RemoveAt(depth);
        }
    }

    private async Task RunSingleTestWithLifecycleAsync(
        AgentBase agent,
        string testFile,
        string testRoot,
        CancellationToken cancellationToken
    )
    {
        var chain = TestTree.CollectFolderChain(
            Path.GetDirectoryName(testFile)!,
            testRoot
        );

        var levels = new List<(string Folder, PhaseContext Context)>();
        var cumulative = PhaseContext.Empty;
        foreach (var folder in chain)
        {
            cumulative = cumulative.Extend(folder);
            levels.Add((folder, cumulative));
        }

        var setupFailed = false;
        foreach (var (folder, context) in levels)
        {
            try
            {
                await RunSetupAsync(
                        agent,
                        folder,
                        context,
                        cancellationToken,
                        runningAsTest: testFile
                    )
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // Deeper setups are not attempted after a failure.
                setupFailed = true;
                break;
            }
        }

        try
        {
            if (setupFailed)
            {
                _buffer.AddPhase("test", testFile);
                _buffer.AddPhaseEnd("test", testFile, "blocked", null);
            }
            else
            {
                await RunSingleTestAsync(
                        agent,
                        testFile,
                        cumulative,
                        cancellationToken
                    )
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Unless the run was cancelled, teardown runs for every level in the chain, innermost
            // first, whether its setup ran, failed or was never reached after the break.
            if (!cancellationToken.IsCancellationRequested)
            {
                foreach (var (folder, context) in Enumerable.Reverse(levels))
                {
                    try
                    {
                        await RunTeardownAsync(
                                agent,
                                folder,
                                context,
                                cancellationToken,
                                runningAsTest: testFile
                            )
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) when (Boundary.Tolerates(ex))
                    {
                    }
                }
            }
        }
    }

    private static bool IsTheTarget(string lifecycleFile, string? runningAsTest)
    {
        return runningAsTest != null
            && string.Equals(
                Path.GetFullPath(lifecycleFile),
                Path.GetFullPath(runningAsTest),
                StringComparison.Ordinal
            );
    }

    private async Task RunFolderAsync(
        AgentBase agent,
        string folder,
        PhaseContext parentContext,
        CancellationToken cancellationToken
    )
    {
        // The folder's rules and ui text is appended after that of its ancestors.
        var context = parentContext.Extend(folder);

        // The setup task starts when this argument is evaluated, and SucceedsAsync only observes
        // it. A failure blocks every test under the folder, subfolders included, but the teardown
        // below still runs.
        try
        {
            if (await SucceedsAsync(RunSetupAsync(agent, folder, context, cancellationToken))
                .ConfigureAwait(false))
            {
                // The folder's own tests run before its subgroups, and each subgroup's setup and
                // teardown nest inside this folder's.
                foreach (var testFile in TestTree.CollectTestFiles(folder))
                {
                    await RunSingleTestAsync(
                            agent,
                            testFile,
                            context,
                            cancellationToken
                        )
                        .ConfigureAwait(false);
                }

                foreach (var subgroup in TestTree.CollectSubgroups(folder))
                {
                    await RunFolderAsync(
                            agent,
                            subgroup,
                            context,
                            cancellationToken
                        )
                        .ConfigureAwait(false);
                }
            }
            else
            {
                BlockTestsUnder(folder);
            }
        }
        finally
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                await SucceedsAsync(RunTeardownAsync(agent, folder, context, cancellationToken))
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Turns a tolerated failure into false. Anything Boundary.Tolerates does not accept still
    /// propagates.
    /// </summary>
    private static async Task<bool> SucceedsAsync(Task phase)
    {
        try
        {
            await phase.ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return false;
        }
    }

    private void BlockTestsUnder(string folder)
    {
        foreach (var testFile in TestTree.CollectTestFiles(folder))
        {
            _buffer.AddPhase("test", testFile);
            _buffer.AddPhaseEnd("test", testFile, "blocked", null);
        }

        foreach (var subgroup in TestTree.CollectSubgroups(folder))
        {
            BlockTestsUnder(subgroup);
        }
    }

    private async Task RunFolderWithLifecycleAsync(
        AgentBase agent,
        string folder,
        string testRoot,
        CancellationToken cancellationToken
    )
    {
        // The chain stops at the folder's parent. The folder's own setup, context and teardown
        // come from RunFolderAsync, so they do not run twice.
        var chain = TestTree.CollectFolderChain(
            Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder))!,
            testRoot
        );

        var levels = new List<(string Folder, PhaseContext Context)>();
        var cumulative = PhaseContext.Empty;
        foreach (var c in chain)
        {
            cumulative = cumulative.Extend(c);
            levels.Add((c, cumulative));
        }

        var setupFailed = false;
        foreach (var (c, ctx) in levels)
        {
            if (!await SucceedsAsync(RunSetupAsync(agent, c, ctx, cancellationToken))
                .ConfigureAwait(false))
            {
                setupFailed = true;
                break;
            }
        }

        try
        {
            if (setupFailed)
            {
                BlockTestsUnder(folder);
            }
            else
            {
                await RunFolderAsync(
                        agent,
                        folder,
                        cumulative,
                        cancellationToken
                    )
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                foreach (var (c, ctx) in Enumerable.Reverse(levels))
                {
                    await SucceedsAsync(RunTeardownAsync(agent, c, ctx, cancellationToken))
                        .ConfigureAwait(false);
                }
            }
        }
    }

    private async Task ActAsync(
        AgentBase agent,
        string goal,
        PhaseContext context,
        string? cachingName,
        CancellationToken cancellationToken
    )
    {
        _buffer.AddUserAct(goal);

        if (_guide != null)
        {
            // The guide sees the current goal, which for a setup or teardown is the phase's goal
            // rather than a test's.
            _guide.CurrentTestDefinition = goal;
        }

        var options = new ActOptions
        {
            System = _prompts.Create(
                context.Ui,
                context.Rules,
                guideEnabled: _guide != null
            ),
            Caching = MakeCachingOptions(cachingName),
            OnMessage = OnMessageAsync,
            OnTruncationSummary = OnTruncationSummaryAsync,
        };

        _buffer.AddSystemPrompt(options.System.ToString());

        var result = await agent.ActAsync(goal, options, cancellationToken)
            .ConfigureAwait(false);
        // Only a connection issue becomes an exception. Any other stop reason returns normally,
        // and the verdict is whatever the agent recorded.
        if (result.StopReason == ActStopReason.ConnectionIssue)
        {
            throw new InvalidOperationException(
                $"The agent failed to complete the goal"
                + (string.IsNullOrEmpty(result.FinalText) ? "." : $": {result.FinalText}")
            );
        }
    }

    private ValueTask<Message> OnMessageAsync(
        Message message,
        Conversation conversation
    )
    {
        _buffer.AddAgentMessage(message);
        return ValueTask.FromResult(message);
    }

    private ValueTask OnTruncationSummaryAsync(
        Message summary,
        CancellationToken _
    )
    {
        _buffer.AddTruncationSummary(summary);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// No caching without a template or without a name. Each test or phase caches under its own
    /// sanitized name, so a folder named login caches its setup under the sanitized login_setup.
    /// </summary>
    private CachingOptions? MakeCachingOptions(string? name)
    {
        if (_cachingTemplate == null || name == null)
        {
            return null;
        }

        var writing = _cachingTemplate.Writing ?? new CacheWritingOptions();
        // `with` makes a copy, so the shared template and its Writing options stay unchanged from
        // one goal to the next.
        return _cachingTemplate with
        {
            Writing = writing with { Filename = TestTree.SanitizeFilename(name) },
        };
    }
}
