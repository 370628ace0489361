namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// The Desktop/CLI analytics surface. One instance serves every process in the Desktop family:
/// UI events and engine run events go through the same <see cref="Capture"/>.
/// </summary>
public interface IDesktopAnalytics {
	/// <summary>
	/// Enqueues one event identified by its wire name and its flat attributes.
	/// </summary>
	/// <param name="desktopEvent">The event, given as its wire name and its flat attributes.</param>
	void Capture(IDesktopEvent desktopEvent);

	/// <summary>
	/// Attributes subsequent events to the signed-in Hub account. One session replaces the
	/// previous one. A null <paramref name="userId"/> ends the session. <paramref name="workspace"/>
	/// and <paramref name="entitlement"/> are set together per session — the wire sends them on every
	/// event while signed in.
	/// </summary>
	/// <param name="userId">The Hub account id the next session is attributed to; null ends the session.</param>
	/// <param name="workspace">The active Hub workspace name, sent as the member name with HUB attribution.</param>
	/// <param name="entitlement">The entitlement attributed to subsequent events.</param>
	void Identify(string? userId, string? workspace, EntitlementKind entitlement);

	/// <summary>
	/// Refreshes the consent decision from the metrics server and cleans the queue of failed events no
	/// longer collected.
	/// </summary>
	Task RefreshAsync();

	/// <summary>
	/// Sends every event enqueued before this call and returns once the attempt ends or
	/// <paramref name="limit"/> elapses.
	/// </summary>
	Task FlushAsync(TimeSpan limit);
}
