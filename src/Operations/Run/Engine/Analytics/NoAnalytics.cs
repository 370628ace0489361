namespace BridaVan.Operations.Run.Engine.Analytics;

using BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>The no-op strategy: analytics off — never sends a byte.</summary>
public sealed class NoAnalytics : IDesktopAnalytics {
    /// <summary>
    /// The private constructor leaves Instance as the only way to get one.
    /// </summary>
    private NoAnalytics() {
    }

    /// <summary>Shared instance — nothing to hold, nothing to flush.</summary>
    public static NoAnalytics Instance { get; } = new();

    /// <summary>Discards the event.</summary>
    public void Capture(IDesktopEvent desktopEvent) {
    }

    /// <summary>No-op.</summary>
    public void Identify(string userId, string workspace, EntitlementKind entitlement) {
    }

    /// <summary>No event path exists, so there is nothing to refresh.</summary>
    public Task RefreshAsync() => Task.CompletedTask;

    /// <summary>Nothing was queued, so there is nothing to flush.</summary>
    public Task FlushAsync(TimeSpan limit) => Task.CompletedTask;
}
