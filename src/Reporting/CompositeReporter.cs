using BridaVan.Imaging;
using BridaVan.Statistics;
using Microsoft.Extensions.Logging;

namespace BridaVan.Reporting;

public sealed class CompositeReporter : IReporter
{
    private readonly List<IReporter> _active;
    private readonly ILogger _logger;

    public CompositeReporter(IEnumerable<IReporter> reporters, ILogger? logger = null)
    {
        _active = reporters.ToList();
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// Recomputed on every call, so once every image-wanting reporter has been removed this turns
    /// false.
    /// </summary>
    public bool WantsImages => _active.Any(r => r.WantsImages);

    public void AddMessage(string role, string content, ImageData? image = null)
    {
        // Walks backwards so that RemoveAt on a failing reporter doesn't shift the next unvisited
        // one past the loop.
        for (var i = _active.Count - 1; i >= 0; i--) {
            try {
                _active[i].AddMessage(role, content, image);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) {
                _logger.LogError(ex, "Reporter {Reporter} failed and was disabled", _active[i].GetType().Name);
                // Removal is permanent, so this reporter gets no further messages and is never
                // asked to generate.
                _active.RemoveAt(i);
            }
        }
    }

    public void AddUsageSummary(UsageSummary summary)
    {
        // Walks backwards and disables a failing reporter, as AddMessage does.
        for (var i = _active.Count - 1; i >= 0; i--) {
            try {
                _active[i].AddUsageSummary(summary);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) {
                _logger.LogError(ex, "Reporter {Reporter} failed and was disabled", _active[i].GetType().Name);
                _active.RemoveAt(i);
            }
        }
    }

    public async Task GenerateAsync(CancellationToken cancellationToken = default)
    {
        // A failure here is only logged. The reporter stays in the list and the remaining ones
        // still generate.
        foreach (var reporter in _active) {
            try {
                await reporter.GenerateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) {
                _logger.LogError(ex, "Reporter {Reporter} failed to generate", reporter.GetType().Name);
            }
        }
    }
}
