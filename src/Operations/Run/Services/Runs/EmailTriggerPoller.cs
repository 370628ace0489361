using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Integrations;
using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// The email-trigger poller — an <see cref="ITriggerPoller"/> registration, the second one after the
/// clock poller. On each watcher tick it polls every mailbox named by an enabled email trigger.
///
/// Errors are contained per trigger: a failing poll reports through <see cref="TriggerFirer"/>'s log
/// hook and exception filter and never stalls the tick or the other triggers.
/// </summary>
public sealed partial class EmailTriggerPoller : ITriggerPoller
{
	/// <summary>How many inbox messages one poll reads.</summary>
	private const int EmailReadWindow = 25;

	/// <summary>Subject previews are capped at this many characters.</summary>
	private const int SubjectPreviewLength = 80;

	private readonly ProjectTriggers binder;
	private readonly TriggerFirer firer;
	private readonly Func<Task<IReadOnlyDictionary<string, string>>> readSecrets;

	internal EmailTriggerPoller(
		ProjectTriggers binder,
		TriggerFirer firer,
		Func<Task<IReadOnlyDictionary<string, string>>> readSecrets)
	{
		this.binder = binder;
		this.firer = firer;
		this.readSecrets = readSecrets;
	}

	private static Task<IReadOnlyDictionary<string, string>> NoSecretsAsync()
		=> Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());

	public async Task PollAsync(string projectRoot)
	{
		// Disabled triggers are never polled; with none enabled, secrets and integration settings
		// are never read.
		var triggers = firer.Selection.Of<EmailTrigger>(binder).Where(e => e.Enabled).ToList();
		if (triggers.Count == 0)
			return;
		(IEmailIntegrations mailboxes, IReadOnlyList<string> notices) bundle;
		try
		{
			// Mailboxes are built once per tick and shared by every trigger below.
			bundle = await BuildEmailIntegrationsAsync(projectRoot);
		}
		catch (Exception ex) when (Boundary.Tolerates(ex))
		{
			// A build failure blocks every trigger alike, so each one records the same skip
			// reason.
			foreach (var blocked in triggers)
				await firer.RecordIfChangedAsync(blocked, $"skipped — secrets or integrations unavailable: {ex.Message}");
			return;
		}
		foreach (var trigger in triggers)
		{
			// Each trigger has its own guard so one failing mailbox doesn't stop the rest;
			// exceptions the boundary rejects still propagate.
			try
			{
				await PollOneAsync(trigger, bundle, projectRoot);
			}
			catch (Exception ex) when (Boundary.Tolerates(ex))
			{
				firer.LogFailure($"[Triggers] Email trigger {trigger.Id} failed: {ex.Message}");
			}
		}
	}

	private async Task<(IEmailIntegrations mailboxes, IReadOnlyList<string> notices)> BuildEmailIntegrationsAsync(string projectRoot)
	{
		var secretValues = await readSecrets();
		var raw = IntegrationsConfig.Load(projectRoot);
		var enabled = new List<Integration>();
		enabled.AddRange(raw.Integrations.Where(i => i.Enabled));
		var mailboxes = new EmailIntegrations(
			new IntegrationsContext(enabled),
			name =>
			{
				// A stored secret wins; a missing or empty one falls back to the environment
				// variable of the same name, then to an empty string.
				if (!secretValues.TryGetValue(name, out var value) || value.Length <= 0)
					return Environment.GetEnvironmentVariable(name) ?? "";
				return value;
			});
		return (mailboxes, raw.Notices);
	}

	/// <summary>
	/// A 100-character subject becomes its first 80 characters plus "…"; exactly 80 stays
	/// unchanged.
	/// </summary>
	private static string Truncate(string? text)
		=> text is null ? "(no subject)"
			: text.Length > SubjectPreviewLength ? text[..SubjectPreviewLength] + "…"
			: text;
}
