using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

public sealed partial class EmailTriggerPoller
{
	/// <summary>The poller as the app registers it: the mail accounts' passwords come from the project's secrets, when
	/// there are any.</summary>
	public EmailTriggerPoller(ProjectTriggers binder, TriggerFirer firer, ISecretStore? secrets = null)
		: this(binder, firer, secrets is null ? NoSecretsAsync : secrets.GetAllAsync)
	{
	}

	/// <summary>
	/// Reads the trigger's mailbox, claims the messages it has not seen (the first poll only learns what is there) and
	/// fires one run per message that matches, the message's sender and subject as the run's detail.
	/// </summary>
	private async Task PollOneAsync(EmailTrigger trigger, (IEmailIntegrations mailboxes, IReadOnlyList<string> notices) bundle,
		string projectRoot)
	{
		if (bundle.mailboxes.Get(trigger.IntegrationId) is not { } mailbox)
		{
			await firer.RecordIfChangedAsync(trigger, $"skipped — the mailbox '{trigger.IntegrationId}' is not connected");
			return;
		}

		var decision = trigger.Evaluate(await mailbox.ReadRecentAsync(EmailReadWindow));
		if (!decision.Changed) return;
		// Claiming the messages first means a poll that loses the claim fires nothing.
		if (!await firer.CommitAsync(trigger, decision.Next)) return;
		foreach (var message in decision.ToFire)
		{
			firer.Log($"[Triggers] Firing email {decision.Next.Kind} {decision.Next.TargetPath} for mail from {message.From}.");
			await firer.FireAsync(decision.Next, projectRoot, $"mail from {message.From}: {Truncate(message.Subject)}");
		}
	}
}
