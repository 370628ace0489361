using System.Text.Json.Nodes;

namespace BridaVan.Tools.Computer;

// The display and window capabilities of an Agent OS target computer; results are prefixed with the
// computer's id so the agent can tell which computer they belong to.

internal sealed class ListDisplaysCapability : ComputerCapability
{
    public ListDisplaysCapability()
        : base("list_displays", """
            List all the available displays on the currently active Agent OS
            target computer. The result is prefixed with the active target
            computer's id so it is clear which computer the displays belong to.
            """)
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var displays = await screen.ListDisplaysAsync(cancellationToken).ConfigureAwait(false);
        // Each display becomes an id/name pair under "data", e.g. [Computer 'c1']:
        // {"data":[{"id":1,"name":"Main"}]}.
        JsonArray data = [.. displays.Select(d => (JsonNode)new JsonObject { ["id"] = d.Id, ["name"] = d.Name })];
        return $"[Computer '{screen.ComputerId}']: " + new JsonObject { ["data"] = data }.ToJsonString();
    }
}

internal sealed class RetrieveActiveDisplayCapability : ComputerCapability
{
    public RetrieveActiveDisplayCapability()
        : base("retrieve_active_display", """
            Retrieve the currently active display on the currently active Agent
            OS target computer. The display is used to take screenshots and
            perform actions. The result is prefixed with the active target
            computer's id so it is clear which computer the display belongs to.
            """)
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var display = await screen.GetActiveDisplayAsync(cancellationToken).ConfigureAwait(false);
        // Unlike list_displays, the single display is not wrapped in "data": [Computer 'c1']:
        // {"id":1,"name":"Main"}.
        return $"[Computer '{screen.ComputerId}']: " + new JsonObject { ["id"] = display.Id, ["name"] = display.Name }.ToJsonString();
    }
}

internal sealed partial class SetActiveDisplayCapability
{
    /// <summary>
    /// Schema.Object marks display_id as required.
    /// </summary>
    public SetActiveDisplayCapability()
        : base("set_active_display", """
            Set the display of the currently active Agent OS target computer that
            screenshots are taken of and actions are performed on. Use
            `list_displays` for the ids.
            """,
            Schema.Object(("display_id", Schema.Integer("The id of the display to make active."))))
    {
    }
}

internal sealed partial class SetActiveWindowCapability
{
    /// <summary>
    /// Schema.Object marks both process_id and window_id as required.
    /// </summary>
    public SetActiveWindowCapability()
        : base("set_active_window", """
            Add a window of the active Agent OS target computer as a virtual
            display and select it, so screenshots and actions are scoped to that
            single window. Take `process_id` and `window_id` from `list_windows`.
            """,
            Schema.Object(
                ("process_id", Schema.Integer("The id of the process owning the window.")),
                ("window_id", Schema.Integer("The id of the window."))))
    {
    }
}
