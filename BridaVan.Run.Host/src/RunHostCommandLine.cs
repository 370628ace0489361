using System.CommandLine;

namespace BridaVan.Run.Host;

/// <summary>
/// The command line of the run host. One executable, three modes: <c>--worker</c> runs
/// a single run, <c>--login</c> signs in for background runs, and without either
/// argument the host itself is started.
/// </summary>
internal sealed class RunHostCommandLine {

  /// <summary>
  /// The argument that turns the host into the login helper.
  /// </summary>
  public const string LoginArgument = "--login";

  private readonly Option<bool> _worker = new Option<bool>("--worker") {
    Description = "Run the one run the host writes to this process's input, then end."
  };

  private readonly Option<bool> _login = new Option<bool>(LoginArgument) {
    Description = "Sign in for background runs. The sign-in is the one `bridavan login` stores."
  };

  private readonly Option<bool> _idleEnd = new Option<bool>("--idle-end") {
    Description = "End after a while without a run. bridavan mcp starts the host so.",
    Hidden = true,
  };

  private readonly Option<double?> _triggerInterval = new Option<double?>("--trigger-interval") {
    Description = "How often the triggers are checked, in seconds. For tests.",
    Hidden = true,
  };

  private readonly RootCommand _root;

  public RunHostCommandLine(
    Func<TimeSpan?, bool, CancellationToken, Task<int>> host,
    Func<CancellationToken, Task<int>> worker,
    Func<CancellationToken, Task<int>> login) {
    _root = new RootCommand("The run service of BridaVan Desktop: fires the triggers of the projects switched on for background runs.");
    _root.Add(_worker);
    _root.Add(_login);
    _root.Add(_triggerInterval);
    _root.Add(_idleEnd);
    _root.SetAction(async (result, cancellationToken) => {
      // Both flags together is a usage error, reported like a parse error with exit code 2;
      // checking first keeps worker from silently winning.
      if (result.GetValue(_worker) && result.GetValue(_login)) {
        await result.InvocationConfiguration.Error
          .WriteLineAsync($"{_worker.Name} and {LoginArgument} exclude each other.")
          .ConfigureAwait(false);
        return 2;
      }
      if (result.GetValue(_worker)) {
        return await worker(cancellationToken).ConfigureAwait(false);
      }
      if (result.GetValue(_login)) {
        return await login(cancellationToken).ConfigureAwait(false);
      }
      // The interval stays null when the option is absent so the host picks its own default; a
      // value like 0.5 becomes a half-second TimeSpan.
      return await host(result.GetValue(_triggerInterval) is { } ti ? TimeSpan.FromSeconds(ti) : null, result.GetValue(_idleEnd), cancellationToken)
        .ConfigureAwait(false);
    });
  }

  /// <summary>
  /// Runs the root command with the given streams. Parse errors are written to
  /// <paramref name="error" /> and return <c>2</c>.
  /// </summary>
  public async Task<int> InvokeAsync(string[] args, TextWriter output, TextWriter error, CancellationToken cancellationToken) {
    ParseResult result = _root.Parse(args);
    // A parse error still yields a result whose action is the error handler; catching it here
    // keeps the exit code at 2 and writes only the messages, instead of letting the library print
    // its own help output.
    if (result.Action is System.CommandLine.Invocation.ParseErrorAction) {
      foreach (var parseError in result.Errors) {
        await error.WriteLineAsync(parseError.Message).ConfigureAwait(false);
      }
      return 2;
    }
    var configuration = new InvocationConfiguration {
      Output = output,
      Error = error,
      ProcessTerminationTimeout = null,
      EnableDefaultExceptionHandler = false,
    };
    return await result.InvokeAsync(configuration, cancellationToken).ConfigureAwait(false);
  }

}
