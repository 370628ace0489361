using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.DeviceManagement;
using BridaVan.Drivers;
using BridaVan.Drivers.AgentOS;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components;

/// <summary>
/// Shows one card per active device session, with a status row for each of
/// the session's drivers. It re-renders whenever the surface service reports
/// a change.
/// </summary>
public class DevicesPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Resolved by Blazor's injection before OnInitialized runs, so the subscription there can
    /// dereference it.
    /// </summary>
    [Inject] private SurfaceService Surface { get; set; } = default!;

    /// <summary>
    /// Starts empty rather than null so the first render shows the placeholder instead of throwing
    /// on Count.
    /// </summary>
    private IReadOnlyList<SurfaceSession> _sessions = Array.Empty<SurfaceSession>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Inactive sessions were already dropped in Refresh, so this also covers the case where
        // sessions exist but none are active.
        if (_sessions.Count == 0)
        {
            builder.AddMarkupContent(0,
                "<div class=\"flex items-center gap-2 px-3 py-1.5 rounded-md border bg-muted/30 text-xs text-muted-foreground\">" +
                "<span class=\"inline-flex h-2 w-2 rounded-full bg-muted-foreground/40\"></span> " +
                "<span>No devices connected yet — pick a profile below and click Connect.</span></div>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "flex flex-wrap gap-3");
        // The same sequence numbers repeat for every session; with no key set, Blazor diffs the
        // cards by position, so reordering sessions re-renders rather than moves them.
        foreach (var session in _sessions)
        {
            // Read once per card and passed through, so the header count and the driver rows come
            // from the same list.
            var drivers = session.Surface.Drivers;
            builder.OpenComponent<BbCard>(3);
            builder.AddComponentParameter(4, "Class", "p-3 flex flex-col gap-2 w-80 shrink-0");
            // The lambda captures this iteration's session and drivers; C# foreach gives each
            // iteration a fresh variable, so every card gets its own.
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(card => RenderSessionCard(card, session, drivers)));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders into the card's own fragment, so its sequence numbers restart at 0 without clashing
    /// with the outer tree.
    /// </summary>
    private static void RenderSessionCard(RenderTreeBuilder builder, SurfaceSession session, IReadOnlyList<Driver> drivers)
    {
        // Header: rollup dot, profile name, rollup label, driver count.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center gap-2");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "inline-flex h-2 w-2 shrink-0 rounded-full " + SessionDotClass(session));
        builder.AddAttribute(4, "title", SessionLabel(session));
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "text-sm font-medium truncate");
        builder.AddContent(7, session.Profile.Name);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "text-[11px] text-muted-foreground shrink-0");
        builder.AddContent(10, SessionLabel(session));
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "ml-auto text-[11px] text-muted-foreground font-mono shrink-0");
        builder.AddContent(13, drivers.Count);
        builder.AddContent(14, " driver");
        // Pluralises the count: 1 gives "1 driver", 0 or 2 give "0 drivers" and "2 drivers".
        builder.AddContent(15, drivers.Count == 1 ? "" : "s");
        builder.CloseElement();
        builder.CloseElement();

        foreach (var driver in drivers)
        {
            // Only AgentOS drivers have phase and session details; any other driver falls back to
            // a single ready/connecting/not-ready row.
            if (driver.Status is AgentOSDriverStatus status)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "rounded border bg-muted/20 px-2.5 py-2 flex flex-col gap-1.5");

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "flex items-center gap-2");
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "inline-flex h-2 w-2 shrink-0 rounded-full " + DriverDotClass(status));
                builder.AddAttribute(22, "title", DriverLabel(status));
                builder.CloseElement();
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "text-xs font-medium leading-none truncate");
                builder.AddContent(25, DriverLabel(status));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(26, "dl");
                builder.AddAttribute(27, "class", "flex flex-col gap-0.5 text-[11px] font-mono");

                // The same string fills both the tooltip and the text, so a truncated id can still
                // be read in full on hover.
                var sessionId = status.AgentOSSession?.Id ?? "—";
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "flex items-baseline gap-2 min-w-0");
                builder.AddMarkupContent(30, "<dt class=\"w-20 shrink-0 text-muted-foreground\">session</dt> ");
                builder.OpenElement(31, "dd");
                builder.AddAttribute(32, "class", "truncate");
                builder.AddAttribute(33, "title", sessionId);
                builder.AddContent(34, sessionId);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "flex items-baseline gap-2 min-w-0");
                builder.AddMarkupContent(37, "<dt class=\"w-20 shrink-0 text-muted-foreground\">user-session</dt> ");
                builder.OpenElement(38, "dd");
                builder.AddAttribute(39, "class", "truncate");
                builder.AddContent(40, UserSessionLabel(status));
                builder.CloseElement();
                builder.CloseElement();

                var execution = status.AgentOSSession?.ActiveExecution;
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "flex items-baseline gap-2 min-w-0");
                builder.AddMarkupContent(43, "<dt class=\"w-20 shrink-0 text-muted-foreground\">exec</dt> ");
                builder.OpenElement(44, "dd");
                // A null execution and an inactive one both read as "idle".
                builder.AddContent(45, execution is { IsActive: true } ? "active" : "idle");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "rounded border bg-muted/20 px-2.5 py-2 flex items-center gap-2");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "inline-flex h-2 w-2 shrink-0 rounded-full " + GenericDriverDotClass(driver));
                builder.AddAttribute(50, "title", GenericDriverLabel(driver));
                builder.CloseElement();
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "text-xs font-medium leading-none truncate");
                // Drivers with no name show as "Surface" so the row is never blank.
                builder.AddContent(53, string.IsNullOrEmpty(driver.Name) ? "Surface" : driver.Name);
                builder.CloseElement();
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "ml-auto text-[11px] text-muted-foreground shrink-0");
                builder.AddContent(56, GenericDriverLabel(driver));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }

    protected override void OnInitialized()
    {
        // Subscribed here and removed in Dispose; without the removal the service would keep a
        // disposed component alive and keep calling it.
        Surface.Changed += OnSurfacesChanged;
        Refresh();
    }

    private void OnSurfacesChanged()
    {
        // Changed may be raised off the renderer's sync context; InvokeAsync marshals the refresh
        // and re-render back onto it.
        InvokeAsync(() => { Refresh(); StateHasChanged(); });
    }

    private void Refresh()
    {
        // Takes a snapshot list so a later change to ActiveSessions can't alter the collection
        // while it is being rendered.
        _sessions = Surface.ActiveSessions.Values.Where(s => s.IsActive).ToList();
    }

    public void Dispose()
    {
        Surface.Changed -= OnSurfacesChanged;
    }

    // --- Status helpers -----------------------------------------------------
    // Session-level rollup (drives the card header dot): green when the
    // session is ready, amber while some driver is connected but the session
    // isn't ready yet, red when no driver is connected.
    private static string SessionDotClass(SurfaceSession s) =>
        s.IsReady
            ? "bg-emerald-500"
            : s.Surface.Drivers.Any(d => d.IsConnected) ? "bg-amber-500" : "bg-rose-500";

    // Text form of the same rollup: anything short of ready with a connected
    // driver reads as "connecting…".
    private static string SessionLabel(SurfaceSession s) =>
        s.IsReady
            ? "ready"
            : s.Surface.Drivers.Any(d => d.IsConnected) ? "connecting…" : "not ready";

    /// <summary>
    /// Phases not listed, such as the wire-down default, fall to the muted dot.
    /// </summary>
    private static string DriverDotClass(AgentOSDriverStatus d) =>
        d.Phase switch
        {
            AgentOSDriverPhase.DriverReady => "bg-emerald-500",
            AgentOSDriverPhase.Detached => "bg-slate-400",
            AgentOSDriverPhase.AwaitingReady or AgentOSDriverPhase.SessionOpening => "bg-amber-500",
            _ => "bg-muted-foreground/40",
        };

    private static string DriverLabel(AgentOSDriverStatus d) =>
        d.Phase switch
        {
            AgentOSDriverPhase.DriverReady => "Ready",
            AgentOSDriverPhase.Detached => "Detached",
            AgentOSDriverPhase.SessionOpening => "Opening session…",
            AgentOSDriverPhase.AwaitingReady => "Acquiring user session…",
            _ => "Connecting wire…",
        };

    /// <summary>
    /// "—" means this driver never needs a user session; "pending" means it needs one and hasn't
    /// got it yet.
    /// </summary>
    private static string UserSessionLabel(AgentOSDriverStatus d) =>
        d.ActiveUserSession is null
            ? (d.RequiresUserSession ? "pending" : "—")
            : "acquired";

    /// <summary>
    /// Ready is checked first, so a driver that is both connected and ready shows green.
    /// </summary>
    private static string GenericDriverDotClass(Driver d) =>
        d.Status.IsReady ? "bg-emerald-500"
        : d.IsConnected ? "bg-amber-500"
        : "bg-muted-foreground/40";

    private static string GenericDriverLabel(Driver d) =>
        d.Status.IsReady ? "Ready"
        : d.IsConnected ? "Connecting…"
        : "Not ready";
}
