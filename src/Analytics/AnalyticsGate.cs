using System;
using BridaVan.Shared.Analytics;

namespace BridaVan.Analytics;

/// <summary>
/// Whether an event may be sent.
/// </summary>
public sealed partial class AnalyticsGate
{
    public const string DoNotTrackVariable = "DO_NOT_TRACK";

    private AnalyticsConsentStore consent;
    private AnalyticsInstallationStore installation;
    private bool keyConfigured;
    private Func<string, string?> environment;
    /// <summary>
    /// Volatile because refreshes write it while capture threads read it without a lock.
    /// </summary>
    private volatile bool _granted;
    private Guid? _installationId;

    public AnalyticsGate(
        AnalyticsConsentStore consent,
        AnalyticsInstallationStore installation,
        bool keyConfigured,
        Func<string, string?> environment
    )
    {
        this.consent = consent;
        this.installation = installation;
        this.keyConfigured = keyConfigured;
        this.environment = environment;
    }

    /// <summary>A set <c>DO_NOT_TRACK</c> wins over every consent choice.</summary>
    public bool DoNotTrack => AnalyticsDoNotTrack.IsSet(environment);

    /// <summary>
    /// Whether the prompt may be shown at all.
    /// </summary>
    public bool MayAsk => consent.PromptEnabled && !DoNotTrack;

    /// <summary>
    /// The pseudonymous installation id from the last refresh.
    /// </summary>
    public Guid? InstallationId => _installationId;

    /// <summary>One volatile read, so a send never waits on disk.</summary>
    public bool IsOpen => _granted;
}
