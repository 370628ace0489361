using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Devices.DeviceCenter.Components;

public class DevicesPanel : ComponentBase, IDisposable
{
	[Inject]
	DeviceProfileService DeviceProfiles { get; set; } = null!;

	[Inject]
	DriverService Drivers { get; set; } = null!;

	IReadOnlyList<DeviceConnection> _sessions = [];

	/// <summary>
	/// Sequence numbers are fixed per call site and must stay unique and stable, since the diff
	/// relies on them to match frames between renders.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// With no active sessions the panel renders nothing at all, not even the section heading.
		if (_sessions.Count == 0)
			return;

		builder.OpenComponent<Section>(0);
		builder.AddComponentParameter(1, "Title", "Connected");
		builder.AddComponentParameter(2, "Description", "Every device with a session, and what its drivers report.");
		builder.AddAttribute(3, "ChildContent", (RenderFragment)(list =>
		{
			list.OpenComponent<ItemList>(4);
			list.AddComponentParameter(5, "AriaLabel", "Connected devices");
			list.AddAttribute(6, "ChildContent", (RenderFragment)(rows =>
			{
				foreach (var session in _sessions)
					RenderSession(rows, session);
			}));
			list.CloseComponent();
		}));
		builder.CloseComponent();
	}

	void RenderSession(RenderTreeBuilder builder, DeviceConnection session)
	{
		var drivers = session.Drivers;

		builder.OpenComponent<ItemRow>(7);
		builder.AddComponentParameter(8, "Title", session.Profile.Name);
		// Pluralises the count, e.g. 1 gives "1 driver", 0 or 3 give "0 drivers" and "3 drivers".
		builder.AddComponentParameter(9, "Subtitle", $"{drivers.Count} driver{(drivers.Count == 1 ? "" : "s")}");
		builder.AddComponentParameter(10, "MonoSubtitle", true);
		builder.AddAttribute(11, "Status", (RenderFragment)(status =>
		{
			status.OpenComponent<StatusMarker>(12);
			status.AddComponentParameter(13, "Tone", SessionTone(session));
			status.AddComponentParameter(14, "Label", SessionLabel(session));
			status.CloseComponent();
		}));
		builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenElement(16, "div");
			content.AddAttribute(17, "class", "flex flex-col gap-2");
			foreach (var driver in drivers)
				RenderDriver(content, driver);
			content.CloseElement();
		}));
		builder.CloseComponent();
	}

	void RenderDriver(RenderTreeBuilder builder, Driver driver)
	{
		if (driver.Status is AgentOSDriverStatus status)
		{
			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "flex flex-col gap-1");

			builder.OpenComponent<StatusMarker>(20);
			builder.AddComponentParameter(21, "Tone", DriverTone(status));
			builder.AddComponentParameter(22, "Label", DriverLabel(status));
			builder.CloseComponent();

			builder.OpenElement(24, "dl");
			builder.AddAttribute(25, "class", "flex flex-col gap-0.5 text-xs font-mono");

			// Without an AgentOS session the id shows as a dash, which also becomes the tooltip.
			var sessionId = status.AgentOSSession?.Id ?? "—";
			builder.OpenElement(26, "div");
			builder.AddAttribute(27, "class", "flex items-baseline gap-2 min-w-0");
			builder.AddMarkupContent(28, "<dt class=\"w-20 shrink-0 text-muted-foreground\">session</dt>");
			builder.OpenElement(29, "dd");
			builder.AddAttribute(30, "class", "truncate");
			builder.AddAttribute(31, "title", sessionId);
			builder.AddContent(32, sessionId);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(34, "div");
			builder.AddAttribute(35, "class", "flex items-baseline gap-2 min-w-0");
			builder.AddMarkupContent(36, "<dt class=\"w-20 shrink-0 text-muted-foreground\">user-session</dt>");
			builder.OpenElement(37, "dd");
			builder.AddAttribute(38, "class", "truncate");
			builder.AddContent(39, UserSessionLabel(status));
			builder.CloseElement();
			builder.CloseElement();

			var execution = status.AgentOSSession?.ActiveExecution;
			builder.OpenElement(41, "div");
			builder.AddAttribute(42, "class", "flex items-baseline gap-2 min-w-0");
			builder.AddMarkupContent(43, "<dt class=\"w-20 shrink-0 text-muted-foreground\">exec</dt>");
			builder.OpenElement(44, "dd");
			// A missing session or execution shows "idle" just like an inactive one.
			builder.AddContent(45, execution is { IsActive: true } ? "active" : "idle");
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}
		else
		{
			// An empty or null driver name falls back to "Surface" so the label never starts with
			// the separator.
			var name = string.IsNullOrEmpty(driver.Name) ? "Surface" : driver.Name;
			builder.OpenComponent<StatusMarker>(46);
			builder.AddComponentParameter(47, "Tone", GenericDriverTone(driver));
			builder.AddComponentParameter(48, "Label", name + " · " + GenericDriverLabel(driver));
			builder.CloseComponent();
		}
	}

	protected override void OnInitialized()
	{
		// Both services trigger the same handler; Dispose removes exactly these two subscriptions
		// so the services stop holding a reference to this component.
		Drivers.Changed += OnSurfacesChanged;
		DeviceProfiles.Changed += OnSurfacesChanged;
		Refresh();
	}

	void OnSurfacesChanged()
	{
		// Change events may arrive off the renderer's context, so the refresh and re-render are
		// marshalled through InvokeAsync; the returned task is deliberately not awaited.
		_ = InvokeAsync(() =>
		{
			Refresh();
			StateHasChanged();
		});
	}

	void Refresh()
	{
		// Maps each profile id to its position in the saved list; DistinctBy keeps the first index
		// of a repeated id so ToDictionary never throws on duplicates.
		var order = DeviceProfiles.Profiles
			.Select((p, i) => (p.Id, i))
			.DistinctBy(x => x.Id)
			.ToDictionary(x => x.Id, x => x.i);

		// Only active connections are shown, in saved-profile order; a connection whose profile id
		// is not in the list sorts last via int.MaxValue, and OrderBy keeps ties in GetConnections
		// order.
		_sessions =
		[
			.. Drivers.GetConnections()
				.Where(s => s.IsActive)
				.OrderBy(s => order.TryGetValue(s.Profile.Id, out var i) ? i : int.MaxValue),
		];
	}

	public void Dispose()
	{
		Drivers.Changed -= OnSurfacesChanged;
		DeviceProfiles.Changed -= OnSurfacesChanged;
	}

	static StatusTone SessionTone(DeviceConnection s)
	{
		if (s.IsReady)
			return StatusTone.Success;
		// Not ready with no connected driver is Danger; not ready with at least one connected
		// driver is still Pending.
		if (!s.Drivers.Any(d => d.IsConnected))
			return StatusTone.Danger;
		return StatusTone.Pending;
	}

	static string SessionLabel(DeviceConnection s)
	{
		if (s.IsReady)
			return "ready";
		if (!s.Drivers.Any(d => d.IsConnected))
			return "not ready";
		return "connecting…";
	}

	/// <summary>
	/// Any phase not listed, such as the initial wire connection, falls to Neutral; keep this in
	/// step with DriverLabel.
	/// </summary>
	static StatusTone DriverTone(AgentOSDriverStatus d) => d.Phase switch
	{
		AgentOSDriverPhase.Ready => StatusTone.Success,
		AgentOSDriverPhase.Detached => StatusTone.Muted,
		AgentOSDriverPhase.OpeningSession or AgentOSDriverPhase.AcquiringUserSession => StatusTone.Pending,
		_ => StatusTone.Neutral,
	};

	static string DriverLabel(AgentOSDriverStatus d) => d.Phase switch
	{
		AgentOSDriverPhase.Ready => "Ready",
		AgentOSDriverPhase.Detached => "Detached",
		AgentOSDriverPhase.OpeningSession => "Opening session…",
		AgentOSDriverPhase.AcquiringUserSession => "Acquiring user session…",
		_ => "Connecting wire…",
	};

	/// <summary>
	/// An acquired user session wins even if the driver reports it does not require one.
	/// </summary>
	static string UserSessionLabel(AgentOSDriverStatus d)
	{
		if (d.ActiveUserSession is not null)
			return "acquired";
		if (!d.RequiresUserSession)
			return "—";
		return "pending";
	}

	static StatusTone GenericDriverTone(Driver d)
	{
		if (d.Status.IsReady)
			return StatusTone.Success;
		if (!d.IsConnected)
			return StatusTone.Neutral;
		return StatusTone.Pending;
	}

	static string GenericDriverLabel(Driver d)
	{
		if (d.Status.IsReady)
			return "Ready";
		if (!d.IsConnected)
			return "Not ready";
		return "Connecting…";
	}
}
