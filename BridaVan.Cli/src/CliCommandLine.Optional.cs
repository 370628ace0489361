using System.CommandLine;
using System.CommandLine.Invocation;
using BridaVan.Run.Headless;

namespace BridaVan.Cli;

// `login`, `logout`, `status`, `config`, `configure` and `mcp`: the optional commands, plus their handler bindings.
internal sealed partial class CliCommandLine
{
    private void AddOptionalCommands(AccountHandlers? account, ConfigHandlers? config,
                                     Func<TextWriter, CancellationToken, Task<int>>? mcp)
    {
        if (account is not null)
            AddAccountCommands(account);

        if (config is not null)
            AddConfigCommands(config);

        if (mcp is not null)
            AddMcpCommand(mcp);
    }

    // `bridavan mcp`, a command of the root like `run`.
    private void AddMcpCommand(Func<TextWriter, CancellationToken, Task<int>> mcp)
    {
        // The handler gets only the error writer; the description says stdin and stdout carry MCP.
        var command = new Command("mcp", "Serve BridaVan to an AI agent over MCP on stdin and stdout (BridaVan MCP). Its client starts it; turn " +
                                         "it on in BridaVan Desktop → Settings → CLI & MCP.");

        // No options are bound, so the recursive presentation flags parse but are ignored.
        command.SetAction((result, cancellationToken) => mcp(result.InvocationConfiguration.Error, cancellationToken));
        _root.Subcommands.Add(command);
    }

    private void AddAccountCommands(AccountHandlers account)
    {
        var loginCommand = new Command("login", "Sign the CLI in with your BridaVan account, in the browser or with " +
                                                "--use-device-code. BRIDAVAN_WORKSPACE_ID and BRIDAVAN_TOKEN still win when set.")
        {
            _workspace,
            _useDeviceCode
        };

        // The presentation flags are bound per command, so --ci or --quiet work on login as on
        // run.
        loginCommand.SetAction((result, cancellationToken) => account.Login(new LoginArgs(result.GetValue(_workspace),
                                                                                          result.GetValue(_useDeviceCode),
                                                                                          BindGlobal(result)),
                                                                            cancellationToken));

        var logoutCommand = new Command("logout", "Sign the CLI out: revoke its sign-in at BridaVan and delete it on this machine.");

        logoutCommand.SetAction((result, cancellationToken)
            => account.Logout(new LogoutArgs(BindGlobal(result)), cancellationToken));

        _root.Subcommands.Add(loginCommand);
        _root.Subcommands.Add(logoutCommand);

        // Without a status handler there is no status command.
        if (account.Status is { } status)
        {
            var statusCommand = new Command("status", "Show what bridavan run uses on this machine: credentials, model, settings.")
            {
                _ignoreAppSettings
            };

            // Status reads the current directory; it has no --project option.
            statusCommand.SetAction((result, cancellationToken) => status(
                                        new StatusArgs(Directory.GetCurrentDirectory(), result.GetValue(_ignoreAppSettings),
                                                       BindGlobal(result)),
                                        cancellationToken));

            _root.Subcommands.Add(statusCommand);
        }
    }

    private void AddConfigCommands(ConfigHandlers config)
    {
        var getCommand = new Command("get", "Print a setting's value; --json adds its source; --scope reads one scope. " +
                                            "Exits 1 when it has none.")
        {
            _configKey,
            _json,
            _scope,
            _configFile,
            _configProject
        };

        // The key argument has default arity one, so the parser guarantees it and the ! holds.
        getCommand.SetAction((result, cancellationToken)
            => RunConfig(config, result, ConfigVerb.Get, [result.GetValue(_configKey)!], cancellationToken));

        var setCommand = new Command("set", "Set one or several settings together. A secret is never an argument.")
        {
            _configPairs,
            _stdin,
            _yes,
            _scope,
            _configFile,
            _configProject
        };

        // Pairs reach the handler unchecked; matching keys to values and a secret's missing value
        // are left to it.
        setCommand.SetAction((result, cancellationToken)
            => RunConfig(config, result, ConfigVerb.Set, result.GetValue(_configPairs) ?? [], cancellationToken));

        var unsetCommand = new Command("unset", "Remove settings, so their default applies again.")
        {
            _configKeys,
            _scope,
            _configFile,
            _configProject
        };

        unsetCommand.SetAction((result, cancellationToken)
            => RunConfig(config, result, ConfigVerb.Unset, result.GetValue(_configKeys) ?? [], cancellationToken));

        var listCommand = new Command("list", "Show every setting with its value and where it comes from; " +
                                              "--scope shows one scope's.")
        {
            _json,
            _scope,
            _configFile,
            _configProject
        };

        listCommand.SetAction((result, cancellationToken)
            => RunConfig(config, result, ConfigVerb.List, [], cancellationToken));

        var configCommand = new Command("config", "Read and write BridaVan's settings: this machine's, shared with BridaVan Desktop, and " +
                                                  "the project's.")
        {
            getCommand,
            setCommand,
            unsetCommand,
            listCommand
        };

        var configureCommand = new Command("configure", "Set up this machine step by step: account, model, proxy, AgentOS Controller.");
        configureCommand.SetAction((result, cancellationToken) => config.Configure(
                                       new ConfigureArgs(Directory.GetCurrentDirectory(), BindGlobal(result)), cancellationToken));

        _root.Subcommands.Add(configCommand);
        _root.Subcommands.Add(configureCommand);
    }

    // A write has nowhere to go in a lone file; read verbs accept it as an extra layer.
    private async Task<int> RunConfig(ConfigHandlers config, ParseResult result, ConfigVerb verb,
                                      IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        // Only set and unset are refused; get and list take --config as an extra layer.
        if (IsWriteVerb(verb) && result.GetValue(_configFile) is not null)
        {
            await result.InvocationConfiguration.Error
                        .WriteLineAsync("--config lays a file over what get and list read, and is read only: set and unset write " +
                                        "to a store.")
                        .ConfigureAwait(false);

            return 2;
        }

        return await ExecuteConfig(config, result, verb, arguments, cancellationToken).ConfigureAwait(false);
    }

    private Task<int> ExecuteConfig(ConfigHandlers config, ParseResult result, ConfigVerb verb,
                                    IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        return config.Config(new ConfigArgs(verb, arguments, BindGlobal(result))
                             {
                                 Json = result.GetValue(_json),
                                 Stdin = result.GetValue(_stdin),
                                 Yes = result.GetValue(_yes),
                                 ProjectRoot = Path.GetFullPath(result.GetValue(_configProject) ?? Directory.GetCurrentDirectory()),
                                 Scope = CliScopes.Parse(result.GetValue(_scope)),
                                 ConfigFile = result.GetValue(_configFile)
                             },
                             cancellationToken);
    }

    private static bool IsWriteVerb(ConfigVerb verb)
    {
        return verb is ConfigVerb.Set or ConfigVerb.Unset;
    }
}
