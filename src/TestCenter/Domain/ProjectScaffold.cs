using BridaVan.Operations.Run.Engine.CustomTools;

namespace BridaVan.TestCenter.Domain;

public static class ProjectScaffold
{
    /// <summary>
    /// Every template that still needs user input carries this exact text; IsUnfilledPlaceholder
    /// relies on it, so renaming it means editing all templates.
    /// </summary>
    public const string PlaceholderMarker = "FILL IN";

    public const string ProjectIgnorePath = ".gitignore";

    /// <summary>
    /// Each template appends "\n" after the raw literal, because a C# raw string drops the newline
    /// before its closing quotes; this way every written file ends with a line break.
    /// </summary>
    public const string ProjectIgnore = """
        .env

        .bridavan/
        .bridavan_cache/
        agent_workspace/
        reports/
        """ + "\n";

    const string UiInformation = """
        <!-- Customer/application-specific concepts, navigation and terminology.
             This is where the agent learns YOUR app. Replace the example. -->

        You are operating: FILL IN (application name and a one-line description).

        ## Navigation
        The application has these primary areas: FILL IN, e.g.
        - Dashboard — overview & KPIs
        - Records — data entry & search
        - Settings — account & configuration

        ## State indicators
        FILL IN, e.g. "Login state is shown top-right: a green dot means signed in,
        red means the session expired — sign in again."

        ## Dialogs & quirks
        FILL IN, e.g. "Destructive actions open a centered confirmation dialog that
        must be confirmed or dismissed before continuing."
        """ + "\n";

    /// <summary>
    /// The rules point at utils/status.md; Files, SkeletonFiles and DemoFiles all write both report
    /// files together so that reference always resolves.
    /// </summary>
    const string ReportFormat = """
        Write the test case report in Markdown format. The report is written after the test, from the
        conversation of the agent that executed it.

        ## Report Structure

        ```markdown
        # Test Case Report: {test_case_name}

        **Test Case ID:** {test_case_id}
        **Date:** {execution_date}
        **Status:** PASSED | WARNING | FAILED | SKIPPED | UNCLEAR | BROKEN | BLOCKED

        ## Summary

        Brief description of the test case objective and outcome.

        ## Preconditions

        1. {precondition_1}

        ## Test Steps

        1. **{action}** — Status: **{status}**
           - **Agent Interpretation:** {agent_interpretation}
           - **Expected:** {expected_result}
           - **Actual:** {actual_result}
           - ![Step 1](screenshot_1.png)

        ## Postconditions

        1. {postcondition_1}

        ## Issues

        Describe any issues encountered during execution. If none, write "No issues encountered."

        ## Conclusion

        Final assessment of the test case execution.
        ```

        ## Rules

        - Embed ONE screenshot per step — the one that shows its outcome; a second only as a rare exception. Use markdown image syntax and the file names you are given: `![Step 1](screenshot_3.png)`. Do NOT write the filename as plain text or in backticks — it must be `![...](screenshot_n.png)` so it renders as an image.
        - Mark each step as PASSED, WARNING, FAILED, SKIPPED, UNCLEAR or BROKEN, judged like the test status definitions (`utils/status.md`).
        - The overall status is the one the test recorded; state it as given.
        - Use code blocks for error messages or logs.
        """ + "\n";

    /// <summary>
    /// BLOCKED stays in this list but is excluded from the agent's choices in its own text; the
    /// report format lists it only as an overall status, not as a step status.
    /// </summary>
    const string ReportStatus = """
        Record exactly one of these statuses when a test ends.

        - **PASSED** — every step ran and the expected outcome was observed.
        - **WARNING** — the expected outcome was observed, but something noteworthy went wrong on the way (e.g. a slow response, a minor visual deviation).
        - **FAILED** — the system under test behaved wrongly, and you have the evidence: your action reached the right target, and the system answered wrongly or not at all. A path or an element you could not find is no evidence; that is UNCLEAR.
        - **SKIPPED** — the feature or capability the test needs does not exist on this system, as the device profile or the system's capabilities say. Say what is not available.
        - **UNCLEAR** — you cannot tell whether the system behaved as expected. The last resort: only after you tried the paths the device profile and the test name suggest, made a second attempt, and took a fresh screenshot after waiting. Say what was missing and where you looked.
        - **BROKEN** — the test could not be executed because of an error that is not the system under test (crash, infrastructure or tool failure, exception).
        - **BLOCKED** — never recorded by you: BridaVan sets it for a test the run never finished (a setup it depends on failed, an earlier test broke the run, or the run was stopped).
        """ + "\n";

    const string Rules = """
        # Execution rules for this folder

        <!-- Every test in this folder picks these rules up automatically.
             Tune per-folder behavior here instead of editing the system prompt. -->

        ## Interaction
        - Use the desktop computer to execute these tests.
        - Interact with applications via mouse clicks, keyboard input, and window management.

        ## Error handling
        - If an infrastructure or tool exception occurs (e.g., gRPC error, connection lost, session expired), you MUST record the test result as BROKEN and then call `exception_tool` to abort the execution!
        - If a non-infrastructure exception occurs (e.g., unexpected application error), you MUST mark the testcase as FAILED and abort the execution!

        ## Credentials
        - Never expect credentials in the test text. When a test references "the QA credentials", use the matching secret placeholder from AVAILABLE_SECRETS — the value substitutes at execution time.
        """ + "\n";

    const string Setup = """
        ## Setup Steps

        <!-- Runs BEFORE every test in this folder (outer folders first).
             Put shared preparation here — opening the app, logging in. -->

        1. FILL IN: open the application under test and wait until it is fully visible.
        2. FILL IN: log in if the tests need it — e.g. with a procedure from procedures/
           and the QA username and password secrets (see AVAILABLE_SECRETS).
        3. Verify the start screen has loaded before any test starts.
        """ + "\n";

    const string Teardown = """
        ## Teardown Steps

        <!-- Runs AFTER every test in this folder (innermost first). -->

        1. FILL IN: close the application under test.
        2. Clear any temporary files created during testing.
        """ + "\n";

    public const string NewTestName = "my_first_test.md";

    const string NewTest = """
        # My first test

        <!-- A test is plain language: numbered steps the agent carries out, and what
             must be true at the end. No code, no selectors. Replace the FILL IN parts. -->

        ## Steps
        1. FILL IN: what to do first, e.g. "Open the settings page"
        2. FILL IN: what to check, e.g. "Verify the page shows the signed-in user's name"

        ## Postconditions
        - FILL IN: when the test passes, e.g. "Test passes if the settings were saved"
        """ + "\n";

    public const string ExampleWebTestName = "example_web_test.md";

    const string ExampleWebTest = """
        # BridaVan website · Smoke Test

        <!-- Your first test: plain language, numbered steps, no code and no
             selectors. Describe what a human tester would do and check.
             It runs in the web browser device — just press Run. -->

        ## Steps
        1. Open https://www.bridavan.com in a web browser. On a computer without an open
           browser window, start the default browser. Check all available screens if
           necessary: with more than one display, it may open on another one
        2. Run procedure `dismiss_cookie_banner`
        3. Verify the BridaVan logo is visible at the top of the page
        4. Verify the page has a main navigation with several entries
        5. In the main navigation, click the entry that leads to prices or plans
           (for example "Pricing"; open a menu first if the entry sits in one)
        6. Verify a page about prices or plans has opened

        ## Postconditions
        - Test passes if a page about BridaVan's prices or plans is visible
        """ + "\n";

    const string ExampleUiInformation = """
        <!-- Application-specific concepts, navigation and terminology — where the
             agent learns YOUR app. This example describes the BridaVan website. -->

        You are operating: the BridaVan website (www.bridavan.com) in a web browser.

        ## Navigation
        - The top bar holds the main navigation, for example Docs, Product and Pricing;
          the exact entries and their names change over time, so go by meaning, not by
          an exact label.
        - Some navigation items open a menu instead of a page; pick the entry from the menu.

        ## Dialogs & quirks
        - On a first visit a cookie banner may cover part of the page. Close it with
          the `dismiss_cookie_banner` procedure before you continue.
        """ + "\n";

    const string ExampleRules = """
        # Execution rules for this folder

        <!-- Every test in this folder picks these rules up automatically.
             Tune per-folder behavior here instead of editing the system prompt. -->

        ## Interaction
        - These tests run in a web browser — the web browser device, or a browser
          window on the computer.
        - Stay in the current tab unless a test says otherwise.

        ## Error handling
        - If an infrastructure or tool exception occurs (e.g., the browser cannot start, connection lost), you MUST record the test result as BROKEN and then call `exception_tool` to abort the execution!
        - If the website shows an unexpected error page, you MUST mark the testcase as FAILED and abort the execution!
        """ + "\n";

    const string ExampleTeardown = """
        ## Teardown Steps

        <!-- Runs AFTER every test in this folder (innermost first), also after a
             failed test — the place to leave the machine as you found it. -->

        1. On a computer: close the browser window this test used. This is required —
           the run is finished only once that window is closed.
        2. On the web browser device nothing is left to do: it closes by itself.
        """ + "\n";

    /// <summary>
    /// Its file name must stay "dismiss_cookie_banner.md" to match the procedure name used in
    /// ExampleWebTest and ExampleUiInformation.
    /// </summary>
    const string CookieBannerProcedure = """
        # Dismiss the cookie banner

        <!-- Procedures are functions: write the steps once, call them from any test
             or setup as `dismiss_cookie_banner`. When the banner changes, fix it
             here once — every test picks it up. -->

        1. If a cookie banner or consent dialog is visible, close it with the option
           that allows only the necessary cookies (e.g. "Reject all" or "Only necessary")
        2. If no banner is visible, do nothing
        3. The procedure is successful when no banner covers the page
        """ + "\n";

    /// <summary>
    /// An empty, whitespace-only or still-marked file counts as unfilled. The match is ordinal and
    /// case-sensitive, so "fill in" in lower case is not detected.
    /// </summary>
    public static bool IsUnfilledPlaceholder(string content) =>
        string.IsNullOrWhiteSpace(content) || content.Contains(PlaceholderMarker, StringComparison.Ordinal);

    /// Has anything been created here? Dotfiles are repository housekeeping —
    /// a .git directory alone must never make a folder look like a project.
    public static bool IsEmptyDirectory(string fullPath)
    {
        try
        {
            // Only names not starting with '.' count, so ".git", ".env" or ".gitignore" alone
            // leave the folder empty. A missing folder throws DirectoryNotFoundException, an
            // IOException, and so is reported as not empty.
            return !Directory.EnumerateFileSystemEntries(fullPath)
                .Select(Path.GetFileName)
                .Any(name => name is not null && !name.StartsWith('.'));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Any folder that cannot be read, or a malformed path, is treated as not empty, so
            // callers never scaffold into a place they could not inspect.
            return false;
        }
    }

    /// Recognized entries of a project root; one of them beside the tests
    /// folder is enough to show that the project holds its files.
    static readonly string[] ProjectMarkers = ["bridavan.json", "devices.json", "utils"];

    /// The project's configured tests folder exists. Matching the configured
    /// folder, not a fixed "tests" name, is what lets users rename it.
    public static bool IsProject(string fullPath)
    {
        try
        {
            // The configured path is stored with '/' separators; converting it lets a nested
            // setting such as "qa/tests" resolve on Windows too. Whatever ReadTestsPath returns
            // when no config exists decides whether a bare "tests" folder counts.
            var tests = ProjectConfig.ReadTestsPath(fullPath)
                .Replace('/', Path.DirectorySeparatorChar);

            // Only the tests folder's existence is checked, not its contents, so an empty tests
            // folder already makes the root a project.
            return Directory.Exists(Path.Combine(fullPath, tests));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Unreadable roots or invalid configured paths answer "not a project" instead of
            // throwing to the caller.
            return false;
        }
    }

    /// <summary>
    /// Needs both the configured tests folder and at least one marker from ProjectMarkers. A lone
    /// "tests" folder, as ApplySkeleton creates before any config exists, still counts when utils/
    /// sits beside it.
    /// </summary>
    public static bool HasProjectFiles(string fullPath) =>
        IsProject(fullPath) && ProjectMarkers.Any(marker => Path.Exists(Path.Combine(fullPath, marker)));

    /// <summary>
    /// Writes the full starter set (tests/ conventions, the placeholder test, utils/ report rules,
    /// ignore file). Existing files are kept, so running it on a partly set-up project only adds
    /// what is missing.
    /// </summary>
    public static void Apply(string projectRoot) => Write(projectRoot, Files);

    /// A lean first-time-user project: the report conventions and the ignore
    /// file, plus an empty standard tests folder.
    public static void ApplySkeleton(string projectRoot)
    {
        // Files go first, then the folder. CreateDirectory does nothing when "tests" already
        // exists, so repeated calls are harmless. The name is fixed to "tests" and does not follow
        // a renamed configured folder.
        Write(projectRoot, SkeletonFiles);
        Directory.CreateDirectory(Path.Combine(projectRoot, "tests"));
    }

    /// <summary>
    /// The demo set has no setup.md, so existing tests/setup.md or my_first_test.md from an earlier
    /// Apply are left beside the demo files rather than removed.
    /// </summary>
    public static void ApplyDemo(string projectRoot) => Write(projectRoot, DemoFiles);

    static void Write(string projectRoot, IReadOnlyDictionary<string, string> files)
    {
        // Populate only what is MISSING — an existing file is never overwritten.
        // Teams can commit per-test customizations safely.
        foreach (var (relative, content) in files)
        {
            // Dictionary keys use '/' on every platform; converting to the local separator lets
            // one key table serve Windows and Unix. Example: "utils/status.md" becomes
            // "utils\status.md" on Windows.
            var full = Path.Combine(projectRoot, relative.Replace('/', Path.DirectorySeparatorChar));
            // Creates every intermediate folder first, e.g. "utils/custom_tools" for the tools
            // readme. The key always contains a file name, so the directory part is never null
            // here, even for ".gitignore" at the root.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // The existence check and the write are separate steps, so a file created between them
            // by another process is still overwritten. Within this method, only absent files are
            // written.
            if (!System.IO.File.Exists(full)) System.IO.File.WriteAllText(full, content);
        }
    }

    /// <summary>
    /// An interpolated raw string with "$$" so the single braces in the C# sample are literal text;
    /// only the doubled braces insert AuthoringRules. It is a computed property, so it is evaluated
    /// on each read.
    /// </summary>
    static string ToolsReadme => $$"""
        # Custom agent tools (utils/custom_tools/)

        Drop `.cs` files here — the runner compiles them at run start via Roslyn and
        makes every `public Tool subclass` available to the agent. No build step needed.
        Common usings (System, System.IO, System.Text.Json.Nodes, BridaVan.Tools, ...)
        are injected automatically. NuGet dependencies go at the top of the file as
        `#:package Name@Version` directives.

        ## Quick start

        Copy the template below into a new `.cs` file and fill it in, or manage the
        files from the **Utils → Custom** screen in the app. Ready-made tools (QR
        scanner, shell script, ...) are enabled on the **Utils → Tools** screen —
        they are built into the app and never copied here.

        ```csharp
        public sealed class MyTool : Tool
        {
            public MyTool()
                : base(
                    name: "my_tool",
                    description: "One or two sentences the agent reads to decide when to call this tool.",
                    inputSchema: new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["value"] = new JsonObject
                            {
                                ["type"] = "string",
                                ["description"] = "Example parameter.",
                            },
                        },
                        ["required"] = new JsonArray("value"),
                    })
            {
            }

            public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
            {
                var value = input["value"]?.GetValue<string>() ?? "";
                return ValueTask.FromResult(ToolResult.FromText($"received: {value}"));
            }
        }
        ```

        Tools are recompiled only when their source changes (the compiled assembly is
        cached by source hash). A compile error or a failing `#:package` resolution
        aborts the run, and the error is shown as the run's outcome.

        ## Dependencies

        ```text
        {{CustomToolDependencies.AuthoringRules}}
        ```
        """;

    /// Agent instruction files, keyed by their name within a tests folder,
    /// with their bundled default content.
    public static IReadOnlyDictionary<string, string> TestFiles { get; } =
        new Dictionary<string, string>
        {
            ["ui.md"] = UiInformation,              // agent context: system under test
            ["rules.md"] = Rules,                   // accumulative folder execution rules
            ["setup.md"] = Setup,                   // preparation before tests
            ["teardown.md"] = Teardown,             // cleanup after tests
            [NewTestName] = NewTest,                // the placeholder test
        };

    /// Convention files that define testing, keyed by their name within a
    /// tests folder.
    public static IReadOnlyDictionary<string, string> TestConventionFiles { get; } =
        new Dictionary<string, string>
        {
            ["ui.md"] = UiInformation,
            ["setup.md"] = Setup,
            ["teardown.md"] = Teardown,
            ["rules.md"] = Rules,
        };

    /// <summary>
    /// Keyed by the name inside the custom tools folder. The demo writes the same README under
    /// "utils/custom_tools/".
    /// </summary>
    public static IReadOnlyDictionary<string, string> ToolFiles { get; } =
        new Dictionary<string, string> { ["README.md"] = ToolsReadme };

    /// <summary>
    /// The "tests/" prefix only matches a project whose configured tests path is still the default.
    /// Write never creates or edits the config, so a renamed folder gets a second, separate "tests"
    /// folder.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Files { get; } =
        new Dictionary<string, string>
        {
            // tests/ — the dot-free test root matching the default "tests" config
            ["tests/ui.md"] = UiInformation,
            ["tests/rules.md"] = Rules,
            ["tests/setup.md"] = Setup,
            ["tests/teardown.md"] = Teardown,
            [$"tests/{NewTestName}"] = NewTest,

            // utils/ — shared conventions
            ["utils/format.md"] = ReportFormat,
            ["utils/status.md"] = ReportStatus,

            // repository housekeeping
            [ProjectIgnorePath] = ProjectIgnore,
        };

    /// The lean project: the report conventions below utils/ and the ignore file.
    public static IReadOnlyDictionary<string, string> SkeletonFiles { get; } =
        new Dictionary<string, string>
        {
            ["utils/format.md"] = ReportFormat,
            ["utils/status.md"] = ReportStatus,
            [ProjectIgnorePath] = ProjectIgnore,
        };

    /// The demo project: a web-browser test you can Run right away (no app to
    /// install), plus agent instructions for the site under test.
    public static IReadOnlyDictionary<string, string> DemoFiles { get; } =
        new Dictionary<string, string>
        {
            ["tests/ui.md"] = ExampleUiInformation,
            ["tests/rules.md"] = ExampleRules,

            ["tests/teardown.md"] = ExampleTeardown,
            [$"tests/{ExampleWebTestName}"] = ExampleWebTest,
            ["procedures/dismiss_cookie_banner.md"] = CookieBannerProcedure,

            ["utils/format.md"] = ReportFormat,
            ["utils/status.md"] = ReportStatus,
            ["utils/custom_tools/README.md"] = ToolsReadme,

            [ProjectIgnorePath] = ProjectIgnore,
        };
}
