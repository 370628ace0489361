using System;
using System.Linq;
using BridaVan.DeviceManagement;
using BridaVan.Drivers;
using BridaVan.Drivers.AgentOS;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components;

/// <summary>
/// Compact live status surface that answers "what's the device doing right
/// now?". It re-renders only when the active <see cref="AgentOSDriver"/>
/// raises a change event.
/// </summary>
/// <remarks>
/// There are two visual modes:
///
/// * <b>Pre-session</b> (no <see cref="SurfaceSession"/>): a grey, green or red dot
///   shows the outcome of the last probe ("reachable" / "unreachable" /
///   "not probed"), plus the target endpoint when one is known.
/// * <b>Session-active</b>: a full status row with a driver-phase dot (pulsing
///   while a wire transition is in flight), the phase label and the endpoint,
///   plus a small details grid (device, session id, display, execution,
///   capability count).
/// </remarks>
public class DeviceStatusCard : ComponentBase, IDisposable
{
    /// <summary>
    /// Live session when one exists — drives the full status view. Null
    /// switches the card to its pre-session placeholder.
    /// </summary>
    [Parameter] public SurfaceSession? Session { get; set; }

    /// <summary>
    /// Outcome of the last Probe click. <c>true</c> → "reachable, ready to
    /// Init"; <c>false</c> → "unreachable";
    /// <c>null</c> → "not probed yet". Only used while there is no session.
    /// </summary>
    [Parameter] public bool? LastProbeOk { get; set; }

    /// <summary>
    /// <c>host:port</c> string of the picker's current selection, shown in
    /// the pre-session placeholder so the operator still gets a target
    /// indicator before connecting.
    /// </summary>
    [Parameter] public string? TargetEndpoint { get; set; }

    /// <summary>
    /// Wire connect/disconnect currently in flight, if any. Overrides the
    /// driver phase in the status dot and label.
    /// </summary>
    [Parameter] public WireTransition? Transition { get; set; }

    /// <summary>
    /// The driver the current render reads from; null when there is no session or it has no AgentOS
    /// driver.
    /// </summary>
    private AgentOSDriver? _driver;
    /// <summary>
    /// Kept apart from _driver so the handler can be detached from the driver it was actually
    /// attached to once the session swaps.
    /// </summary>
    private AgentOSDriver? _subscribedDriver;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a session only the probe outcome and target are shown; the driver-based fields
        // stay unread.
        if (Session is null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex items-center gap-2 px-3 py-1.5 rounded-md border bg-muted/30 text-xs");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "inline-flex h-2 w-2 rounded-full " + PreSessionDotClass);
            builder.CloseElement();
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "text-muted-foreground");
            builder.AddContent(6, PreSessionLabel);
            builder.CloseElement();
            // The endpoint span is added only when a target is known, so a null or empty value
            // leaves no stray element.
            if (!string.IsNullOrEmpty(TargetEndpoint))
            {
                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class", "ml-auto font-mono text-muted-foreground");
                builder.AddContent(9, TargetEndpoint);
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<BbCard>(10);
        builder.AddComponentParameter(11, "Class", "px-3 py-2.5 flex flex-col gap-2 text-xs min-w-0");
        // A method group works here because it matches RenderFragment's signature; it reads
        // _driver at render time.
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderSessionContent);
        builder.CloseComponent();
    }

    private void RenderSessionContent(RenderTreeBuilder builder)
    {
        // Status row: phase dot, phase label, endpoint.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center gap-2 min-w-0");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "inline-flex h-2.5 w-2.5 rounded-full shrink-0 " + StatusDotClass);
        builder.AddAttribute(4, "title", StatusLabel);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "text-sm font-medium leading-none");
        builder.AddContent(7, StatusLabel);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "ml-auto font-mono text-muted-foreground truncate");
        builder.AddAttribute(10, "title", Endpoint);
        builder.AddContent(11, Endpoint);
        builder.CloseElement();
        builder.CloseElement();

        // Details grid.
        builder.OpenElement(12, "dl");
        builder.AddAttribute(13, "class", "grid grid-cols-1 sm:grid-cols-2 gap-x-6 gap-y-1 font-mono min-w-0 pl-4");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex items-baseline gap-2 min-w-0");
        builder.AddMarkupContent(16, "<dt class=\"w-14 shrink-0 text-muted-foreground\">device</dt> ");
        builder.OpenElement(17, "dd");
        builder.AddAttribute(18, "class", "truncate");
        builder.AddAttribute(19, "title", DeviceName);
        builder.AddContent(20, DeviceName);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "flex items-baseline gap-2 min-w-0");
        builder.AddMarkupContent(23, "<dt class=\"w-14 shrink-0 text-muted-foreground\">session</dt> ");
        builder.OpenElement(24, "dd");
        builder.AddAttribute(25, "class", "truncate");
        builder.AddAttribute(26, "title", SessionId);
        builder.AddContent(27, SessionId);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "flex items-baseline gap-2 min-w-0");
        builder.AddMarkupContent(30, "<dt class=\"w-14 shrink-0 text-muted-foreground\">display</dt> ");
        builder.OpenElement(31, "dd");
        builder.AddContent(32, DisplayLabel);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "flex items-baseline gap-2 min-w-0");
        builder.AddMarkupContent(35, "<dt class=\"w-14 shrink-0 text-muted-foreground\">exec</dt> ");
        builder.OpenElement(36, "dd");
        builder.AddContent(37, ExecutionLabel);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "flex items-baseline gap-2 min-w-0");
        builder.AddMarkupContent(40, "<dt class=\"w-14 shrink-0 text-muted-foreground\">caps</dt> ");
        builder.OpenElement(41, "dd");
        builder.AddContent(42, CapabilityCount);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Re-resolve the driver whenever the parent swaps sessions (Disconnect
        // → Init new id, switching from one saved to another, etc.) — and
        // re-subscribe so we keep getting driver-level change notifications.
        _driver = Session?.Surface.Drivers.OfType<AgentOSDriver>().FirstOrDefault();
        // Re-renders with the same driver return early, so the handler is never attached twice.
        if (ReferenceEquals(_subscribedDriver, _driver)) return;
        // Detaches before reassigning; in the other order the old driver would keep the handler
        // and still fire re-renders for a session no longer shown.
        if (_subscribedDriver is not null) _subscribedDriver.Changed -= OnDriverChanged;
        _subscribedDriver = _driver;
        if (_subscribedDriver is not null) _subscribedDriver.Changed += OnDriverChanged;
    }

    /// <summary>
    /// Driver events can arrive off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnDriverChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        if (_subscribedDriver is not null) _subscribedDriver.Changed -= OnDriverChanged;
    }

    // --- Derived display state ---------------------------------------------

    private bool IsConnected => _driver?.IsConnected ?? false;
    /// <summary>
    /// Missing driver counts as not ready, never as an error.
    /// </summary>
    private bool IsReady => _driver?.Status.IsReady ?? false;

    private string PreSessionDotClass =>
        LastProbeOk switch
        {
            true => "bg-emerald-500",
            false => "bg-rose-500",
            _ => "bg-muted-foreground/40",
        };

    private string PreSessionLabel =>
        LastProbeOk switch
        {
            true => "Reachable — click Init to connect",
            false => "Unreachable — check host / port",
            _ => "No device session — probe + Init via the controls below",
        };

    /// <summary>
    /// An in-flight transition of either direction overrides every phase, so the dot pulses amber
    /// even if the driver still reports Ready.
    /// </summary>
    private string StatusDotClass => Transition switch
    {
        not null => "bg-amber-500 animate-pulse",   // still-in-flight connect/disconnect of the wire
        _ => Phase switch
        {
            AgentOSDriverPhase.DriverReady => "bg-emerald-500",
            AgentOSDriverPhase.Detached => "bg-slate-400",
            AgentOSDriverPhase.AwaitingReady or AgentOSDriverPhase.SessionOpening => "bg-amber-500",
            _ => "bg-rose-500", // wire not up
        },
    };

    /// <summary>
    /// With no AgentOS status this falls to the enum default, which both switches treat as their
    /// last case.
    /// </summary>
    private AgentOSDriverPhase Phase =>
        (_driver?.Status as AgentOSDriverStatus)?.Phase ?? default;

    /// <summary>
    /// Unlike the dot, the label names the transition's direction: Connecting or Disconnecting.
    /// </summary>
    private string StatusLabel => Transition switch
    {
        WireTransition.Connecting => "Connecting…",
        WireTransition.Disconnecting => "Disconnecting…",
        _ => Phase switch
        {
            AgentOSDriverPhase.DriverReady => "Ready",
            AgentOSDriverPhase.Detached => "Detached",
            AgentOSDriverPhase.SessionOpening => "Opening session…",
            AgentOSDriverPhase.AwaitingReady => "Acquiring user session…",
            _ => "Wire down",
        },
    };

    public enum WireTransition { Connecting, Disconnecting }

    private string Endpoint => _driver?.Endpoint ?? "—";
    private string DeviceName => _driver?.Host?.Name ?? "—";
    private string SessionId => _driver?.AgentOSSession?.Id ?? "—";
    /// <summary>
    /// The display is read only while the client reports connected; otherwise a dash is shown.
    /// </summary>
    private string DisplayLabel =>
        _driver?.Client is { IsConnected: true } c ? c.ActiveDisplay.ToString() : "—";

    private string ExecutionLabel =>
        _driver?.AgentOSSession?.ActiveExecution is { IsActive: true }
            ? "active"
            : "—";

    /// <summary>
    /// Only the first target's capabilities are counted; no driver or no targets gives 0 instead of
    /// an index error.
    /// </summary>
    private int CapabilityCount =>
        _driver is null || _driver.Targets.Count == 0
            ? 0
            : _driver.Targets[0].Capabilities.Count;
}
