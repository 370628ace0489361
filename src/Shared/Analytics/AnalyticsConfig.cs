using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Shared.Analytics;

/// <summary>
/// Telemetry consent.
/// </summary>
[ConfigKey("analytics")]
[Scopes(PersistenceScope.Global, PersistenceScope.Machine, Default = PersistenceScope.Global)]
public sealed record AnalyticsConfig : IConfigPart<BridaVanConfig>
{
    /// <summary>Whether BridaVan may receive usage data from this machine: undecided, granted or denied.</summary>
    [Description("Whether BridaVan may receive usage data from this machine: undecided, granted or denied.")]
    [AppliesAfterRestart]
    [Explicit]
    public ConsentDecision Consent { get; init; }

    /// <summary>When the consent prompt was answered, with a grant or a denial.</summary>
    [Description("When the consent prompt was answered, with a grant or a denial.")]
    [Editable(false)]
    public DateTimeOffset? AnsweredAt { get; init; }

    /// <summary>The version of the consent text that was answered; a newer text asks again.</summary>
    [Description("The version of the consent text that was answered; a newer text asks again.")]
    [Editable(false)]
    public int? ConsentTextVersion { get; init; }

    /// <inheritdoc />
    public IBridaVanConfig AfterChangeFrom(IBridaVanConfig previous, DateTimeOffset now) => Consent switch
    {
        ConsentDecision.Undecided => this with { AnsweredAt = null, ConsentTextVersion = null },
        var _ when previous is AnalyticsConfig { AnsweredAt: not null } p => Consent != p.Consent
            || (Consent != ConsentDecision.Denied && p.ConsentTextVersion != 2)
            ? this with { AnsweredAt = now, ConsentTextVersion = 2 }
            : this with { AnsweredAt = p.AnsweredAt, ConsentTextVersion = p.ConsentTextVersion },
        _ when AnsweredAt is not null && ConsentTextVersion is not null => this,
        _ => this with { AnsweredAt = now, ConsentTextVersion = 2 },
    };
}
