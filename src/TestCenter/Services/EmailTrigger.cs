namespace BridaVan.TestCenter.Services;

using BridaVan.Operations.Run.Engine.Integrations.Email;
using global::BridaVan.Persistence;

/// <summary>
/// Starts a profile session whenever a mail matching the rule arrives on an email integration. It only starts: it never
/// replies, stores an attachment or writes back to the mailbox.
/// </summary>
/// <remarks>
/// Polled rather than held open, for the same reason <see cref="FileWatchTrigger"/> is.
///
/// The first poll after the trigger is primed starts nothing. It records every message already in the mailbox as handled, so
/// only mail that arrives after that moment can start a session.
/// </remarks>
public sealed record EmailTrigger : Trigger
{
    /// <summary>
    /// How many handled message ids are kept. The cap bounds what an unbounded mailbox persists.
    /// </summary>
    public const int HandledIdCap = 200;
    /// <summary>
    /// The mailbox every poll reads. References the integration rather than carrying the connection details.
    /// </summary>
    public string IntegrationId
    {
        get;
        init;
    } = "";
    /// <summary>
    /// What qualifies a message.
    /// </summary>
    public EmailMatchRule Match
    {
        get;
        init;
    } = EmailMatchRule.Empty;
    /// <summary>
    /// Whether the first poll has already seeded <see cref="HandledMessageIds"/>. While clear, the next poll starts nothing and
    /// only records what the mailbox holds.
    /// </summary>
    public bool Primed
    {
        get;
        init;
    }
    /// <summary>
    /// Dedup keys of messages already seen, capped at <see cref="HandledIdCap"/>. A message is not handled again while its key
    /// is here. Empty until the first poll runs.
    /// </summary>
    public IReadOnlyList<string> HandledMessageIds
    {
        get;
        init;
    } = [];
/// <summary>Turning the trigger back on reprimes it, so mail that arrived while it was off starts nothing.</summary>
public override Trigger WithEnabled(bool enabled) => enabled && !Enabled ? Reprimed() with { Enabled = true } : this with { Enabled = enabled };
/// <summary>A copy whose next poll seeds again, forgetting the messages seen so far.</summary>
public EmailTrigger Reprimed() => this with { Primed = false, HandledMessageIds = [] };
/// <summary>A copy naming another mailbox, rule and profile.</summary>
/// <remarks>
/// Moving to another mailbox reprimes the copy, since the handled ids belong to the old one.
/// </remarks>
public EmailTrigger Retargeted(string integrationId, EmailMatchRule match, string profileId)
{
    var next = this with { IntegrationId = integrationId, Match = match, ProfileId = profileId };
    // Ordinal comparison, so a mailbox id differing only by case counts as another mailbox and
    // reprimes.
    return string.Equals(integrationId, IntegrationId, StringComparison.Ordinal) ? next : next.Reprimed();
}
/// <summary>
/// Decide what a fetch means, and return the trigger describing what was seen.
/// </summary>
/// <remarks>
/// The inbox is reversed before it is read, and the matching messages are passed on in that order.
///
/// Every message of the fetch is recorded as handled, whether or not it matched the rule. The decision reports a change
/// whenever the fetch held a message not seen before.
/// </remarks>
public EmailPollDecision Evaluate(IReadOnlyList<EmailMessage> inbox)
{
    // Reversed so the newest-last order the fetch is assumed to hold becomes the order matches are
    // passed on in; the capped id list also keeps the tail of this order.
    var arriving = inbox.Reverse().ToList();
    var keys = arriving.Select(static m => m.DedupKey).ToList();
    if (!Primed)
    {
        // The seeding poll reports a change even when the mailbox is empty, so the primed state is
        // persisted and the next poll can start sessions.
        return new EmailPollDecision([], this with { Primed = true, HandledMessageIds = Cap(keys) }, true);
    }
    var handled = new HashSet<string>(HandledMessageIds, StringComparer.Ordinal);
    var fresh = arriving.Where(m => !handled.Contains(m.DedupKey)).ToList();
    var matches = fresh.Where(m => Match.Matches(m)).ToList();
    var ids = new List<string>();
    // Old ids come first and new keys after, with duplicates dropped by first sighting, so
    // trimming from the front forgets the oldest handled messages.
    ids.AddRange(HandledMessageIds.Concat(keys).Distinct(StringComparer.Ordinal));
    var kept = Cap(ids);
    // Only unseen messages count as a change, so a poll that sees nothing new leaves nothing to
    // persist.
    return new EmailPollDecision(matches, this with { HandledMessageIds = kept }, fresh.Count > 0);
}
/// <summary>
/// Keeps the last 200 ids: 250 ids drop the first 50. A message whose id has been trimmed and is
/// still in the inbox would be treated as unseen again.
/// </summary>
private static IReadOnlyList<string> Cap(IReadOnlyList<string> ids) =>
    ids.Count > HandledIdCap ? [.. ids.Skip(ids.Count - HandledIdCap)] : ids;
}
