using System.Threading.Tasks;

namespace BridaVan.Analytics;

/// <summary>The refresh of <see cref="AnalyticsGate"/>.</summary>
public sealed partial class AnalyticsGate
{
    /// <summary>
    /// Reads the consent and the installation id again: the gate opens only with a configured key, no
    /// <c>DO_NOT_TRACK</c>, and a yes to the current wording; only then is an installation id created.
    /// </summary>
    public async Task RefreshAsync()
    {
        await consent.ReloadAsync().ConfigureAwait(false);
        var granted = keyConfigured && !DoNotTrack && await consent.IsGrantedAsync().ConfigureAwait(false);
        _installationId = granted
            ? await installation.EnsureAsync().ConfigureAwait(false)
            : await installation.GetIdAsync().ConfigureAwait(false);
        _granted = granted;
    }
}
