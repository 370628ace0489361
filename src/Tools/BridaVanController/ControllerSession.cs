using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Configuration;
using BridaVan.Imaging;
using BridaVan.Interop.Controller.V1;
using BridaVan.Tools.Computer;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace BridaVan.Tools.BridaVanController;
using MouseButton = BridaVan.Tools.Computer.MouseButton;
using WindowInfo = BridaVan.Tools.Computer.WindowInfo;

/// <summary>
/// An established BridaVan controller session against exactly one target computer.
///
/// Holds the shared <see cref="AgentOSConnection"/> (torn down here), the <see cref="ControllerEndpoint"/>
/// (the argument every command takes) and the session guid, and exposes every supported controller
/// command as typed methods. This is the public surface of the BridaVan controller driver.
/// </summary>
public class ControllerSession : IAsyncDisposable
{
    private const int DefaultActionPollRetries = 100;
    private const int ScrollDurationMs = 50;
    private const string ResponseProperty = "response";

    private static readonly TimeSpan PostActionWait = TimeSpan.FromMilliseconds(100);

    private static readonly TimeSpan DefaultScreenshotTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Creates an unconnected session for <paramref name="target"/>. Pass a <paramref name="logger"/>
    /// to trace command round trips and diagnostics; if omitted, whatever the <paramref name="target"/>
    /// was constructed with is kept.
    /// </summary>
    public ControllerSession(ControllerEndpoint target, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (logger != null)
        {
            target.Logger = logger;
        }

        Endpoint = target;
    }

    /// <summary>
    /// The target computer every command acts on.
    /// </summary>
    public ControllerEndpoint Endpoint { get; }

    /// <summary>
    /// Whether this session has an established controller and command stream.
    /// </summary>
    public bool IsConnected => Endpoint.IsConnected;

    /// <summary>
    /// Connects to the controller, registering the client channel and opening the command stream.
    /// </summary>
    public virtual async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await Endpoint.ConnectAsync(cancellationToken).ConfigureAwait(false);
        // Virtual display clean-up runs only for local endpoints with the option enabled. It
        // happens after the connect call because it needs the open command stream.
        if (Endpoint is LocalControllerEndpoint local && local.Options.ResolveCleanVirtualDisplays())
        {
            Endpoint.Logger.LogInformation("Removing all virtual displays");
            await RemoveVirtualDisplaysAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tears down the session, closing the command stream and unregistering the channel.
    /// </summary>
    public virtual Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        return Endpoint.DisconnectAsync(cancellationToken);
    }

    /// <summary>
    /// Requests input execution on the target computer over the command stream.
    /// </summary>
    public virtual Task StartExecutionAsync(CancellationToken cancellationToken = default)
    {
        return Endpoint.StartExecutionAsync(cancellationToken);
    }

    /// <summary>
    /// Stops input execution on the target computer over the command stream.
    /// </summary>
    public virtual Task StopExecutionAsync(CancellationToken cancellationToken = default)
    {
        return Endpoint.StopExecutionAsync(cancellationToken);
    }

    /// <summary>
    /// Disconnects the session and suppresses finalization (<c>await using</c> support).
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        // There is no finalizer in this class. The call keeps derived types with finalizers from
        // running them after an async dispose.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Captures the active display on the target computer as an image.
    /// </summary>
    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        var connection = ActiveConnection();
        var targetComputer = RequireActiveTargetComputer();
        Response_CaptureScreen response;
        try
        {
            response = await connection.Stub
                .CaptureScreenAsync(
                    new Request_CaptureScreen
                    {
                        SessionInfo = connection.SessionInfo,
                        CaptureParameters =
                            new CaptureParameters { DisplayID = (uint)targetComputer.Display }
                    },
                    deadline: (DateTimeOffset.UtcNow + ScreenshotTimeout).UtcDateTime,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.DeadlineExceeded)
        {
            throw new BridaVanControllerOperationTimeoutException(
                $"The screenshot could not be taken: target computer '{targetComputer.Description}' " +
                $"did not answer within {ScreenshotTimeout.TotalSeconds:0.#}s. The controller, or the " +
                "device whose screen it captures, is not responding. Restart the controller and check " +
                "the device's connection.",
                ScreenshotTimeout.TotalSeconds);
        }

        var bitmap = response.Bitmap;
        // The pixel data is read as BGRA with the width and height the controller reports. Those
        // values must agree with the length of the data buffer.
        return ImageData.FromBgra((int)bitmap.Width, (int)bitmap.Height,
            bitmap.Data.Span);
    }

    /// <summary>
    /// Moves the mouse pointer on the target computer to screen pixel <c>(x, y)</c>, animated over
    /// <paramref name="durationMs"/> milliseconds.
    /// </summary>
    public async Task MouseMoveAsync(int x, int y, int durationMs = 500,
        CancellationToken cancellationToken = default)
    {
        await RunRecordedActionAsync(ActionClassID.MouseMove,
                new ActionParameters
                {
                    MouseMove = new ActionParameters_MouseMove
                    {
                        Position = new Coordinate2 { X = x, Y = y },
                        Milliseconds = (uint)durationMs
                    }
                }, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Presses and releases <paramref name="button"/> on the target computer, optionally repeated.
    /// </summary>
    public Task ClickAsync(MouseButton button = MouseButton.Left, int count = 1,
        CancellationToken cancellationToken = default)
    {
        return RunRecordedActionAsync(ActionClassID.MouseButtonPressAndRelease,
            new ActionParameters
            {
                MouseButtonPressAndRelease =
                    new ActionParameters_MouseButton_PressAndRelease
                    {
                        MouseButton = ToInteropButton(button),
                        Count = (uint)count
                    }
            }, cancellationToken);
    }

    /// <summary>
    /// Holds <paramref name="button"/> down on the target computer without releasing it.
    /// </summary>
    public Task MouseDownAsync(MouseButton button = MouseButton.Left,
        CancellationToken cancellationToken = default)
    {
        return RunRecordedActionAsync(ActionClassID.MouseButtonPress,
            new ActionParameters
            {
                MouseButtonPress = new ActionParameters_MouseButton_Press { MouseButton = ToInteropButton(button) }
            }, cancellationToken);
    }

    /// <summary>
    /// Releases <paramref name="button"/> on the target computer.
    /// </summary>
    public Task MouseUpAsync(MouseButton button = MouseButton.Left,
        CancellationToken cancellationToken = default)
    {
        return RunRecordedActionAsync(ActionClassID.MouseButtonRelease,
            new ActionParameters
            {
                MouseButtonRelease = new ActionParameters_MouseButton_Release
                    { MouseButton = ToInteropButton(button) }
            }, cancellationToken);
    }

    /// <summary>
    /// Scrolls the mouse wheel horizontally by <paramref name="dx"/> and vertically by <paramref name="dy"/>
    /// (each a raw delta).
    /// </summary>
    public async Task MouseScrollAsync(int dx, int dy, CancellationToken cancellationToken = default)
    {
        // A zero delta on an axis sends no action at all. When both deltas are set, horizontal
        // runs and is confirmed before vertical starts.
        if (dx != 0)
        {
            await RunScrollActionAsync(MouseWheelScrollDirection.Horizontal, dx, cancellationToken)
                .ConfigureAwait(false);
        }

        if (dy != 0)
        {
            await RunScrollActionAsync(MouseWheelScrollDirection.Vertical, dy, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the mouse pointer position on the target computer as a <see cref="Point"/>.
    /// </summary>
    public async Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetMousePosition", null, cancellationToken)
            .ConfigureAwait(false);
        // A missing response or position object is reported here. A missing x or y is reported by
        // ReadLength.
        var position = response[ResponseProperty]?["position"]
                       ?? throw new BridaVanControllerException("GetMousePosition returned no position.");
        return new Point(ReadLength(position["x"]), ReadLength(position["y"]));
    }

    /// <summary>
    /// Positions the mouse pointer on the target computer at absolute screen coordinates <c>(x, y)</c>.
    /// </summary>
    public async Task SetMousePositionAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        var parameters = new JsonArray(new JsonObject { ["x"] = x, ["y"] = y });
        await SendCommandAsync("SetMousePosition", parameters, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Types <paramref name="text"/> on the target computer at a <paramref name="typingSpeed"/> of characters per second.
    /// </summary>
    public Task TypeAsync(string text, int typingSpeed = 50, CancellationToken cancellationToken = default)
    {
        return RunRecordedActionAsync(ActionClassID.KeyboardTypeUnicodeText,
            new ActionParameters
            {
                KeyboardTypeUnicodeText = new ActionParameters_KeyboardType_UnicodeText
                {
                    // UTF-16LE, dotnet's native string encoding.
                    Text = ByteString.CopyFrom(Encoding.Unicode.GetBytes(text)),
                    TypingSpeed = (uint)typingSpeed,
                    TypingSpeedValue = TypingSpeedValue.CharactersPerSecond
                }
            }, cancellationToken);
    }

    /// <summary>
    /// Presses <paramref name="key"/> on the target computer, holding <paramref name="modifiers"/>.
    /// </summary>
    public Task KeyDownAsync(Key key, ModifierKeys modifiers = ModifierKeys.None,
        CancellationToken cancellationToken = default)
    {
        var parameters = new ActionParameters_KeyboardKey_Press { KeyName = key.Value };
        parameters.ModifierKeyNames.AddRange(ToModifierNames(modifiers));
        return RunRecordedActionAsync(ActionClassID.KeyboardKeyPress,
            new ActionParameters { KeyboardKeyPress = parameters }, cancellationToken);
    }

    /// <summary>
    /// Releases <paramref name="key"/> on the target computer, holding <paramref name="modifiers"/>.
    /// </summary>
    public Task KeyUpAsync(Key key, ModifierKeys modifiers = ModifierKeys.None,
        CancellationToken cancellationToken = default)
    {
        var parameters = new ActionParameters_KeyboardKey_Release { KeyName = key.Value };
        parameters.ModifierKeyNames.AddRange(ToModifierNames(modifiers));
        return RunRecordedActionAsync(ActionClassID.KeyboardKeyRelease,
            new ActionParameters { KeyboardKeyRelease = parameters }, cancellationToken);
    }

    /// <summary>
    /// Taps <paramref name="key"/> on the target computer (press and release), optionally repeated.
    /// </summary>
    public async Task KeyTapAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, int count = 1,
        CancellationToken cancellationToken = default)
    {
        // Each repetition is a separate action confirmed before the next one, so a count of 3
        // costs three full send-and-poll cycles. A count of zero or less sends nothing.
        for (var i = 0; i < count; i++)
        {
            // The parameters are rebuilt on every iteration rather than reused, so each request
            // carries its own message.
            var parameters = new ActionParameters_KeyboardKey_PressAndRelease { KeyName = key.Value };
            parameters.ModifierKeyNames.AddRange(ToModifierNames(modifiers));
            await RunRecordedActionAsync(ActionClassID.KeyboardKeyPressAndRelease,
                new ActionParameters { KeyboardKeyPressAndRelease = parameters }, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists the displays driven by the target computer.
    /// </summary>
    public async Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(
        CancellationToken cancellationToken = default)
    {
        var response = await ActiveConnection().Stub
            .GetDisplayInformationAsync(new Request_Void(), cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return response.Displays.Select(d => new DisplayInfo(
                (int)d.DisplayID,
                string.IsNullOrEmpty(d.Name) ? null : d.Name,
                (int)d.SizeInPixels.Width,
                (int)d.SizeInPixels.Height))
            .ToList();
    }

    /// <summary>
    /// The target computer's active (currently driven) display, resolved from <see cref="ControllerEndpoint.Display"/>.
    /// </summary>
    public async Task<DisplayInfo> GetActiveDisplayAsync(
        CancellationToken cancellationToken = default)
    {
        var targetComputer = RequireActiveTargetComputer();
        var activeDisplayId = targetComputer.Display;
        var displays = await ListDisplaysAsync(cancellationToken).ConfigureAwait(false);
        var active = displays.FirstOrDefault(d => d.Id == activeDisplayId);
        if (active != null)
        {
            return active;
        }

        // The list of valid ids is built only for the error message. "none" makes it clear that
        // the controller reported no displays at all.
        var availableIds = displays.Count > 0
            ? string.Join(", ", displays.Select(d => d.Id))
            : "none";
        throw new BridaVanControllerException(
            $"Display {activeDisplayId} not found on target computer " +
            $"'{targetComputer.Description}' " +
            $"(session_guid={targetComputer.SessionGuid}). " +
            $"Available display ids: {availableIds}. " +
            "Call `SetDisplayAsync()` with a valid id, or `ListDisplaysAsync()` to inspect.");
    }

    /// <summary>
    /// Sets the target computer's active display to <paramref name="display"/>.
    /// The session endpoint's <see cref="ControllerEndpoint.Display"/> is only updated after the controller
    /// acknowledges the change; on failure it keeps its previous value.
    /// </summary>
    public async Task SetDisplayAsync(int display = 1, CancellationToken cancellationToken = default)
    {
        var connection = ActiveConnection();
        await connection.Stub
            .SetActiveDisplayAsync(new Request_SetActiveDisplay { DisplayID = (uint)display }, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // The endpoint's display is assigned only after the RPC returns. If the call throws, this
        // line is skipped and the previous display stays in effect for screenshots and lookups.
        RequireActiveTargetComputer().Display = display;
    }

    /// <summary>
    /// Runs <paramref name="command"/> as a recorded action on the target computer, waiting up to
    /// <paramref name="timeoutMs"/> milliseconds.
    /// </summary>
    public Task RunCommandAsync(string command, int timeoutMs = 30000,
        CancellationToken cancellationToken = default)
    {
        return RunRecordedActionAsync(ActionClassID.RunCommand,
            new ActionParameters
            {
                Runcommand = new ActionParameters_RunCommand
                    { Command = command, TimeoutInMilliseconds = (uint)timeoutMs }
            }, cancellationToken);
    }

    /// <summary>
    /// Lists the windows on the target computer.
    /// </summary>
    public async Task<IReadOnlyList<WindowInfo>> ListWindowsAsync(
        CancellationToken cancellationToken = default)
    {
        var connection = ActiveConnection();
        var processes = await connection.Stub
            .GetProcessListAsync(new Request_GetProcessList { GetExtendedInfo = true }, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var windows = new List<WindowInfo>();
        foreach (var process in processes.Processes)
        {
            // Processes reporting HasWindow false are skipped to save one GetWindowList round trip
            // each. A process with no extended info does not match the pattern and is still
            // queried.
            if (process.ExtendedInfo is { HasWindow: false })
            {
                continue;
            }

            // One RPC per windowed process, issued in sequence, so listing time grows with the
            // number of processes.
            var windowsResponse = await connection.Stub
                .GetWindowListAsync(new Request_GetWindowList { ProcessID = process.ID }, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            foreach (var window in windowsResponse.Windows)
            {
                windows.Add(new WindowInfo(
                    (long)process.ID,
                    string.IsNullOrEmpty(process.Name) ? null : process.Name,
                    (long)window.ID,
                    string.IsNullOrEmpty(window.Name) ? null : window.Name));
            }
        }

        return windows;
    }

    /// <summary>
    /// Sets the active window on the target computer by <paramref name="processId"/> and <paramref name="windowId"/>.
    /// </summary>
    public async Task<int> SetActiveWindowAsync(long processId, long windowId,
        CancellationToken cancellationToken = default)
    {
        var connection = ActiveConnection();
        var before = await connection.Stub
            .GetDisplayInformationAsync(new Request_Void(), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        await connection.Stub
            .SetActiveWindowAsync(
                new Request_SetActiveWindow { ProcessID = (ulong)processId, WindowID = (ulong)windowId },
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var after = await connection.Stub
            .GetDisplayInformationAsync(new Request_Void(), cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var countAfter = after.Displays.Count;

        // Success is inferred from the display count alone. Activating a window is expected to add
        // a virtual display, so a count that did not grow is treated as failure even when the
        // SetActiveWindow call itself returned normally. If another client changes the displays
        // between the two reads, the result can be misread either way.
        if (countAfter <= before.Displays.Count)
        {
            throw new BridaVanControllerException(
                $"Failed to set active window {windowId} for process {processId}: " +
                "the controller added no virtual display (the window id may be invalid or not owned by the process).");
        }

        // The value returned is the total number of displays after the change, not an index or id
        // of the window's display.
        return countAfter;
    }

    /// <summary>
    /// The target computer's system information.
    /// </summary>
    public async Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetSystemInfo",
                [
                    new JsonArray(
                        "platform",
                        "label",
                        "version",
                        "architecture")
                ],
                cancellationToken)
            .ConfigureAwait(false);
        var result = response[ResponseProperty];
        return new SystemInfo(
            result?["platform"]?.GetValue<string>(),
            result?["label"]?.GetValue<string>(),
            result?["version"]?.GetValue<string>(),
            result?["architecture"]?.GetValue<string>());
    }

    /// <summary>
    /// The names of the files in <paramref name="absoluteDirectoryPath"/> on the target computer.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetFileNamesAsync(string absoluteDirectoryPath,
        CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetFileNames", [absoluteDirectoryPath], cancellationToken)
            .ConfigureAwait(false);
        // A missing fileNames array gives an empty list. Null or empty entries are dropped, so the
        // result can be shorter than the array the controller sent.
        return response[ResponseProperty]?["fileNames"]?.AsArray()
            .Select(node => node?.GetValue<string>() ?? "")
            .Where(name => !string.IsNullOrEmpty(name))
            .ToList() ?? [];
    }

    /// <summary>
    /// Fetches the file at <paramref name="path"/> on the target computer.
    /// </summary>
    public async Task<byte[]> GetFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetFile", [path], cancellationToken).ConfigureAwait(false);
        var content = response[ResponseProperty]?["file"]?["content"]?.GetValue<string>()
                      ?? throw new BridaVanControllerException("GetFile returned no content for: " + path);
        // The content arrives as base64 text. Malformed text throws FormatException from the
        // conversion, not a controller exception.
        return Convert.FromBase64String(content);
    }

    /// <summary>
    /// Removes all virtual displays on the target computer. Called on connect when clean-up
    /// is enabled.
    /// </summary>
    public async Task RemoveVirtualDisplaysAsync(CancellationToken cancellationToken = default)
    {
        await SendCommandAsync("RemoveVirtualDisplays", null, cancellationToken).ConfigureAwait(false);
    }

    private ControllerEndpoint RequireActiveTargetComputer()
    {
        // Single target computer: the session endpoint is always the target every command acts on.
        return Endpoint;
    }

    private AgentOSConnection ActiveConnection()
    {
        return Endpoint.Connection;
    }

    /// <summary>
    /// ActionPoll-confirmation attempts after the action's estimated duration.
    /// </summary>
    internal int ActionPollRetries { get; set; } = DefaultActionPollRetries;

    /// <summary>
    /// How long a screenshot RPC may block before failing; a frozen capture otherwise has no end.
    /// </summary>
    internal TimeSpan ScreenshotTimeout { get; set; } = DefaultScreenshotTimeout;

    private static BridaVan.Interop.Controller.V1.MouseButton ToInteropButton(MouseButton button)
    {
        return button switch
        {
            MouseButton.Left => BridaVan.Interop.Controller.V1.MouseButton.Left,
            MouseButton.Middle => BridaVan.Interop.Controller.V1.MouseButton.Middle,
            MouseButton.Right => BridaVan.Interop.Controller.V1.MouseButton.Right,
            _ => BridaVan.Interop.Controller.V1.MouseButton.Undefined
        };
    }

    /// <summary>
    /// Declaration order: Command, Alt, Control, Shift, RightShift.
    /// </summary>
    private static IEnumerable<string> ToModifierNames(ModifierKeys modifiers)
    {
        if (modifiers.HasFlag(ModifierKeys.Command))
        {
            yield return "command";
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            yield return "alt";
        }

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            yield return "control";
        }

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            yield return "shift";
        }

        if (modifiers.HasFlag(ModifierKeys.RightShift))
        {
            yield return "right_shift";
        }
    }

    private static int ReadLength(JsonNode? node)
    {
        if (node == null)
        {
            throw new BridaVanControllerException("Missing coordinate in controller response.");
        }

        // The controller may send fractional coordinates. They are rounded to the nearest integer
        // with Math.Round's default banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
        return (int)Math.Round(node.GetValue<double>());
    }

    /// <summary>
    /// Runs a scroll of a given direction with an explicit raw delta instead of a whole number of
    /// <c>WHEEL_DELTA</c> ticks.
    /// </summary>
    private Task RunScrollActionAsync(MouseWheelScrollDirection direction, int delta,
        CancellationToken cancellationToken)
    {
        return RunRecordedActionAsync(ActionClassID.MouseWheelScroll,
            new ActionParameters
            {
                MouseWheelScroll = new ActionParameters_MouseWheelScroll
                {
                    Direction = direction,
                    DeltaType = MouseWheelDeltaType.MouseWheelDeltaRaw,
                    Delta = delta,
                    Milliseconds = ScrollDurationMs
                }
            }, cancellationToken);
    }

    /// <summary>
    /// Sends one recorded action and returns only after the controller reports that same action
    /// finished, so callers see input as complete, not merely queued. The worst case wait is the
    /// controller's estimate plus ActionPollRetries times PostActionWait; with the defaults (100
    /// polls of 0.1s) and an estimate of 500 ms, that is 0.5 + 10.0 = 10.5s before the timeout
    /// exception.
    /// </summary>
    private async Task RunRecordedActionAsync(ActionClassID actionClassId,
        ActionParameters parameters, CancellationToken cancellationToken)
    {
        var connection = ActiveConnection();
        var response = await connection.Stub
            .RunRecordedActionAsync(
                new Request_RunRecordedAction
                {
                    SessionInfo = connection.SessionInfo,
                    ActionClassID = actionClassId,
                    ActionParameters = parameters
                }, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // The controller reports how long the action is expected to take; give that lead time,
        // then confirm via ActionPoll (PollEventID.ActionFinished) rather than assuming completion.
        if (response.RequiredMilliseconds > 0)
        {
            await Task.Delay((int)response.RequiredMilliseconds, cancellationToken).ConfigureAwait(false);
        }

        // With ActionPollRetries at zero, no poll is made and the method throws at once after the
        // estimated delay, even if the action did finish.
        for (var attempt = 0; attempt < ActionPollRetries; attempt++)
        {
            var pollResponse = await connection.Stub
                .PollAsync(
                    new Request_Poll
                    {
                        SessionInfo = connection.SessionInfo,
                        PollEventID = PollEventID.ActionFinished
                    }, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // A finished event for another action id does not count. Only a match with the id
            // returned for this request ends the wait; anything else, including a response with no
            // event parameters, leads to another poll.
            if (pollResponse.PollEventParameters?.ActionFinished?.ActionID == response.ActionID)
            {
                return;
            }

            // The pause comes after a failed poll, never before the first one, so an action that
            // is already done costs a single round trip.
            await Task.Delay(PostActionWait, cancellationToken).ConfigureAwait(false);
        }

        var targetComputer = RequireActiveTargetComputer();
        // This figure is used only to build the message and the exception's timeout value. It has
        // no effect on how long the loop waited.
        var requiredSeconds = response.RequiredMilliseconds / 1000.0;
        var pollWindowSeconds = ActionPollRetries * PostActionWait.TotalSeconds;
        var timeoutSeconds = requiredSeconds + pollWindowSeconds;
        throw new BridaVanControllerOperationTimeoutException(
            $"Action did not finish on target computer " +
            $"'{targetComputer.Description}' " +
            $"(session_guid={targetComputer.SessionGuid}) within {timeoutSeconds:0.00}s (the controller's estimate of {requiredSeconds:0.00}s, " +
            $"then {ActionPollRetries} polls of {PostActionWait.TotalSeconds:0.00}s). " +
            $"Action class id: {actionClassId}.",
            timeoutSeconds);
    }

    private async Task<JsonObject> SendCommandAsync(string commandName, JsonArray? parameters,
        CancellationToken cancellationToken)
    {
        var message = SendProtocol.BuildRequest(
            RequireActiveTargetComputer().SessionGuid, commandName, parameters);
        try
        {
            var response = await ActiveConnection().Stub
                .SendAsync(new Request_Send { Message = message }, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return SendProtocol.ParseResponse(response.Message);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.InvalidArgument)
        {
            throw new BridaVanControllerInvalidCommandException(
                ex.Status.Detail);
        }
    }
}
