using System.Text.Json.Serialization;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Shared.Analytics;

/// <summary>
/// The user's answer, with the wording version it was given against.
/// </summary>
public sealed record AnalyticsConsent(
    bool Granted,
    [property: JsonPropertyName("DecidedAt")] DateTimeOffset AnsweredAt,
    [property: JsonPropertyName("PromptVersion")] int ConsentTextVersion);

/// <summary>
/// Reads and writes the consent through the configuration service.
/// </summary>
public sealed class AnalyticsConsentStore
{
    /// <summary>
    /// Not read by the checks below; IsGrantedAsync and SetAsync compare against
    /// AnalyticsConsentText.Version.
    /// </summary>
    public const int CurrentConsentTextVersion = 2;

    /// <summary>
    /// Configuration key of the switch that lets the first-run consent dialog
    /// appear.
    /// </summary>
    public const string PromptEnabledKey = "Analytics:ConsentPromptEnabled";

    /// <summary>
    /// Parses a resolved configuration value of the switch: case-insensitive
    /// boolean, anything unreadable counts as off.
    /// </summary>
    public static bool IsPromptSwitchOn(string? configured)
        => bool.TryParse(configured, out var on) && on;

    private readonly IConfigService? _config;
    private AnalyticsConsent? _current;
    private bool _loaded;

    public AnalyticsConsentStore(
        IConfigService? config,
        bool promptEnabled,
        Func<string, string?>? environment = null)
    {
        // The switch cannot turn the panel on without a configuration service:
        // no home, no consent to store.
        PromptEnabled = promptEnabled && config is not null;
        DoNotTrack = AnalyticsDoNotTrack.IsSet(environment);
        _config = config;
    }

    /// <summary>The prompt switch is on and a configuration service is present.</summary>
    public bool PromptEnabled { get; }

    /// <summary>DO_NOT_TRACK is set in the environment.</summary>
    public bool DoNotTrack { get; }

    /// <summary>Whether the first-run dialog may be shown at all.</summary>
    public bool MayAsk => PromptEnabled && !DoNotTrack;

    /// <summary>
    /// A configuration document written by a newer build exists: this
    /// machine's stored consent cannot be restored, so the caller stays on the
    /// safe side. Set by the first <see cref="GetAsync"/> that meets it.
    /// </summary>
    public bool StoredByNewerVersion { get; private set; }

    /// <summary>
    /// The stored consent, null when none was (or can be) read. The first load
    /// memoizes; <see cref="ReloadAsync"/> re-reads. Load failures surface as
    /// "not stored".
    /// </summary>
    public async Task<AnalyticsConsent?> GetAsync()
    {
        // Without a configuration service nothing is loaded and _loaded stays false, so every call
        // returns the in-memory value, which stays null.
        if (!_loaded && _config is not null)
        {
            try
            {
                var resolved = await _config.LoadAsync();
                _current = ConsentOf(resolved.Value.Get<AnalyticsConfig>());
            }
            catch (ConfigDocumentNewerException)
            {
                // Only this machine's stored consent is unreadable. The
                // first-run dialog must not pretend it was never asked.
                StoredByNewerVersion = true;
                _current = null;
            }
            catch (ConfigException)
            {
                // A stream this build cannot read: stored consent reads as
                // absent.
                _current = null;
            }

            // Set after either outcome, so a failed load is also cached until ReloadAsync.
            _loaded = true;
        }

        return _current;
    }

    /// <summary>Re-reads from the configuration service (for example after another build changed it).</summary>
    public Task<AnalyticsConsent?> ReloadAsync()
    {
        // Clearing the flag forces GetAsync to hit the configuration service again.
        _loaded = false;
        return GetAsync();
    }

    /// <summary>
    /// A consent counts as stored only when the decision is known and both its timestamp and
    /// wording version are present; any gap reads as not stored.
    /// </summary>
    private static AnalyticsConsent? ConsentOf(AnalyticsConfig? config)
        => config is { Consent: not ConsentDecision.Undecided }
           && config.AnsweredAt is { } answeredAt
           && config.ConsentTextVersion is { } version
            ? new AnalyticsConsent(config.Consent == ConsentDecision.Granted, answeredAt, version)
            : null;

    /// <summary>
    /// Whether analytics may be sent right now: the stored consent is a yes
    /// given against the wording in force now.
    /// </summary>
    public async Task<bool> IsGrantedAsync()
    {
        var consent = await GetAsync();
        // A yes given against an older wording version reads as not granted, so a changed prompt
        // has to be answered again.
        return consent is { Granted: true, ConsentTextVersion: AnalyticsConsentText.Version };
    }

    /// <summary>
    /// Records the user's answer against the current wording. Write failures
    /// propagate: the caller (the dialog) must not believe an answer was
    /// recorded when it was not.
    /// </summary>
    public async Task SetAsync(bool granted)
    {
        // Loads first so that StoredByNewerVersion is known before anything is written.
        await GetAsync();

        // Nothing to write to, or a configuration written by a newer build
        // that must not be overwritten.
        if (_config is null || StoredByNewerVersion)
            return;

        var decision = granted ? ConsentDecision.Granted : ConsentDecision.Denied;

        // Only when the answer repeats an older-wording answer is the section unset first, so the
        // write below is a real change that stamps a fresh time and version.
        var stored = _config.Get<AnalyticsConfig>();
        if (stored is not null
            && stored.Consent == decision
            && stored.ConsentTextVersion != AnalyticsConsentText.Version)
        {
            // The same answer given against an older wording is removed first.
            await _config.UnsetAsync<AnalyticsConfig>();
        }

        // AnsweredAt and ConsentTextVersion are cleared here; the stored result is read back from
        // change.Value rather than built locally.
        var change = await _config.ChangeAsync<AnalyticsConfig>(c => c with
        {
            Consent = decision,
            AnsweredAt = null,           // new answer, new timestamp + wording
            ConsentTextVersion = null,
        });

        // The cache is updated from what was actually stored, and no reload follows.
        _current = ConsentOf(change.Value);
        _loaded = true;
    }
}
