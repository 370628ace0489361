using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Run.Headless;

/// <summary>Stops a run from outside: when standard input sends the stop line, or ends.</summary>
internal static class HeadlessRunStop
{
    public const string StopLine = "stop";

    public static Task WhenInputEndsAsync(TextReader input, CancellationTokenSource stopping)
    {
        // LongRunning keeps the blocking ReadLine loop off the shared thread pool.
        // CancellationToken.None makes sure the listener always starts.
        return Task.Factory.StartNew(
            () => Listen(input, stopping),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private static void Listen(TextReader input, CancellationTokenSource stopping)
    {
        try
        {
            // Anything other than the stop line is ignored; the end of input stops the run too.
            while (input.ReadLine() is { } line && !System.String.Equals(line.Trim(), StopLine, System.StringComparison.OrdinalIgnoreCase))
            {
            }
            // Reached on either the stop line (trimmed, any case) or end of input; both cancel the
            // run.
            stopping.Cancel();
        }
        catch (System.Exception exception) when (exception is System.ObjectDisposedException or IOException)
        {
            // The run finished before anything said stop: nothing to cancel.
        }
    }
}
