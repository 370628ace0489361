using System.Diagnostics;

namespace BridaVan.Operations.Run.Host;

/// <summary>
/// How to start a worker: the program and the arguments before any of the run's own. A worker reads a
/// <see cref="RunOrder"/> from its first input line, writes the run's conversation rows to its output and ends with
/// the run's exit code.
/// </summary>
public sealed record RunnerCommand(string FileName, IReadOnlyList<string> LeadingArguments)
{
    /// <summary>The argument that makes the run host's program a worker.</summary>
    public const string WorkerArgument = "--worker";

    /// <summary>
    /// This process's own program as a worker: the app host when it runs as one, else <c>dotnet</c> with the entry
    /// assembly.
    /// </summary>
    public static RunnerCommand WorkerOfThisProcess()
    {
        var process = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("This process's program is unknown.");
        var entry = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        // Under `dotnet program.dll` the process is the muxer, and the program is its first argument.
        return string.Equals(Path.GetFileNameWithoutExtension(process), "dotnet", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(entry)
            ? new RunnerCommand(process, [entry, WorkerArgument])
            : new RunnerCommand(process, [WorkerArgument]);
    }
}
