using BridaVan.Imaging;
using BridaVan.Statistics;

namespace BridaVan.Reporting;

public interface IReporter
{
    // Default lets non-image reporters skip the screenshot fan-out entirely.
    bool WantsImages => true;

    /// <summary>
    /// Callers pass image only when WantsImages is true.
    /// </summary>
    void AddMessage(string role, string content, ImageData? image = null);

    // Default is a no-op so reporters that don't track usage
    // don't have to opt out by hand.
    void AddUsageSummary(UsageSummary summary) { }

    Task GenerateAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Stateless do-nothing reporter. The private constructor makes Instance the only one, and
/// WantsImages is false so screenshots are skipped.
/// </summary>
public sealed class NullReporter : IReporter
{
    public static NullReporter Instance { get; } = new();

    private NullReporter()
    {
    }

    public bool WantsImages => false;

    public void AddMessage(string role, string content, ImageData? image = null)
    {
    }

    public Task GenerateAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
