namespace BridaVan.Cli;

using BridaVan.Configuration;
using BridaVan.Run.Headless;

/// <summary>The account surface's verbs wired to their commands: login, logout and, where wired, status.</summary>
internal sealed record AccountHandlers(
    Func<LoginArgs, CancellationToken, Task<int>> Login,
    Func<LogoutArgs, CancellationToken, Task<int>> Logout,
    Func<StatusArgs, CancellationToken, Task<int>>? Status = null);

/// <summary><c>bridavan configure</c>: the config surface's guided flow run for the given project root.</summary>
internal static class ConfigureCommand
{
    /// <summary>
    /// Configure carries no operands, and only the project root and global options pass through.
    /// </summary>
    public static Task<int> ExecuteAsync(ConfigureArgs args, CancellationToken cancellationToken) => ConfigCommand.ExecuteAsync(
        new(ConfigVerb.Configure, [], args.Global) { ProjectRoot = args.ProjectRoot }, cancellationToken);
}

/// <summary>The config surface's verbs wired to their commands: <c>config</c> itself and the guided
/// <c>configure</c>.</summary>
internal sealed record ConfigHandlers(
    Func<ConfigArgs, CancellationToken, Task<int>> Config,
    Func<ConfigureArgs, CancellationToken, Task<int>> Configure);

/// <summary>The guided flow's inputs: the project root it runs for and the global options.</summary>
internal sealed record ConfigureArgs(string ProjectRoot, GlobalArgs Global);

/// <summary><c>bridavan config</c>'s verbs: <c>get</c>/<c>list</c> read the settings, <c>set</c>/<c>unset</c>
/// edit them, and <c>configure</c> is the guided flow, signing in first. Exit 3 on a system that keeps no
/// settings and on a configuration error.</summary>
internal static class ConfigCommand
{
    public static async Task<int> ExecuteAsync(ConfigArgs args, CancellationToken cancellationToken)
    {
        var global = args.Global;
        var console = global.Console(Console.Out, Console.Error);

        // Settings are kept on Windows and macOS only; elsewhere the environment variables are the answer.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            console.Error("BridaVan keeps this machine's settings on Windows and macOS only. On this " + "system, set them as environment variables: 'bridavan run --help' names them.");
            return 3;
        }

        // Unlike CliEnvironment.Current, this reads the process environment directly, both here
        // and in the guided flow's re-read.
        Func<string, string?> variable = Environment.GetEnvironmentVariable;

        var (project, reserved) = ProjectOf(args.ProjectRoot);
        var loginStore = CliAccount.Store();
        var settings = CliAppSettings.Find(AppContext.BaseDirectory, variable);
        CliConfiguration configuration;
        try
        {
            var configLayer = CliConfigFile.Load(args.ConfigFile);
            // Only set, unset and configure open the configuration for writing; get and list read
            // it as is.
            configuration = await CliConfiguration.ReadAsync(false, variable, loginStore, reserved, configLayer,
                Writes(args.Verb)).ConfigureAwait(false);
            configuration.ReportSeed(console);

            if (project is not null)
            {
                // Migrations are reported only when the root holds a bridavan.json; otherwise
                // there is no project to migrate.
                await CliConfig.ReportProjectMigrationsAsync(project, console).ConfigureAwait(false);
            }
        }
        catch (CliConfigException thrown)
        {
            console.Error(thrown.Message);
            return 3;
        }
        // The proxy is applied after the try block, so a configuration error exits 3 before any
        // proxy is set.
        await configuration.ApplyProxyAsync().ConfigureAwait(false);

        // Without a login store there is no workspace, and the config works on local settings
        // only.
        var config = new CliConfig(configuration, loginStore is null ? null : new CliWorkspace(loginStore,
            settings.WorkspaceEndpoint), null) { ProjectRoot = project };
        var io = new CliConfigIo(global.Mode == CliMode.Interactive, Console.In,
            CliSecretPrompt.Console(Console.Out), Console.In.ReadToEndAsync);
        var verbs = new ConfigVerbs(config, console, Console.Out, io);

        // Get reads Arguments[0] without a length check, so a get verb must always arrive with at
        // least one operand; any verb other than Get, List, Set and Unset runs the guided flow.
        return args.Verb switch
        {
            ConfigVerb.Get => await verbs.GetAsync(args.Arguments[0], args.Json, args.Scope).ConfigureAwait(false),
            ConfigVerb.List => await verbs.ListAsync(args.Json, args.Scope).ConfigureAwait(false),
            ConfigVerb.Set => await verbs.SetAsync(args.Arguments, args.Stdin, args.Yes, args.Scope,
                cancellationToken).ConfigureAwait(false),
            ConfigVerb.Unset => await verbs.UnsetAsync(args.Arguments, args.Scope, cancellationToken)
                .ConfigureAwait(false),
            _ => await new CliConfigure(config, verbs, console, io,
                new CliConfigureContext(loginStore,
                    ct => LoginCommand.ExecuteAsync(new LoginArgs(null, false, global), ct),
                    async () => (await CliConfiguration.ReadAsync(false, variable, loginStore, null, null, false).ConfigureAwait(false)).Entitlement,
                    TimeProvider.System)).RunAsync(cancellationToken).ConfigureAwait(false),
        };
    }

    private static bool Writes(ConfigVerb verb) => verb is not (ConfigVerb.Get or ConfigVerb.List);

    /// <summary>The project in context: a root without an bridavan.json has none and reserves no key; otherwise
    /// the keys its .env file holds are reserved.</summary>
    private static (string? Project, IReadOnlySet<string> Reserved) ProjectOf(string root)
    {
        // The project is recognised by bridavan.json alone; a .env file without one reserves
        // nothing.
        if (!File.Exists(Path.Combine(root, "bridavan.json")))
        {
            return (null, new HashSet<string>());
        }

        // Keys held in the project's .env are reserved, and this set goes to the configuration
        // read.
        return (root, DotEnvFile.Load(Path.Combine(root, ".env")));
    }
}
