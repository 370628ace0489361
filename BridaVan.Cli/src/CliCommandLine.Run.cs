using System.CommandLine;
using System.CommandLine.Help;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Run.Headless;

namespace BridaVan.Cli;

// Binding results into `RunArgs` / `GlobalArgs`, the flag conflicts, the value parsers and the run's help epilogue.
internal sealed partial class CliCommandLine
{
    // The run command's full help epilogue: the variables section, then the exit codes.
    internal static string RunEpilogue => CliVariables.HelpSection() + "\n\n" + ExitCodes;

    // The generated help action, followed by the epilogue when the help is the run command's. Always exits 0.
    private sealed class ContractHelpAction : SynchronousCommandLineAction
    {
        /// <summary>
        /// The built-in action, which prints the generated help text.
        /// </summary>
        private readonly HelpAction _generated;

        public ContractHelpAction(HelpAction generated)
        {
            _generated = generated;
        }

        public override int Invoke(ParseResult parseResult)
        {
            // Its return is ignored so that help exits 0 whatever the built-in action returns.
            _ = ((SynchronousCommandLineAction)_generated).Invoke(parseResult);

            // Matches by name, so only a subcommand called "run" gets the epilogue.
            if (parseResult.CommandResult.Command.Name == "run")
                parseResult.InvocationConfiguration.Output.WriteLine(RunEpilogue);

            return 0;
        }
    }

    /// <summary>
    /// GlobalArgs is bound after RunArgs; BindGlobal also records InvokedMode as a side effect.
    /// </summary>
    private BridaVan.Run.Headless.RunArgs Bind(ParseResult result)
    {
        var options = BindRun(result);
        options.Global = BindGlobal(result);

        return options;
    }

    private GlobalArgs BindGlobal(ParseResult result)
    {
        var mode = CliModes.Resolve(result.GetValue(_ci), result.GetValue(_interactive),
                                    _environment.Variable("CI"), _environment.InputRedirected, _environment.OutputRedirected);

        // Kept for the host after invocation, for example to format an error it catches.
        InvokedMode = mode;

        // NO_COLOR is read as a variable alongside --no-color; how its value counts is up to
        // CliModes.UseColor.
        var useColor = CliModes.UseColor(mode, result.GetValue(_noColor), _environment.Variable("NO_COLOR"));

        return new GlobalArgs
        {
            Mode = mode,
            Color = useColor,

            // Diagnostics go to stderr, so its own redirection decides their color.
            ErrorColor = useColor && !_environment.ErrorRedirected,
            Verbosity = VerbosityOf(result)
        };
    }

    private Verbosity VerbosityOf(ParseResult result)
    {
        // Quiet wins if both flags were given, though the run handler rejects that pair before it
        // matters.
        if (result.GetValue(_quiet))
            return Verbosity.Quiet;

        return result.GetValue(_verbose) ? Verbosity.Verbose : Verbosity.Normal;
    }

    // `--ci` forces CI mode, `--interactive` interactive: both on has no meaning.
    private string? PresentationFlagConflict(ParseResult result)
    {
        if (result.GetValue(_ci) && result.GetValue(_interactive))
            return "--ci and --interactive exclude each other.";

        // Also a presentation pair, so it is checked here with --ci and --interactive.
        if (result.GetValue(_verbose) && result.GetValue(_quiet))
            return "--verbose and --quiet exclude each other.";

        return null;
    }

    private BridaVan.Run.Headless.RunArgs BindRun(ParseResult result)
    {
        // Paths become absolute here, against the current directory, so later changes of directory
        // do not move them.
        var options = new BridaVan.Run.Headless.RunArgs
        {
            Target = result.GetValue(_target) ?? "tests",
            TargetGiven = result.GetResult(_target)?.Tokens is { Count: > 0 },
            Trigger = BindTrigger(result),
            Plan = result.GetValue(_plan),
            ProjectRoot = Path.GetFullPath(result.GetValue(_project) ?? Directory.GetCurrentDirectory()),
            Output = result.GetValue(_output) is { } output ? Path.GetFullPath(output) : null,
            Reporters = result.GetValue(_reporter) ?? DefaultReporters,
            Device = result.GetValue(_device),
            Surface = result.GetValue(_surface),
            CacheEnabled = result.GetValue(_cache) switch
                           {
                               CacheOn => true,
                               CacheOff => false,
                               _ => null
                           },
            CacheDir = result.GetValue(_cacheDir) is { } cacheDir ? Path.GetFullPath(cacheDir) : null,
            CacheSettings = result.GetValue(_cacheSet) ?? []
        };

        // The model options are set on the same instance after its initializer.
        return BindModel(result, options);
    }

    // `--trigger` makes the command serve triggers instead of running once; without it there are no trigger arguments.
    private TriggerArgs? BindTrigger(ParseResult result)
    {
        if (!result.GetValue(_trigger))
            return null;

        // Types is empty when not given, which the description calls every kind; an explicit empty
        // list is a parse error instead.
        return new TriggerArgs
        {
            Count = result.GetValue(_triggerCount),
            Types = result.GetValue(_triggerType)
                    ?? new HashSet<string>(StringComparer.Ordinal),
            Strategy = QueueStrategies.Parse(result.GetValue(_triggerStrategy))
        };
    }

    // The trigger options need --trigger, and a trigger brings its own device.
    private string? TriggerFlagConflict(ParseResult result, BridaVan.Run.Headless.RunArgs options)
    {
        if (options.Trigger is null)
        {
            // Checked with IsGiven because --trigger-strategy has no default, yet any implicit
            // result must not count as given.
            return IsGiven(result, _triggerCount) || IsGiven(result, _triggerType) || IsGiven(result, _triggerStrategy)
                       ? "--trigger-count, --trigger-type and --trigger-strategy need --trigger."
                       : null;
        }

        if (options.Device is not null || options.Surface is not null)
        {
            return "--trigger excludes --device and --surface: a trigger runs on the devices of its plan, or on its own " +
                   "device profile.";
        }

        // Null count passes: serve until stopped. Zero or a negative number is a usage error.
        return options.Trigger.Count is < 1
                   ? "--trigger-count expects a number of 1 or more."
                   : null;
    }

    private static bool IsGiven(ParseResult result, Option option)
    {
        var found = result.GetResult(option);
        // Implicit marks a result created only from a default value.
        return found is not null && !found.Implicit;
    }

    // `ModelProviderChosen` tells an explicit --model-provider from its default.
    private BridaVan.Run.Headless.RunArgs BindModel(ParseResult result, BridaVan.Run.Headless.RunArgs options)
    {
        options.ModelProvider = result.GetValue(_modelProvider);
        // Implicit false means the option appeared on the command line, even if its value equals
        // the default "bridavan".
        options.ModelProviderChosen = result.GetResult(_modelProvider) is { Implicit: false };
        options.IgnoreAppSettings = result.GetValue(_ignoreAppSettings);
        options.ConfigFile = result.GetValue(_configFile);
        options.ModelId = result.GetValue(_modelId);
        options.ModelEndpoint = result.GetValue(_modelEndpoint);
        options.ModelApiKey = result.GetValue(_modelApiKey);
        options.ModelToken = result.GetValue(_modelToken);
        options.ModelHeaders = result.GetValue(_modelHeaders);
        options.VertexProject = result.GetValue(_vertexProject);
        options.VertexLocation = result.GetValue(_vertexLocation);
        // Stored as an absolute path; FileInfo does not require the file to exist.
        options.VertexCredentials = result.GetValue(_vertexCredentials)?.FullName;

        return options;
    }

    // Cancellation and file errors that escape the run, turned into exit codes.
    private static async Task<int> RunGuardedAsync(Func<BridaVan.Run.Headless.RunArgs, CancellationToken, Task<int>> run,
                                                   BridaVan.Run.Headless.RunArgs options, TextWriter error,
                                                   CancellationToken cancellationToken)
    {
        try
        {
            return await run(options, cancellationToken).ConfigureAwait(false);
        }
        // Ctrl+C is 130.
        catch (OperationCanceledException)
        {
            await error.WriteLineAsync("Run canceled.").ConfigureAwait(false);
            return 130;
        }
        // Unauthorized covers read-only report, step log and recording files.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            await error.WriteLineAsync($"Cannot write the run's files: {exception.Message}").ConfigureAwait(false);
            return 3;
        }
    }

    internal static string? DeviceFlagConflict(BridaVan.Run.Headless.RunArgs options)
    {
        return options.Device is not null && options.Surface is not null
                   ? "--device and --surface exclude each other: a profile already names its kind of device."
                   : null;
    }

    internal static string? ModelFlagConflict(BridaVan.Run.Headless.RunArgs options)
    {
        // Any of these means a bring-your-own-model request; an empty string still counts as
        // given.
        var hasByomFlag = options.ModelEndpoint is not null
                          || options.ModelApiKey is not null
                          || options.ModelToken is not null
                          || options.ModelHeaders is not null;

        // Uses the bound value, so this also fires when --model-provider was left at its default.
        if (options.ModelProvider == "bridavan" && hasByomFlag)
            return "--model-endpoint, --model-api-key, --model-token and --model-headers need --model-provider airgap, anthropic, openai or openai-compatible.";

        var vertexConflict = VertexFlagConflict(options, hasByomFlag);

        if (vertexConflict is not null)
            return vertexConflict;

        return EndpointFlagConflict(options);
    }

    /// <summary>
    /// Runs last, after the bridavan and vertex checks.
    /// </summary>
    private static string? EndpointFlagConflict(BridaVan.Run.Headless.RunArgs options)
    {
        // Named needsAKey, yet it decides whether an endpoint is required: openai-compatible and
        // airgap.
        var needsAKey = options.ModelProvider switch
                        {
                            "openai-compatible" or "airgap" => true,
                            _ => false
                        };

        if (needsAKey && string.IsNullOrWhiteSpace(options.ModelEndpoint))
            return $"--model-provider {options.ModelProvider} needs --model-endpoint.";

        // Airgap also needs an explicit model id; whitespace counts as missing.
        return options.ModelProvider == "airgap" && string.IsNullOrWhiteSpace(options.ModelId)
                   ? "--model-provider airgap needs --model-id: the model your BridaVan AirGap Hosting serves."
                   : null;
    }

    private static string? VertexFlagConflict(BridaVan.Run.Headless.RunArgs options, bool hasByomFlag)
    {
        var isVertex = options.ModelProvider == "vertex";
        // The ?? chain is non-null when any one of the three Vertex options is set.
        var givesVertexFlag = (options.VertexProject ?? options.VertexLocation ?? options.VertexCredentials) is not null;

        if (!isVertex)
        {
            return givesVertexFlag
                       ? "--model-provider-vertex-project, --model-provider-vertex-location and " +
                         "--model-provider-vertex-credentials need --model-provider vertex."
                       : null;
        }

        // Project and location are required for vertex; credentials are not, because Application
        // Default Credentials apply without them.
        if (string.IsNullOrWhiteSpace(options.VertexProject))
            return "--model-provider vertex needs --model-provider-vertex-project.";

        if (string.IsNullOrWhiteSpace(options.VertexLocation))
            return "--model-provider vertex needs --model-provider-vertex-location.";

        return hasByomFlag
                   ? "--model-provider vertex authenticates with Google credentials: use " +
                     "--model-provider-vertex-credentials, not --model-endpoint, --model-api-key, --model-token or " +
                     "--model-headers."
                   : null;
    }

    /// <summary>
    /// An unknown name stops at the first error; names match case-sensitively, so "HTML" is
    /// rejected.
    /// </summary>
    private static IReadOnlySet<string> ParseReporters(ArgumentResult result)
    {
        string[] known = ["html", "md", "junit"];
        var values = new HashSet<string>(StringComparer.Ordinal);

        foreach (var token in result.Tokens)
        foreach (var value in token.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!known.Contains(value, StringComparer.Ordinal))
            {
                result.AddError($"--reporter expects html, md or junit, got '{value}'.");
                return values;
            }

            values.Add(value);
        }

        // Reached with tokens like "," that split into nothing.
        if (values.Count == 0)
            result.AddError("--reporter expects at least one of html, md or junit.");

        return values;
    }

    private static IReadOnlySet<string> ParseTriggerTypes(ArgumentResult result)
    {
        var values = new HashSet<string>(StringComparer.Ordinal);
        var joined = string.Join(", ", TriggerTypes);

        foreach (var value in result.Tokens
                                    .SelectMany(token => token.Value.Split(',', StringSplitOptions.RemoveEmptyEntries
                                                                                | StringSplitOptions.TrimEntries)))
        {
            // Case-sensitive like the reporters; duplicates collapse in the set.
            if (!TriggerTypes.Contains(value, StringComparer.Ordinal))
            {
                result.AddError($"--trigger-type expects {joined}, got '{value}'.");
                return values;
            }

            values.Add(value);
        }

        if (values.Count == 0)
            result.AddError($"--trigger-type expects at least one of {joined}.");

        return values;
    }

    // `name=value`, repeatable: the one option whose value is itself a key/value, so a comma list would split inside it.
    private static IReadOnlyList<KeyValuePair<string, string>> ParseCacheSettings(ArgumentResult result)
    {
        // TryWith overwrites error; its initial value is never shown.
        var error = string.Empty;
        // A scratch CachingConfig used only to validate each name and value; the result handed on
        // is the raw pair list.
        var settings = new CachingConfig();
        var values = new List<KeyValuePair<string, string>>();

        foreach (var token in result.Tokens.Select(token => token.Value))
        {
            var index = token.IndexOf('=', StringComparison.Ordinal);

            // Index 0 rejects "=value" with an empty name; no '=' at all gives -1.
            if (index <= 0)
            {
                result.AddError($"--cache-set expects name=value, got '{token}'.");
                return values;
            }

            var name = token[..index].Trim();
            // Splits at the first '=', so "a=b=c" names "a" with value "b=c".
            var value = token[(index + 1)..].Trim();

            if (!settings.TryWith(name, value, out _, out error))
            {
                result.AddError($"--cache-set: {error}");
                return values;
            }

            // Duplicates are kept in order; later ones come after earlier ones in the list.
            values.Add(new KeyValuePair<string, string>(name, value));
        }

        return values;
    }

    // `k=v,k=v`, header names without regard to case.
    private static IReadOnlyDictionary<string, string>? ParseHeaders(ArgumentResult result)
    {
        // A repeated header name keeps the last value, so "X-Key=1,x-key=2" gives one entry with
        // "2".
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in result.Tokens.SelectMany(token => token.Value.Split(',', StringSplitOptions.RemoveEmptyEntries
                                                                                      | StringSplitOptions.TrimEntries)))
        {
            var index = pair.IndexOf('=', StringComparison.Ordinal);

            if (index <= 0)
            {
                result.AddError($"--model-headers expects name=value pairs, got '{pair}'.");
                // Null, not a partial dictionary, so a broken list never reaches ModelHeaders.
                return null;
            }

            headers[pair[..index].Trim()] = pair[(index + 1)..].Trim();
        }

        return headers;
    }
}
