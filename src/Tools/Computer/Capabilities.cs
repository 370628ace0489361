using System.Collections.Generic;
using BridaVan.Devices.Drivers;
using BridaVan.Surface;
using BridaVan.Tools;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    /// The capability sets handed out for an Agent OS target computer: one for the default robot
    /// surface and one tailored to a companion surface, where the mutating actions are wrapped in
    /// <see cref="SettlingCapability"/>.
    /// </summary>
    internal static class ComputerCapabilities
    {
        /// <summary>
        /// The capabilities for the default Agent OS robot surface. <c>exception_tool</c> never
        /// touches the device and is therefore a <see cref="ScreenlessCapability{TScreen}"/>.
        /// </summary>
        public static IReadOnlyList<Capability> Default() =>
        [
            new ScreenlessCapability<ComputerScreen>(
                "exception_tool",
                () => new ExceptionTool()),
            new GetSystemInfoCapability(),
            new GetMousePositionCapability(),
            new KeyboardPressedCapability(),
            new KeyboardReleaseCapability(),
            new KeyboardTapCapability(),
            new MouseClickCapability(),
            new MouseHoldDownCapability(),
            new MouseReleaseCapability(),
            new MouseScrollCapability(),
            new MoveMouseCapability(),
            new ScreenshotCapability(),
            new TypeCapability(),
            new ListDisplaysCapability(),
            new RetrieveActiveDisplayCapability(),
            new SetActiveDisplayCapability(),
            new ListWindowsCapability(),
            new SetActiveWindowCapability()
        ];

        /// <summary>
        /// The capabilities tailored to a companion surface. <c>keyboard_tap</c>, swipe, tap and
        /// type are wrapped in <see cref="SettlingCapability"/>; <c>exception_tool</c>,
        /// <c>mouse_position_tool</c>, <c>keyboard_pressed</c>, <c>keyboard_release</c> and
        /// <c>screenshot</c> are left alone. On any platform other than
        /// <see cref="BridaVanController.CompanionPlatform.None"/> a settling
        /// <see cref="MouseScrollCapability"/> is inserted right before <c>screenshot</c>.
        /// </summary>
        public static IReadOnlyList<Capability> Companion(
            BridaVanController.CompanionPlatform platform,
            System.TimeSpan settleDelay
        )
        {
            // Capacity matches the nine entries below; the settling scroll inserted for a non-None
            // platform makes ten, and the list grows.
            var capabilities = new System.Collections.Generic.List<Capability>(9)
            {
                new ScreenlessCapability<ComputerScreen>(
                    "exception_tool",
                    () => new ExceptionTool()),
                new GetMousePositionCapability(),
                new KeyboardPressedCapability(),
                new KeyboardReleaseCapability(),
                new SettlingCapability(new KeyboardTapCapability(), settleDelay),
                new ScreenshotCapability(),
                new SettlingCapability(new SwipeCapability(), settleDelay),
                new SettlingCapability(new TapCapability(), settleDelay),
                new SettlingCapability(new TypeCapability(), settleDelay)
            };
            // The scroll wrapper goes right before screenshot so the order matches the default
            // set, where scroll precedes screenshot.
            if (platform is not BridaVanController.CompanionPlatform.None)
            {
                // This needs an entry named "screenshot" in the list. Without one, FindIndex
                // returns -1 and Insert throws ArgumentOutOfRangeException.
                capabilities.Insert(
                    capabilities.FindIndex(capability => capability.Name == "screenshot"),
                    new SettlingCapability(new MouseScrollCapability(), settleDelay)
                );
            }
            return capabilities;
        }
    }

    /// <summary>
    /// Marks a tool as one that runs on an Agent OS target computer. Kept as a shared base so the
    /// runtime tools don't each spell out the same <see cref="BridaVan.Devices.Drivers.ScreenCapability{TScreen}"/>
    /// type argument.
    /// </summary>
    internal abstract class ComputerCapability : BridaVan.Devices.Drivers.ScreenCapability<ComputerScreen>
    {
        protected ComputerCapability(string name, string description, System.Text.Json.Nodes.JsonObject? inputSchema = null)
            : base(name, description, inputSchema)
        {
        }
    }

    /// <summary>
    /// Wraps a mutating capability so that each of its tools waits for the surface to settle
    /// after it has done its work before returning control to the agent.
    /// The wrapped tools are cached and rebuilt only when the inner capability builds different tools.
    /// </summary>
    internal sealed class SettlingCapability : Capability
    {
        /// <summary>
        /// The wrapped capability; Build always asks it for fresh tools and only wraps what it
        /// returns.
        /// </summary>
        private readonly Capability _inner;
        private readonly System.TimeSpan _settleDelay;

        private readonly System.Threading.Lock _gate = new();
        /// <summary>
        /// Source and Settling are replaced together as one tuple under the gate, so the cached
        /// wrappers always belong to the source list stored beside them.
        /// </summary>
        private (
            System.Collections.Generic.IReadOnlyList<Tool> Source,
            System.Collections.Generic.IReadOnlyList<Tool> Settling
        ) _built = (System.Array.Empty<Tool>(), System.Array.Empty<Tool>());

        /// <summary>
        /// The wrapper takes the inner capability's name, so a lookup by name, such as the
        /// screenshot search in Companion, sees "keyboard_tap", not a new name.
        /// </summary>
        public SettlingCapability(Capability inner, System.TimeSpan settleDelay)
            : base(inner.Name)
        {
            _inner = inner;
            _settleDelay = settleDelay;
        }

        public override System.Collections.Generic.IReadOnlyList<Tool> Build(ITarget target)
        {
            // The inner build runs outside the gate, so the lock covers only the compare and swap
            // of the cache.
            System.Collections.Generic.IReadOnlyList<Tool> built = _inner.Build(target);
            using (_gate.EnterScope())
            {
                // The comparison is element by element with Tool's own equality. If the inner
                // capability returns the same tools again, the existing SettlingTool instances are
                // reused. The initial empty pair means an empty build returns the empty array
                // without wrapping anything.
                if (!System.Linq.Enumerable.SequenceEqual(built, _built.Source))
                {
                    _built = (
                        built,
                        new System.Collections.Generic.List<Tool>(
                            System.Linq.Enumerable.Select(built, tool => new SettlingTool(tool, _settleDelay))
                        )
                    );
                }
                // Returned while still under the gate, so the caller gets the list that matches
                // the Source just compared.
                return _built.Settling;
            }
        }
    }

    internal sealed class GetSystemInfoCapability : ComputerCapability
    {
        public GetSystemInfoCapability()
            : base(
                name: "get_system_info_tool",
                description: @"
                Get the system information of the currently active Agent OS target
                computer. This tool returns the system information as a JSON object
                prefixed with the active target computer's id so it is clear which
                computer the info belongs to.
                The JSON object contains the following fields:
                - platform: The operating system platform.
                - label: The operating system label.
                - version: The operating system version.
                - architecture: The operating system architecture.
            "
            )
        {
        }

        protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(
            ComputerScreen screen,
            System.Text.Json.Nodes.JsonObject input,
            System.Threading.CancellationToken cancellationToken
        )
        {
            // The id goes in the result prefix so the agent can tell which computer the info came
            // from.
            var targetId = screen.ComputerId;
            var systemInfo = await screen.GetSystemInfoAsync(cancellationToken).ConfigureAwait(false);
            var json = new System.Text.Json.Nodes.JsonObject
            {
                ["platform"] = systemInfo.Platform,
                ["label"] = systemInfo.Label,
                ["version"] = systemInfo.Version,
                ["architecture"] = systemInfo.Architecture
            }.ToJsonString();
            // The result looks like [Computer 'id']:
            // {"platform":…,"label":…,"version":…,"architecture":…}.
            return ToolResult.FromText($"[Computer '{targetId}']: {json}");
        }
    }

    internal sealed partial class SetActiveDisplayCapability : ComputerCapability
    {
        protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(
            ComputerScreen screen,
            System.Text.Json.Nodes.JsonObject input,
            System.Threading.CancellationToken cancellationToken)
        {
            // display_id must be present and readable as an int. Otherwise the read throws before
            // anything is sent to the device. Going through screen.SetDisplayAsync also clears the
            // cached real resolution.
            await screen.SetDisplayAsync(input["display_id"]!.GetValue<int>(), cancellationToken).ConfigureAwait(false);
            return ToolResult.Empty;
        }
    }

    internal sealed class ListWindowsCapability : ComputerCapability
    {
        public ListWindowsCapability() : base(
            name: "list_windows",
            description: @"
                List the top-level windows currently open on the active Agent OS
                target computer, each with its `process_id`, `process_name`,
                `window_id`, and `title`. Use `set_active_window` with a
                `process_id`/`window_id` pair from this list to scope screenshots
                and actions to that single window.
            "
        )
        {
        }

        protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(
            ComputerScreen screen,
            System.Text.Json.Nodes.JsonObject input,
            System.Threading.CancellationToken cancellationToken)
        {
            var targetId = screen.ComputerId;
            var windows = await screen.ListWindowsAsync(cancellationToken).ConfigureAwait(false);
            var windowsJson = new System.Text.Json.Nodes.JsonArray(
                System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(windows, w => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
                    {
                        // These keys match what set_active_window reads: process_id and window_id,
                        // both as long.
                        ["process_id"] = w.ProcessId,
                        ["process_name"] = w.ProcessName,
                        ["window_id"] = w.WindowId,
                        ["title"] = w.Title
                    })));
            // The array is wrapped in a "data" object, so even an empty list gives {"data":[]}.
            var payload = new System.Text.Json.Nodes.JsonObject { ["data"] = windowsJson }.ToJsonString();
            return ToolResult.FromText($"[Computer '{targetId}']: {payload}");
        }
    }

    internal sealed partial class SetActiveWindowCapability : ComputerCapability
    {
        protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(
            ComputerScreen screen,
            System.Text.Json.Nodes.JsonObject input,
            System.Threading.CancellationToken cancellationToken)
        {
            // Returns the id of the virtual display that now holds the window, so this call must
            // finish before that display can be selected.
            var displayId = await screen.SetActiveWindowAsync(
                input["process_id"]!.GetValue<long>(),
                input["window_id"]!.GetValue<long>(),
                cancellationToken).ConfigureAwait(false);
            // Selecting through screen rather than Client clears the cached resolution, so
            // coordinates scale against the window's size, not the previous display's.
            await screen.SetDisplayAsync(displayId, cancellationToken).ConfigureAwait(false);
            return ToolResult.FromText(
                $"Window added as virtual display {displayId} and selected. " +
                $"Screenshots now capture only this window.");
        }
    }
}
