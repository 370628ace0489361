using System;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// The clock-trigger poller — the first concrete <see cref="ITriggerPoller"/>. On each watcher tick
/// it reads the clock-trigger catalog (through <see cref="ProjectTriggers"/>), checks which triggers
/// are due (<see cref="ClockTrigger.IsDue"/>), and fires each due one through the shared
/// <see cref="TriggerFirer"/>: claim the occurrence (stamping
/// <see cref="ClockTrigger.LastRunUtc"/> so a second poller — or a watcher restart within the window
/// — won't fire it again), then fire the one run.
/// </summary>
public sealed class ClockTriggerPoller : ITriggerPoller
{
	private readonly ProjectTriggers binder;
	private readonly TriggerFirer firer;

	public ClockTriggerPoller(ProjectTriggers binder, TriggerFirer firer)
	{
		this.binder = binder;
		this.firer = firer;
	}

	public async Task PollAsync(string projectRoot)
	{
		// One clock reading decides every due check in this tick, so all triggers are judged
		// against the same instant.
		var now = DateTimeOffset.Now;
		// The due list is fixed before the loop, so the commits made below don't change which
		// triggers this tick considers.
		var due = firer.Selection.Of<ClockTrigger>(binder).Where(c => c.IsDue(now)).ToList();
		foreach (var clock in due)
		{
			// The unstamped original is what the claim compares against; the stamped copy is what
			// gets written and fired.
			var stamped = clock with { LastRunUtc = DateTimeOffset.UtcNow };
			// Claim the occurrence first; only the poller that wins the rewrite fires.
			if (!await firer.CommitAsync(clock, stamped))
				continue;
			firer.Log($"[Triggers] Firing clock {stamped.Kind} {stamped.TargetPath}.");
			await firer.FireAsync(stamped, projectRoot, null);
		}
	}
}
