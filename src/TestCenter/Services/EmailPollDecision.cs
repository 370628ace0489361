using BridaVan.Operations.Run.Engine.Integrations.Email;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// The outcome of polling a mailbox trigger once: the messages to fire a run for (each becomes that run's trigger
/// detail) and the trigger with its last-seen UIDVALIDITY/UID advanced so they aren't re-fired next poll.
/// </summary>
public sealed record EmailPollDecision(IReadOnlyList<EmailMessage> ToFire, EmailTrigger Next, bool Changed);
