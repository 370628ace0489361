using BridaVan.Cli;
using BridaVan.Run.Headless;
using Xunit;

namespace BridaVan.Tests.Cli;

/// <summary>The CLI's command line (046), driven through its own classes with handlers that record what they got.</summary>
public sealed class CliCommandLineTests
{
    /// <summary>
    /// Every variable lookup yields null, so the process environment cannot change what is parsed.
    /// </summary>
    private static readonly CliEnvironment Terminal = new(false, false, _ => null);

    private RunArgs? _run;
    private StatusArgs? _status;

    /// <summary>
    /// The handlers only record their arguments; config keeps the real ConfigCommand so its
    /// platform refusal is exercised.
    /// </summary>
    private CliCommandLine CommandLine() => new(
        (options, _) => { _run = options; return Task.FromResult(0); },
        Terminal,
        new AccountHandlers((_, _) => Task.FromResult(0), (_, _) => Task.FromResult(0), (args, _) => { _status = args; return Task.FromResult(0); }),
        new ConfigHandlers(ConfigCommand.ExecuteAsync, (_, _) => Task.FromResult(0)),
        (_, _) => Task.FromResult(0));

    private async Task<(int Exit, string Output, string Error)> InvokeAsync(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var exit = await CommandLine().InvokeAsync(args, output, error, CancellationToken.None);
        return (exit, output.ToString(), error.ToString());
    }

    [Fact]
    public async Task Help_names_every_command_and_the_run_help_its_exit_codes()
    {
        var (exit, output, _) = await InvokeAsync("--help");
        Assert.Equal(0, exit);
        foreach (var command in new[] { "run", "login", "logout", "status", "config", "configure", "mcp" })
            Assert.Contains(command, output);

        var run = await InvokeAsync("run", "--help");
        Assert.Equal(0, run.Exit);
        Assert.Contains("130  Cancelled (Ctrl+C)", run.Output);
        // Asking for help must never reach the run handler.
        Assert.Null(_run);
    }

    [Fact]
    public async Task Run_binds_its_options_and_the_presentation_mode()
    {
        var project = Path.GetTempPath();
        // Reporters arrive comma-separated and end up as a set; --ci sets the mode and -q the
        // verbosity.
        var (exit, _, _) = await InvokeAsync("run", "smoke", "--project", project, "--reporter", "junit,md", "--ci", "-q");

        Assert.Equal(0, exit);
        Assert.NotNull(_run);
        Assert.Equal("smoke", _run!.Target);
        Assert.True(_run.TargetGiven);
        // The project path is stored in full form.
        Assert.Equal(Path.GetFullPath(project), _run.ProjectRoot);
        Assert.Equal(new HashSet<string> { "junit", "md" }, _run.Reporters);
        Assert.Equal(CliMode.Ci, _run.Global.Mode);
        Assert.Equal(Verbosity.Quiet, _run.Global.Verbosity);
    }

    [Fact]
    public async Task A_usage_error_exits_2_without_running()
    {
        // Conflicting flags are a usage error (2) and name both flags.
        var conflict = await InvokeAsync("run", "--ci", "--interactive");
        Assert.Equal(2, conflict.Exit);
        Assert.Contains("--ci and --interactive exclude each other.", conflict.Error);

        // An unknown option is also 2, and points to the run help.
        var unknown = await InvokeAsync("run", "--plna", "x");
        Assert.Equal(2, unknown.Exit);
        Assert.Contains("Run 'bridavan run --help' for the options.", unknown.Error);
        Assert.Null(_run);
    }

    [Fact]
    public async Task Status_goes_to_its_handler_with_the_current_directory()
    {
        // Without --project the status handler gets the current directory.
        var (exit, _, _) = await InvokeAsync("status", "--ignore-app-settings");
        Assert.Equal(0, exit);
        Assert.Equal(Directory.GetCurrentDirectory(), _status!.ProjectRoot);
        Assert.True(_status.IgnoreAppSettings);
    }

    [Fact]
    public async Task Config_refuses_off_Windows_and_macOS_with_3()
    {
        // On Windows and macOS config would really run, so the exit 3 is only checked elsewhere.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            return;
        var (exit, _, _) = await InvokeAsync("config", "list");
        Assert.Equal(3, exit);
    }
}
