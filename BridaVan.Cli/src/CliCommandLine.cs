using System.CommandLine;
using System.CommandLine.Help;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Globalization;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Run.Headless;

namespace BridaVan.Cli;

// The command line: the run command and the optional account, config and mcp commands, their options and the binding of
// what was parsed.
internal sealed partial class CliCommandLine
{
    /// <summary>
    /// The hint follows every flag conflict the run handler reports, which exits 2 like a parse
    /// error.
    /// </summary>
    private const string RunHelpHint = "Run 'bridavan run --help' for the options.";

    /// <summary>
    /// The two values --cache accepts; BindRun maps them to true and false, and their absence to
    /// null so the project's caching.json decides.
    /// </summary>
    private const string CacheOn = "on";
    private const string CacheOff = "off";

    // Trigger kinds `--trigger-type` accepts.
    private static readonly string[] TriggerTypes = ["clock", "email", "files"];

    // The reporters when --reporter is not given.
    private static readonly IReadOnlySet<string> DefaultReporters = new HashSet<string>(StringComparer.Ordinal) { "html", "md" };

    // The exit codes, as the run's help lists them.
    private const string ExitCodes = "Exit codes:\n" +
                                     "  0    Nothing failed and nothing needs attention (warnings and skipped tests allowed).\n" +
                                     "  1    At least one test FAILED: a defect of the system under test.\n" +
                                     "  2    Usage error: an unknown option, a missing or bad value.\n" +
                                     "  3    Environment or configuration error: missing or rejected credentials, project,\n" +
                                     "       target, plan, custom-tool compile, a device that cannot be reached.\n" +
                                     "  4    No tests ran: the selection was empty.\n" +
                                     "  5    Nothing failed, but a test or setup is not conclusive (UNCLEAR, BROKEN,\n" +
                                     "       BLOCKED), or the run broke off. Check the bench.\n" +
                                     "  130  Cancelled (Ctrl+C). The results written so far are kept.\n" +
                                     "\n" +
                                     "With --trigger these are the codes of the command, not of one run. After\n" +
                                     "--trigger-count runs: 0 when each ended with 0, else 1. No enabled trigger to\n" +
                                     "serve: 3. Stopped: 130. A run's own result never ends the command.";

    /// <summary>
    /// A factory rather than a field so the scope option is built once per instance in the
    /// constructor; get, set, unset and list all share that one instance.
    /// </summary>
    private static Option<string> CliScopeOption() =>
        new Option<string>("--scope")
        {
            Description = "Where to write, or for get and list the one scope to read: user (your own, shared with BridaVan " +
                          "Desktop), project (bridavan.json, shared through git) or project-local (.bridavan/config.json, this " +
                          "computer only). [default: where the value comes from now, else the setting's own default]"
        }.AcceptOnlyFromAmong(CliScopes.Names.ToArray());

    /// <summary>
    /// Options are kept as fields because Bind, BindGlobal and the config handlers read their
    /// values back from the ParseResult by instance.
    /// </summary>
    private readonly Argument<string> _target;
    private readonly Option<string> _plan;
    private readonly Option<bool> _useDeviceCode;
    private readonly Option<string> _project;
    private readonly Option<string> _output;
    private readonly Option<IReadOnlySet<string>> _reporter;
    private readonly Option<string> _device;
    private readonly Option<string> _surface;
    private readonly Option<bool> _trigger;
    private readonly Option<int?> _triggerCount;
    private readonly Option<IReadOnlySet<string>> _triggerType;
    private readonly Option<string> _triggerStrategy;
    private readonly Option<string> _cache;
    private readonly Option<string> _cacheDir;
    private readonly Option<IReadOnlyList<KeyValuePair<string, string>>> _cacheSet;
    private readonly Option<string> _modelProvider;
    private readonly Option<string> _modelId;
    private readonly Option<string> _modelEndpoint;
    private readonly Option<string> _modelApiKey;
    private readonly Option<string> _modelToken;
    private readonly Option<IReadOnlyDictionary<string, string>> _modelHeaders;
    private readonly Option<string> _vertexProject;
    private readonly Option<string> _vertexLocation;
    private readonly Option<FileInfo> _vertexCredentials;
    /// <summary>
    /// Shared by run and status: one option instance added to both commands.
    /// </summary>
    private readonly Option<bool> _ignoreAppSettings;
    /// <summary>
    /// Shared by run and every config verb; set and unset reject it in RunConfig.
    /// </summary>
    private readonly Option<string> _configFile;
    private readonly Argument<string> _configKey;
    private readonly Argument<string[]> _configPairs;
    private readonly Argument<string[]> _configKeys;
    private readonly Option<bool> _json;
    private readonly Option<bool> _stdin;
    private readonly Option<bool> _yes;
    private readonly Option<string> _configProject;
    private readonly Option<string> _scope;
    private readonly Option<string> _workspace;
    private readonly Option<bool> _ci;
    private readonly Option<bool> _interactive;
    private readonly Option<bool> _noColor;
    private readonly Option<bool> _verbose;
    private readonly Option<bool> _quiet;
    private readonly Command _root;
    private readonly CliEnvironment _environment;

    // The mode the invocation ran in.
    public CliMode? InvokedMode { get; private set; }

    // The mode without --ci or --interactive: decided by the CI variable and the redirected streams.
    public CliMode DefaultMode => CliModes.Resolve(forceCi: false, forceInteractive: false, _environment.Variable("CI"),
                                                   _environment.InputRedirected, _environment.OutputRedirected);

    /// <summary>
    /// Only run is mandatory; account, config and mcp commands exist only when their handlers are
    /// passed, so a host can offer a smaller command set.
    /// </summary>
    public CliCommandLine(Func<RunArgs, CancellationToken, Task<int>> run, CliEnvironment? environment = null,
                          AccountHandlers? account = null, ConfigHandlers? config = null,
                          Func<TextWriter, CancellationToken, Task<int>>? mcp = null)
    {
        // Zero or one token with a default, so a bare "bridavan run" targets the tests folder;
        // BindRun tells a typed target from this default by its tokens.
        _target = new Argument<string>("target")
                  {
                      Description = "Test folder or single test file, relative to --project.",
                      DefaultValueFactory = _ => "tests",
                      Arity = ArgumentArity.ZeroOrOne
                  };

        // An argument of arity zero-or-one swallows any stray token, including a misspelled flag
        // such as "--plna"; rejecting a leading dash turns that into a usage error instead of a
        // missing test folder.
        _target.Validators.Add(result =>
        {
            // Without it an unknown option would be taken as the target.
            var value = result.GetValueOrDefault<string>();
            // Null is the absent case; an empty string passes and reaches the run as the target.
            if (value is not null && value.StartsWith('-'))
                result.AddError($"Unknown option '{value}'.");
        });

        _plan = new Option<string>("--plan")
                {
                    Description = "Test plan from <project>/plans/<name>.yaml.",
                    HelpName = "name"
                };

        // Added only to login, though declared with the run options.
        _useDeviceCode = new Option<bool>("--use-device-code")
                         {
                             Description = "Sign in with a code you confirm on any device, e.g. over SSH. " +
                                           "bridavan login does so by itself where no browser can open."
                         };

        _project = new Option<string>("--project")
                   {
                       Description = "The BridaVan project root. [default: current directory]",
                       HelpName = "dir"
                   };

        _output = new Option<string>("--output")
                  {
                      Description = "Results directory: the run report, summary_report.md, the run's history files. " +
                                    "[default: <project>/agent_workspace/<local timestamp>, as BridaVan Desktop names its runs]",
                      HelpName = "dir"
                  };

        // The custom parser splits commas, so "--reporter html,junit" and two separate --reporter
        // tokens give the same set.
        _reporter = new Option<IReadOnlySet<string>>("--reporter")
                    {
                        Description = "Reports to name on the console, comma-separated: html, md, junit. The results directory " +
                                      "always holds report.html and summary_report.md, as BridaVan Desktop writes them; junit adds " +
                                      "<output>/junit.xml. [default: html,md]",
                        HelpName = "list",
                        CustomParser = ParseReporters
                    };

        _device = new Option<string>("--device")
                  {
                      Description = "Device profile from <project>/devices.json, by id or by a unique name. " +
                                    "[default: the plan's device, or the only profile]",
                      HelpName = "profile"
                  };

        _surface = new Option<string>("--surface")
                   {
                       Description = "Ad-hoc run without a profile, on the defaults of this kind of device."
                   }
                   .AcceptOnlyFromAmong("agent-os", "web", "android", "ios");

        _trigger = new Option<bool>("--trigger")
                   {
                       Description = "Trigger mode: wait for the project's triggers and run on each firing, instead of running now. " +
                                     "Serves the enabled triggers of --plan, else of the tests at or under <target>, else of the whole project. " +
                                     "A run never ends the command: --trigger-count or Ctrl+C does."
                   };

        _triggerCount = new Option<int?>("--trigger-count")
                        {
                            Description = "With --trigger: end the command after this many triggered runs. " +
                                          "[default: serve until stopped]",
                            HelpName = "n"
                        };

        _triggerType = new Option<IReadOnlySet<string>>("--trigger-type")
                       {
                           Description = $"With --trigger: serve only these kinds of trigger, comma-separated: " +
                                         $"{string.Join(", ", TriggerTypes)}. [default: every kind]",
                           HelpName = "list",
                           CustomParser = ParseTriggerTypes
                       };

        _triggerStrategy = new Option<string>("--trigger-strategy")
                           {
                               Description = "With --trigger: what a firing does while a run is active. queue runs it " +
                                             "afterwards, cancel-running stops the active run for it, cancel-queued drops " +
                                             "the runs that wait. [default: queue]"
                           }
                           .AcceptOnlyFromAmong(QueueStrategies.Names.ToArray());

        _cache = new Option<string>("--cache")
                 {
                     Description = "Turn trajectory caching on or off for this run. [default: the project's utils/caching.json, else off]"
                 }
                 .AcceptOnlyFromAmong(CacheOn, CacheOff);

        _cacheDir = new Option<string>("--cache-dir")
                    {
                        Description = "Folder of the recorded trajectories. [default: <project>/.bridavan_cache]",
                        HelpName = "dir"
                    };

        // One value per token with OneOrMore arity: "--cache-set a=1 --cache-set b=2" gives two
        // entries, and a value holding a comma stays whole.
        _cacheSet = new Option<IReadOnlyList<KeyValuePair<string, string>>>("--cache-set")
                    {
                        Description = $"One caching setting for this run, repeatable, named as in utils/caching.json: " +
                                      $"{string.Join(", ", CachingConfig.SettingNames)}.",
                        HelpName = "name=value",
                        CustomParser = ParseCacheSettings,
                        Arity = ArgumentArity.OneOrMore,
                        AllowMultipleArgumentsPerToken = false
                    };

        // The default keeps ModelProvider non-null; ModelProviderChosen records whether the user
        // typed it, so the run can still prefer the Desktop model when it was not given.
        _modelProvider = new Option<string>("--model-provider")
                         {
                             Description = "Model provider: bridavan (BridaVan Inference), airgap (BridaVan AirGap), your own anthropic, " +
                                           "openai, openai-compatible or vertex. Without it, BridaVan Desktop's model on this machine, " +
                                           "else bridavan.",
                             DefaultValueFactory = _ => "bridavan"
                         }
                         .AcceptOnlyFromAmong(RunArgs.ModelProviders.ToArray());

        _modelId = new Option<string>("--model-id")
                   {
                       Description = "Model to use. With the BridaVan provider it selects the hosted model.",
                       HelpName = "id"
                   };

        _modelEndpoint = new Option<string>("--model-endpoint")
                         {
                             Description = "Endpoint URL (required for openai-compatible).",
                             HelpName = "url"
                         };

        _modelApiKey = new Option<string>("--model-api-key")
                       {
                           Description = "API key; sent as x-api-key or Authorization, per provider.",
                           HelpName = "key"
                       };

        _modelToken = new Option<string>("--model-token")
                      {
                          Description = "Bearer token, e.g. an OAuth access token (Entra, gateways).",
                          HelpName = "token"
                      };

        // Values are secrets, so the parser's errors echo the offending pair only when it lacks
        // '='; a well-formed pair is never printed.
        _modelHeaders = new Option<IReadOnlyDictionary<string, string>>("--model-headers")
                        {
                            // Help the user place their secrets into shell vars to not leak them.
                            Description = "Authentication headers, sent instead of --model-api-key and --model-token. Pass secrets " +
                                          "from the environment, e.g. --model-token \"$TOKEN\".",
                            HelpName = "k=v,..",
                            CustomParser = ParseHeaders
                        };

        // Every Vertex value is an option of its own.
        _vertexProject = new Option<string>("--model-provider-vertex-project")
                         {
                             Description = "Vertex AI: the Google Cloud project with the model enabled (--model-provider vertex).",
                             HelpName = "id"
                         };

        _vertexLocation = new Option<string>("--model-provider-vertex-location")
                          {
                              Description = "Vertex AI: the location, such as global, us or eu. It decides where requests are processed.",
                              HelpName = "location"
                          };

        _vertexCredentials = new Option<FileInfo>("--model-provider-vertex-credentials")
                             {
                                 Description = "Vertex AI: a service-account key or user login (JSON). Without it, Google's Application " +
                                               "Default Credentials: GOOGLE_APPLICATION_CREDENTIALS, then gcloud's login.",
                                 HelpName = "file"
                             };

        _ignoreAppSettings = new Option<bool>("--ignore-app-settings")
                             {
                                 Description = "Ignore what BridaVan Desktop stores on this machine (model, secrets, proxy, controller path), " +
                                               "as on a CI runner. The CLI's own settings and credentials still apply. Also " +
                                               "BRIDAVAN_IGNORE_APP_SETTINGS=1."
                             };

        _configFile = new Option<string>("--config")
                      {
                          Description = "A configuration file (JSON: the settings as bridavan.json's \"config\" holds them, or a whole " +
                                        "bridavan.json) laid over the stored settings: it wins over this user's and the project's; .env, " +
                                        "a variable and a flag still win over it. Read only, never stored."
                      };

        _configKey = new Argument<string>("key")
                     {
                         Description = "A setting's key, such as network.proxy.mode. 'bridavan config list' shows them."
                     };

        _configPairs = new Argument<string[]>("pairs")
                       {
                           Description = "Key and value pairs: <key> <value> [<key> <value> ...]. A secret's key goes without a value: " +
                                         "the CLI asks for it without showing it, or reads it with --stdin.",
                           Arity = ArgumentArity.OneOrMore
                       };

        _configKeys = new Argument<string[]>("keys")
                      {
                          Description = "The keys whose default applies again.",
                          Arity = ArgumentArity.OneOrMore
                      };

        _json = new Option<bool>("--json")
                {
                    Description = "Print { key, value, source, secret, used } as JSON, secrets masked."
                };

        _stdin = new Option<bool>("--stdin")
                 {
                     Description = "Read the secret of the command from standard input, e.g. a pipe."
                 };

        // config set --yes: agree to the consent without the prompt.
        _yes = new Option<bool>("--yes")
               {
                   Description = "Agree to the analytics consent text without a prompt (analytics.consent granted)."
               };

        // A separate --project instance for the config commands, with its own description; run
        // keeps _project.
        _configProject = new Option<string>("--project")
                         {
                             Description = "The BridaVan project whose bridavan.json and .bridavan/config.json count too. [default: current directory]",
                             HelpName = "dir"
                         };

        _scope = CliScopeOption();

        _workspace = new Option<string>("--workspace")
                     {
                         Description = "The workspace to sign in to, by name or id, when the account has several.",
                         HelpName = "name"
                     };

        // The presentation flags, recursive so that every command takes them.
        _ci = new Option<bool>("--ci")
              {
                  Description = "Force CI mode: plain output, never a prompt.",
                  Recursive = true
              };

        _interactive = new Option<bool>("--interactive")
                       {
                           Description = "Force interactive mode.",
                           Recursive = true
                       };

        _noColor = new Option<bool>("--no-color")
                   {
                       Description = "Disable colored output.",
                       Recursive = true
                   };

        _verbose = new Option<bool>("--verbose", "-v")
                   {
                       Description = "More output: also the agent's messages.",
                       Recursive = true
                   };

        _quiet = new Option<bool>("--quiet", "-q")
                 {
                     Description = "Errors only.",
                     Recursive = true
                 };

        // Set before any handler can run, because BindGlobal and DefaultMode read it.
        _environment = environment ?? CliEnvironment.Current;

        var runCommand = new Command("run", "Run tests from an BridaVan project (authored in BridaVan Desktop).")
        {
            _target,
            _plan,
            _project,
            _output,
            _reporter,
            _device,
            _surface,
            _trigger,
            _triggerCount,
            _triggerType,
            _triggerStrategy,
            _cache,
            _cacheDir,
            _cacheSet,
            _modelProvider,
            _modelId,
            _modelEndpoint,
            _modelApiKey,
            _modelToken,
            _modelHeaders,
            _vertexProject,
            _vertexLocation,
            _vertexCredentials,
            _ignoreAppSettings,
            _configFile
        };

        // Exit 2 here matches the parse-error path in InvokeAsync, so all usage errors share one
        // code.
        runCommand.SetAction(async (result, cancellationToken) =>
        {
            // Binding comes first because the device, trigger and model checks read the bound
            // RunArgs, not the raw tokens.
            var options = Bind(result);

            // Checking here runs before anything else in the handler, and never needs the network.
            var blocked = PresentationFlagConflict(result)
                          ?? DeviceFlagConflict(options)
                          ?? TriggerFlagConflict(result, options)
                          ?? ModelFlagConflict(options);

            // Only the first conflict in the ?? chain is reported; the order is presentation,
            // device, trigger, model.
            if (blocked is not null)
            {
                var error = result.InvocationConfiguration.Error;
                await error.WriteLineAsync(blocked).ConfigureAwait(false);
                await error.WriteLineAsync(RunHelpHint).ConfigureAwait(false);
                return 2;
            }

            // Cancellation and file errors become 130 and 3; other exceptions propagate, since the
            // default exception handler is off.
            return await RunGuardedAsync(run, options, result.InvocationConfiguration.Error, cancellationToken)
                       .ConfigureAwait(false);
        });

        // The generated help, with the run command's epilogue added.
        var help = new HelpOption { Description = "Show help." };

        // Wraps the built-in action so the run command's help also prints the variables and exit
        // codes; the cast requires the default help action to be a HelpAction.
        help.Action = new ContractHelpAction((HelpAction)help.Action!);

        _root = new Command("bridavan", "Run BridaVan tests headlessly, from a terminal or any CI runner.")
        {
            runCommand
        };

        // Optional commands are added after run, so they follow it in the root's help.
        AddOptionalCommands(account, config, mcp);

        _root.Options.Add(help);
        _root.Options.Add(new VersionOption { Description = "Print the CLI version." });
        // Adding a recursive option to the root makes it valid on every subcommand, including the
        // optional ones added above.
        _root.Options.Add(_ci);
        _root.Options.Add(_interactive);
        _root.Options.Add(_noColor);
        _root.Options.Add(_verbose);
        _root.Options.Add(_quiet);
    }

    public async Task<int> InvokeAsync(string[] args, TextWriter output, TextWriter error,
                                       CancellationToken cancellationToken)
    {
        // System.CommandLine's built-in messages are localized to the system language. The CLI is English everywhere, so
        // parsing and every handler run on the invariant culture.
        var previousCulture = CultureInfo.CurrentUICulture;
        // UI culture only; CurrentCulture is left as is.
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

        try
        {
            // Parsing happens inside the try so any culture-dependent parse message is produced in
            // invariant English too.
            var result = _root.Parse(args);

            // Parse errors are printed here, not by the library, so the message and exit code 2
            // follow the CLI's own format.
            if (result.Action is ParseErrorAction)
            {
                foreach (var parseError in result.Errors)
                    await error.WriteLineAsync(parseError.Message).ConfigureAwait(false);

                // Points at the help of the command that failed to parse.
                var context = result.CommandResult.Command == _root ? "bridavan" : "bridavan " + result.CommandResult.Command.Name;

                await error.WriteLineAsync($"Run '{context} --help' for the options.").ConfigureAwait(false);
                return 2;
            }

            // Output and error are the caller's writers. No termination timeout: cancellation reaches the handler and it
            // ends itself. EnableDefaultExceptionHandler off: a throwing handler propagates to the caller.
            var invocation = new InvocationConfiguration
            {
                Output = output,
                Error = error,
                ProcessTerminationTimeout = null,
                EnableDefaultExceptionHandler = false
            };

            // Handlers return the exit code directly; help returns 0 through ContractHelpAction.
            return await result.InvokeAsync(invocation, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Restored even when a handler throws, since the culture is process-wide for this
            // thread.
            CultureInfo.CurrentUICulture = previousCulture;
        }
    }
}
