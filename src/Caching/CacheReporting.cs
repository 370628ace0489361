using Microsoft.Extensions.Logging;
using BridaVan.Reporting;

namespace BridaVan.Caching;

/// <summary>
/// Forwards cache events onto an optional <see cref="IReporter"/> under the <c>Cache</c> role.
/// Always logs through the supplied logger too.
/// </summary>
public static class CacheReporting
{
    /// <summary>The reporter role under which cache events are grouped.</summary>
    public const string ReporterRole = "Cache";

    /// <summary>
    /// Logs the event at <paramref name="level"/> and, when a <paramref name="reporter"/> is provided,
    /// adds it to the reporter under <see cref="ReporterRole"/> (folding the optional <paramref name="detail"/> in).
    /// </summary>
    public static void Report(IReporter? reporter, ILogger logger, string message, LogLevel level = LogLevel.Information, string? detail = null)
    {
        logger.Log(level, "{Message}", message);
        if (detail is { Length: > 0 })
        {
            logger.LogInformation("{Detail}", detail);
        }

        if (reporter is null)
        {
            return;
        }

        try
        {
            // Message and detail are joined by one space into a single reporter entry; an empty
            // detail leaves the message unchanged.
            reporter.AddMessage(ReporterRole, detail is { Length: > 0 } ? $"{message} {detail}" : message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a cancelled run stops; any other reporter failure is
            // only logged at debug level and never reaches the caller.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to forward a cache event to the reporter");
        }
    }

    /// <summary>Logs the event; the callers without a reporter use this form.</summary>
    public static void Report(ILogger logger, string message, LogLevel level = LogLevel.Information, string? detail = null) =>
        Report(null, logger, message, level, detail);
}
