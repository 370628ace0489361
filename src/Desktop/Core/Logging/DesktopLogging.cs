using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BridaVan.Desktop.Core.Logging;

/// <summary>
/// The desktop's own log: one file a day in the logs folder, written by the app's loggers, and by the factory a host
/// keeps to log its start failure before the container exists.
/// </summary>
public static class DesktopLogging
{
    /// <summary>The log file of <paramref name="day"/> in <paramref name="logsDir"/>.</summary>
    public static string FileFor(string logsDir, DateTimeOffset day) => Path.Combine(logsDir, $"bridavan-{day:yyyyMMdd}.log");

    /// <summary>Sends the app's logging to the file of the day, and returns a factory writing to the same file.</summary>
    public static ILoggerFactory AddDesktopLogging(this IServiceCollection services, string logsDir)
    {
        var provider = new FileLoggerProvider(logsDir);
        services.AddLogging(logging => logging.AddProvider(provider));
        return LoggerFactory.Create(logging => logging.AddProvider(provider));
    }

    private sealed class FileLoggerProvider(string logsDir) : ILoggerProvider
    {
        private readonly object _gate = new();

        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        public void Dispose()
        {
        }

        internal void Write(string line)
        {
            lock (_gate)
            {
                try
                {
                    Directory.CreateDirectory(logsDir);
                    File.AppendAllText(FileFor(logsDir, DateTimeOffset.Now), line + Environment.NewLine);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A log that cannot be written must not take the app down.
                }
            }
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            provider.Write($"{DateTimeOffset.Now:O} [{logLevel}] {category}: {formatter(state, exception)}"
                           + (exception is null ? "" : Environment.NewLine + exception));
        }
    }
}
