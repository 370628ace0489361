using System.Text.Json.Nodes;
using BridaVan.Imaging;
using BridaVan.Interop.Controller.V1;
using BridaVan.Reporting;
using BridaVan.Tools.Computer;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace BridaVan.Tools.BridaVanController;

/// <summary>An <see cref="IAgentOs"/> backed by one or more managed target computers.</summary>
/// <remarks>
/// <para>Connections, sessions, recordings and per-computer sends are owned by
/// <see cref="ComputerTargetPool"/>.
/// <see cref="MultiComputerTargetAgentOs"/> calls go to the computer chosen in the pool.</para>
/// </remarks>
/// <param name="reporter">Reporter for message and screenshot output.</param>
/// <param name="display">Default display when no target computer spec is given.</param>
/// <param name="targetComputers">The managed target computers. Defaults to a single
/// <see cref="LocalComputerTarget"/>.</param>
/// <param name="logger">Optional logger.</param>
public class MultiComputerTargetAgentOs : IAgentOs, IAsyncDisposable
{
    /// <summary>
    /// Delay between <c>Poll</c> attempts while waiting for an action to finish. Matches
    /// the reference client's <c>POST_ACTION_WAIT</c> pacing (100 ms).
    /// </summary>
    private static readonly TimeSpan PostActionWait = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Default number of <c>Poll</c> attempts after an action has been scheduled. Matches
    /// the reference's <c>POLL_RETRIES</c> (100) so the post-required-wait total stays
    /// within the same 10 s budget.
    /// </summary>
    private const int DefaultActionPollRetries = 100;

    /// <summary>
    /// Default upper bound on the round-trip latency for a screenshot request before the client
    /// considers the controller unresponsive and raises the friendly diagnostic exception. 30 s
    /// is comfortably above a healthy capture (sub-second even on busy screens) while staying
    /// well below the user-facing inertia of the compound call's own deadline.
    /// </summary>
    private static readonly TimeSpan DefaultScreenshotTimeout = TimeSpan.FromSeconds(30);

    internal int ActionPollRetries { get; set; } = DefaultActionPollRetries;

    internal TimeSpan ScreenshotTimeout { get; set; } = DefaultScreenshotTimeout;

    /// <summary>Report source for controller RPC actions (BridaVanController/AgentOs.py parity).</summary>
    private const string ReporterSource = "AgentOS";

    private readonly IReporter _reporter;
    private readonly ILogger? _logger;

    public MultiComputerTargetAgentOs(
        IReporter? reporter = null,
        int display = 1,
        IReadOnlyList<ComputerTarget>? targetComputers = null,
        ILogger? logger = null) : base()
    {
        _reporter = reporter ?? NullReporter.Instance;
        _logger = logger;
        // An empty list is treated the same as null. Either way, a single local target on the
        // given display is created, and the pool is never built empty from here.
        if (targetComputers == null || targetComputers.Count == 0)
        {
            targetComputers = [
                new LocalComputerTarget(
                    display: display,
                    connectOnDefault: true,
                    logger: logger,
                    attachPersistentSession: true)
            ];
        }
        else if (logger != null)
        {
            // The logger is pushed only onto targets the caller supplied. The default local target
            // gets the logger through its constructor instead.
            foreach (var target in targetComputers)
            {
                target.Logger = logger;
            }
        }

        TargetComputerPool = new ComputerTargetPool(targetComputers);
    }

    /// <summary>The pool of managed target computers and the active member.</summary>
    public ComputerTargetPool TargetComputerPool { get; }

    /// <summary>Indicates whether the active target computer has an attached session.</summary>
    public bool IsConnected => TargetComputerPool.IsConnected;

    /// <inheritdoc cref="IAgentOs.ConnectAsync"/>
    public virtual Task ConnectAsync(CancellationToken cancellationToken = default) =>
        TargetComputerPool.ConnectAsync(cancellationToken);

    /// <inheritdoc cref="IAgentOs.DisconnectAsync"/>
    public virtual Task DisconnectAsync(CancellationToken cancellationToken = default) =>
        TargetComputerPool.DisconnectAsync(cancellationToken);

    /// <summary>
    /// Starts recorded execution on the active target computer's recorder (parity with the
    /// reference <c>start_execution</c>, client-side in this managed port).
    /// </summary>
    public virtual Task StartExecutionAsync(CancellationToken cancellationToken = default) =>
        TargetComputerPool.StartExecutionAsync(cancellationToken);

    /// <summary>
    /// Ends recorded execution on the active target computer's recorder (parity with the
    /// reference <c>stop_execution</c>).
    /// </summary>
    public virtual Task StopExecutionAsync(CancellationToken cancellationToken = default) =>
        TargetComputerPool.StopExecutionAsync(cancellationToken);

    /// <summary>Protected accessor used by managed subclasses to emit reporter messages.</summary>
    protected IReporter Reporter => _reporter;

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // DisconnectAsync closes attached sessions and disposes connections.
        await DisconnectAsync().ConfigureAwait(false);
        // There is no finalizer in this class. The call keeps the standard dispose pattern for
        // derived types.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Adds a managed target computer (parity with the reference
    /// <c>add_agent_os_target_computer</c>), preserving connection state.
    /// </summary>
    public async Task<ComputerTarget> AddAgentOsTargetComputerAsync(
        ComputerTarget targetComputer,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"add_agent_os_target_computer({targetComputer})",
            null);
        // The caller's target is changed in place, so its logger is replaced by this instance's
        // logger whenever one was given.
        if (_logger != null)
        {
            targetComputer.Logger = _logger;
        }

        await TargetComputerPool.AddAsync(targetComputer, cancellationToken).ConfigureAwait(false);
        return targetComputer;
    }

    /// <summary>
    /// Resets managed target computers (parity with the reference
    /// <c>reset_agent_os_target_computers</c>). Disconnects, removes all target computers,
    /// and re-adds the given ones, reconnecting when it was previously connected.
    /// </summary>
    public async Task ResetAgentOsTargetComputersAsync(
        IReadOnlyList<ComputerTarget>? targetComputers = null,
        CancellationToken cancellationToken = default)
    {
        var description = targetComputers == null
            ? "None"
            : "[" + string.Join(", ", targetComputers) + "]";
        _reporter.AddMessage(
            ReporterSource,
            $"reset_agent_os_target_computers({description})",
            null);

        // The connection state is read before the disconnect so the reconnect decision reflects
        // the state at entry.
        var wasConnected = IsConnected;
        if (wasConnected)
        {
            await DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }

        // The pool is reset after the disconnect, so sessions are closed while their targets are
        // still in the pool.
        await TargetComputerPool.ResetAsync(cancellationToken).ConfigureAwait(false);

        // When targetComputers is null, the pool is left empty and is never reconnected, even if
        // it was connected before.
        if (targetComputers != null)
        {
            foreach (var target in targetComputers)
            {
                if (_logger != null)
                {
                    target.Logger = _logger;
                }

                await TargetComputerPool.AddAsync(target, cancellationToken).ConfigureAwait(false);
            }

            // The pool reconnects once, after all targets are added, so the connect applies to the
            // final set and not to each target added along the way.
            if (wasConnected)
            {
                await ConnectAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Describes all managed target computers (parity with the reference
    /// <c>describe_agent_os_target_computers</c>).</summary>
    public IReadOnlyList<string> DescribeAgentOsTargetComputers()
    {
        _reporter.AddMessage(ReporterSource, "describe_agent_os_target_computers()", null);
        // The descriptions are reported twice, as a call entry and a result entry, to match the
        // reporting of other calls.
        var descriptions = TargetComputerPool.Describe();
        _reporter.AddMessage(
            ReporterSource,
            $"describe_agent_os_target_computers() -> [" +
            string.Join(", ", descriptions.Select(d => $"'{d}'")) + "]",
            null);
        return descriptions;
    }

    /// <summary>
    /// Returns the BridaVan target computer id of the active managed computer.
    /// </summary>
    public string GetCurrentComputerTargetId(bool report = true)
    {
        if (report)
        {
            _reporter.AddMessage(ReporterSource, $"get_current_computer_target_id()", null);
        }

        // When report is false, the lookup makes no reporter entries at all, so it can be used
        // internally without adding to the log.
        var id = RequireActiveTargetComputer().ComputerId;
        if (report)
        {
            _reporter.AddMessage(ReporterSource, $"get_current_computer_target_id() -> '{id}'", null);
        }

        return id;
    }

    /// <summary>Switches the active target computer by id, connecting it if needed (parity
    /// with the reference <c>switch_agent_os_target_computer</c>).</summary>
    public async Task<ComputerTarget> SwitchAgentOsTargetComputerAsync(
        string computerId,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(ReporterSource, $"switch_agent_os_target_computer('{computerId}')", null);
        var selected = await TargetComputerPool.SwitchAsync(computerId, cancellationToken)
            .ConfigureAwait(false);
        _reporter.AddMessage(ReporterSource, $"switch_agent_os_target_computer('{computerId}') -> {selected}", null);
        return selected;
    }

    /// <summary>
    /// Temporarily switches the active target computer by id; disposing the returned value
    /// switches back to the previously active computer.
    /// </summary>
    public async Task<IAsyncDisposable> TemporarySelectAsync(
        string computerId,
        CancellationToken cancellationToken = default)
    {
        // The previous computer must be read before switching, because the switch changes
        // TargetComputerPool.Active.
        var previous = TargetComputerPool.Active;
        _reporter.AddMessage(
            ReporterSource,
            $"temporary_select('{computerId}') [previous={previous?.ToString() ?? "None"}]",
            null);
        await SwitchAgentOsTargetComputerAsync(computerId, cancellationToken).ConfigureAwait(false);
        return new TemporarySelection(this, computerId, previous);
    }

    private sealed class TemporarySelection(
        MultiComputerTargetAgentOs agentOs,
        string computerId,
        ComputerTarget? previous) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // The method switches back only when there was a previous computer and it differs from
            // the one selected. With no previous computer, the temporary selection stays active
            // after disposal, and the "restored" message is still reported.
            if (previous is not null && previous.ComputerId != computerId)
            {
                // No cancellation token is passed here, so restoring cannot be cancelled by the
                // caller's token.
                await agentOs.SwitchAgentOsTargetComputerAsync(previous.ComputerId)
                    .ConfigureAwait(false);
            }

            agentOs._reporter.AddMessage(
                ReporterSource,
                $"temporary_select('{computerId}') -> restored",
                null);
        }
    }

    public async Task<ImageData> ScreenshotAsync(
        CancellationToken cancellationToken = default)
    {
        var image = await CaptureScreenAsync(cancellationToken).ConfigureAwait(false);
        _reporter.AddMessage(ReporterSource, "screenshot()", image);
        return image;
    }

    private async Task<ImageData> CaptureScreenAsync(CancellationToken cancellationToken)
    {
        // The connection is taken before the active target so that a disconnected state fails
        // first. Both come from the same active pool member.
        var connection = ActiveConnection();
        var targetComputer = RequireActiveTargetComputer();
        var request = new Request_CaptureScreen
        {
            SessionInfo = connection.SessionInfo,
            CaptureParameters = new CaptureParameters
            {
                DisplayID = (uint) targetComputer.Display,
            },
        };

        Response_CaptureScreen response;
        try
        {
            // The deadline is absolute and computed per call, so a ScreenshotTimeout change takes
            // effect on the next capture. Only a deadline timeout is turned into the friendly
            // exception; cancellation and other RPC errors propagate unchanged.
            response = await connection.Stub
                .CaptureScreenAsync(
                    request,
                    deadline: DateTime.UtcNow + ScreenshotTimeout,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.DeadlineExceeded)
        {
            throw new BridaVanControllerOperationTimeoutException(
                $"The screenshot could not be taken: target computer " +
                $"'{targetComputer.Description}' did not answer within " +
                $"{ScreenshotTimeout.TotalSeconds:0.#}s. The controller, or the device whose " +
                "screen it captures, is not responding. Restart the controller and check the " +
                "device's connection.",
                ScreenshotTimeout.TotalSeconds);
        }

        var bmp = response.Bitmap;
        // The controller bitmap is read as BGRA. Its unsigned width and height are cast to int.
        return ImageData.FromBgra((int) bmp.Width, (int) bmp.Height, bmp.Data.Span);
    }

    /// <summary>
    /// Annotates <paramref name="point"/> on a fresh screenshot when the reporter wants images,
    /// otherwise reports the message without one. Screenshots are taken only when the reporter
    /// actually wants them (a reporter without image support, such as a file reporter, never keeps
    /// the image, and annotating only to have it dropped was wasted work on top of the capture).
    /// </summary>
    private async Task ReportWithAnnotatedScreenshotAsync(
        string message,
        (int X, int Y) point,
        CancellationToken cancellationToken)
    {
        // When images are wanted, every annotated report costs a full extra screen capture before
        // the action runs.
        if (_reporter.WantsImages)
        {
            var screenshot = await CaptureScreenAsync(cancellationToken).ConfigureAwait(false);
            _reporter.AddMessage(
                ReporterSource,
                message,
                ImageAnnotator.Annotate(screenshot, [point]));
        }
        else
        {
            _reporter.AddMessage(ReporterSource, message, null);
        }
    }

    public async Task MouseMoveAsync(
        int x,
        int y,
        int durationMs = 500,
        CancellationToken cancellationToken = default)
    {
        // The report and its screenshot come before the move, so the image shows the screen before
        // the pointer moves, with the target point marked.
        await ReportWithAnnotatedScreenshotAsync(
            $"mouse_move({x}, {y}, duration={durationMs})",
            (x, y),
            cancellationToken).ConfigureAwait(false);

        await RunRecordedActionAsync(
            ActionClassID.MouseMove,
            new ActionParameters
            {
                MouseMove = new ActionParameters.Types.MouseMove
                {
                    Position = new Coordinate2 { X = x, Y = y },
                    Milliseconds = (uint) durationMs,
                },
            },
            cancellationToken).ConfigureAwait(false);
    }

    public Task ClickAsync(
        MouseButton button = MouseButton.Left,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"click(\"{button}\", {count})",
            null);

        return RunRecordedActionAsync(
            ActionClassID.MouseButtonPressAndRelease,
            new ActionParameters
            {
                MouseButtonPressAndRelease = new ActionParameters.Types.MouseButton_PressAndRelease
                {
                    MouseButton = ToInteropButton(button),
                    Count = (uint) count,
                },
            },
            cancellationToken);
    }

    public Task MouseDownAsync(
        MouseButton button = MouseButton.Left,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"mouse_down(\"{button}\")",
            null);

        return RunRecordedActionAsync(
            ActionClassID.MouseButtonPress,
            new ActionParameters
            {
                MouseButtonPress = new ActionParameters.Types.MouseButton_Press
                {
                    MouseButton = ToInteropButton(button),
                },
            },
            cancellationToken);
    }

    public Task MouseUpAsync(
        MouseButton button = MouseButton.Left,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"mouse_up(\"{button}\")",
            null);

        return RunRecordedActionAsync(
            ActionClassID.MouseButtonRelease,
            new ActionParameters
            {
                MouseButtonRelease = new ActionParameters.Types.MouseButton_Release
                {
                    MouseButton = ToInteropButton(button),
                },
            },
            cancellationToken);
    }

    public async Task MouseScrollAsync(
        int dx,
        int dy,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"mouse_scroll({dx}, {dy})",
            null);

        // A zero delta on an axis sends nothing. When both are non-zero, horizontal runs and
        // finishes before vertical starts, and each waits for its own completion.
        if (dx != 0)
        {
            await RunScrollActionAsync(
                MouseWheelScrollDirection.Horizontal,
                dx,
                cancellationToken).ConfigureAwait(false);
        }

        if (dy != 0)
        {
            await RunScrollActionAsync(
                MouseWheelScrollDirection.Vertical,
                dy,
                cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetMousePosition", null, cancellationToken)
            .ConfigureAwait(false);

        // A missing "response" or "position" object becomes a controller exception instead of a
        // null dereference later.
        var position = response["response"]?["position"]
            ?? throw new BridaVanControllerException("GetMousePosition returned no position.");

        // Coordinates may arrive as fractional numbers. They are rounded to the nearest int, so
        // 12.5 becomes 12 under the default banker's rounding.
        var x = ReadLength(position["x"]);
        var y = ReadLength(position["y"]);
        var result = new Point(x, y);
        _reporter.AddMessage(ReporterSource, $"get_mouse_position() -> {result}", null);
        return result;
    }

    public async Task SetMousePositionAsync(
        int x,
        int y,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"set_mouse_position({x}, {y})",
            null);

        // The command takes a JSON array of positional arguments, so the coordinate object is
        // wrapped as its single element.
        var parameters = new JsonArray(new JsonObject
        {
            ["x"] = x,
            ["y"] = y,
        });

        await SendCommandAsync("SetMousePosition", parameters, cancellationToken).ConfigureAwait(false);
    }

    public Task TypeAsync(
        string text,
        int typingSpeed = 50,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"type(\"{text}\", {typingSpeed})",
            null);

        return RunRecordedActionAsync(
            ActionClassID.KeyboardTypeUnicodeText,
            new ActionParameters
            {
                KeyboardTypeUnicodeText = new ActionParameters.Types.KeyboardType_UnicodeText
                {
                    Text = Google.Protobuf.ByteString.CopyFrom(
                        System.Text.Encoding.Unicode.GetBytes(text)),
                    TypingSpeed = (uint) typingSpeed,
                    TypingSpeedValue = TypingSpeedValue.CharactersPerSecond,
                },
            },
            cancellationToken);
    }

    public Task KeyDownAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"keyboard_pressed(\"{key}\", {modifiers})",
            null);

        var keyParameters = new ActionParameters.Types.KeyboardKey_Press
        {
            KeyName = key.Value,
        };
        keyParameters.ModifierKeyNames.AddRange(ToModifierNames(modifiers));

        return RunRecordedActionAsync(
            ActionClassID.KeyboardKeyPress,
            new ActionParameters { KeyboardKeyPress = keyParameters },
            cancellationToken);
    }

    public Task KeyUpAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"keyboard_release(\"{key}\", {modifiers})",
            null);

        var keyParameters = new ActionParameters.Types.KeyboardKey_Release
        {
            KeyName = key.Value,
        };
        keyParameters.ModifierKeyNames.AddRange(ToModifierNames(modifiers));

        return RunRecordedActionAsync(
            ActionClassID.KeyboardKeyRelease,
            new ActionParameters { KeyboardKeyRelease = keyParameters },
            cancellationToken);
    }

    public async Task KeyTapAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"keyboard_tap(\"{key}\", {modifiers}, {count})",
            null);

        // Each tap is a separate recorded action that is awaited to completion before the next
        // one. A count of 0 or less sends nothing, but it is still reported.
        for (var i = 0; i < count; i++)
        {
            // A new parameter object is built on each pass, because the repeated modifier list
            // would collect duplicates if one object were reused.
            var keyParameters = new ActionParameters.Types.KeyboardKey_PressAndRelease
            {
                KeyName = key.Value,
            };
            keyParameters.ModifierKeyNames.AddRange(ToModifierNames(modifiers));

            await RunRecordedActionAsync(
                ActionClassID.KeyboardKeyPressAndRelease,
                new ActionParameters { KeyboardKeyPressAndRelease = keyParameters },
                cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(
        CancellationToken cancellationToken = default)
    {
        var connection = ActiveConnection();
        var response = await connection.Stub
            .GetDisplayInformationAsync(new Request_Void(), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // An empty display name becomes null, so callers can tell "no name" apart from a named
        // display.
        var displays = response.Displays.Select(static d => new DisplayInfo(
            id: (int) d.DisplayID,
            name: string.IsNullOrEmpty(d.Name) ? null : d.Name,
            width: (int) d.SizeInPixels.Width,
            height: (int) d.SizeInPixels.Height)).ToList();
        _reporter.AddMessage(
            ReporterSource,
            "list_displays() -> " + string.Join<DisplayInfo>(",", displays),
            null);
        return displays;
    }

    public async Task<DisplayInfo> GetActiveDisplayAsync(
        CancellationToken cancellationToken = default)
    {
        var targetComputer = RequireActiveTargetComputer();
        var activeDisplayId = targetComputer.Display;
        var displays = await ListDisplaysAsync(cancellationToken).ConfigureAwait(false);
        // The display is matched against the id cached on the target, not one queried from the
        // controller. A stale cache shows up as the not-found error below.
        var activeDisplay = displays.FirstOrDefault(d => d.Id == activeDisplayId);
        if (activeDisplay is not null)
        {
            return activeDisplay;
        }

        var available = displays.Count > 0
            ? string.Join(", ", displays.Select(static d => d.Id))
            : "none";
        throw new BridaVanControllerException(
            $"Display {activeDisplayId} not found on target computer " +
            $"'{targetComputer.Description}' " +
            $"(session_guid={targetComputer.SessionGuid}). " +
            $"Available display ids: {available}. " +
            $"Call `SetDisplayAsync()` with a valid id, or `ListDisplaysAsync()` to inspect.");
    }

    public async Task SetDisplayAsync(
        int display = 1,
        CancellationToken cancellationToken = default)
    {
        var connection = ActiveConnection();
        // The cached display is updated only after the controller accepts the change. If the RPC
        // fails, the target keeps its old display.
        await connection.Stub
            .SetActiveDisplayAsync(
                new Request_SetActiveDisplay
                {
                    DisplayID = (uint) display,
                },
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        RequireActiveTargetComputer().Display = display;
        _reporter.AddMessage(
            ReporterSource,
            $"set_display({display})",
            null);
    }

    public Task RunCommandAsync(
        string command,
        int timeoutMs = 30000,
        CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(
            ReporterSource,
            $"run_command(\"{command}\", {timeoutMs})",
            null);

        return RunRecordedActionAsync(
            ActionClassID.RunCommand,
            new ActionParameters
            {
                Runcommand = new ActionParameters.Types.RunCommand
                {
                    Command = command,
                    TimeoutInMilliseconds = (uint) timeoutMs,
                },
            },
            cancellationToken);
    }

    public async Task<IReadOnlyList<WindowInfo>> ListWindowsAsync(
        CancellationToken cancellationToken = default)
    {
        var connection = ActiveConnection();
        var processes = await connection.Stub
            .GetProcessListAsync(
                new Request_GetProcessList { GetExtendedInfo = true },
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var windows = new List<WindowInfo>();
        foreach (var process in processes.Processes)
        {
            var extended = process.ExtendedInfo;
            // A process is skipped only when its extended info says it has no window. When
            // extended info is missing, the process is still queried, to avoid missing windows.
            if (extended is not null && !extended.HasWindow)
            {
                continue;
            }

            // One window-list round trip is made per process, so the cost grows with the number of
            // windowed processes.
            var windowList = await connection.Stub
                .GetWindowListAsync(
                    new Request_GetWindowList { ProcessID = process.ID },
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            foreach (var window in windowList.Windows)
            {
                windows.Add(new WindowInfo(
                    processId: (long) process.ID,
                    processName: string.IsNullOrEmpty(process.Name) ? null : process.Name,
                    windowId: (long) window.ID,
                    windowName: string.IsNullOrEmpty(window.Name) ? null : window.Name));
            }
        }

        _reporter.AddMessage(ReporterSource, $"list_windows() -> {windows.Count} window(s)", null);
        return windows;
    }

    public async Task<int> SetActiveWindowAsync(
        long processId,
        long windowId,
        CancellationToken cancellationToken = default)
    {
        var connection = ActiveConnection();
        // This "before" snapshot must be taken before SetActiveWindow is called; otherwise the
        // comparison below has no baseline.
        var before = await connection.Stub
            .GetDisplayInformationAsync(new Request_Void(), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        await connection.Stub
            .SetActiveWindowAsync(
                new Request_SetActiveWindow
                {
                    ProcessID = (ulong) processId,
                    WindowID = (ulong) windowId,
                },
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var after = await connection.Stub
            .GetDisplayInformationAsync(new Request_Void(), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Success is judged by the display count growing between the two queries, not by the
        // SetActiveWindow reply. The returned value is the new total display count, not a display
        // id.
        var count = after.Displays.Count;
        if (count <= before.Displays.Count)
        {
            throw new BridaVanControllerException(
                $"Failed to set active window {windowId} for process {processId}: " +
                "the controller added no virtual display (the window id may be invalid or " +
                "not owned by the process).");
        }

        _reporter.AddMessage(
            ReporterSource,
            $"set_active_window({processId}, {windowId}) -> display {count}",
            null);
        return count;
    }

    public async Task<SystemInfo> GetSystemInfoAsync(
        CancellationToken cancellationToken = default)
    {
        // The requested field names are sent as one nested array argument, and the reply is read
        // back by the same names. A missing field becomes null instead of throwing.
        var parameters = new JsonArray(new JsonArray("platform", "label", "version", "architecture"));
        var response = await SendCommandAsync("GetSystemInfo", parameters, cancellationToken)
            .ConfigureAwait(false);

        var payload = response["response"];
        var info = new SystemInfo(
            payload?["platform"]?.GetValue<string?>(),
            payload?["label"]?.GetValue<string?>(),
            payload?["version"]?.GetValue<string?>(),
            payload?["architecture"]?.GetValue<string?>());
        _reporter.AddMessage(ReporterSource, $"get_system_info() -> {info}", null);
        return info;
    }

    public async Task<IReadOnlyList<string>> GetFileNamesAsync(
        string absoluteDirectoryPath,
        CancellationToken cancellationToken = default)
    {
        var parameters = new JsonArray(absoluteDirectoryPath);
        var response = await SendCommandAsync("GetFileNames", parameters, cancellationToken)
            .ConfigureAwait(false);

        // Null and empty entries are dropped, and a missing list gives an empty result instead of
        // an error.
        var names = response["response"]?["fileNames"]
            ?.AsArray()
            .Select(static n => n?.GetValue<string?>() ?? string.Empty)
            .Where(static s => s.Length > 0)
            .ToList() ?? [];
        _reporter.AddMessage(
            ReporterSource,
            $"get_file_names({absoluteDirectoryPath}) -> {names.Count} entries",
            null);
        return names;
    }

    /// <summary>Returns the decoded bytes of the file at <paramref name="path"/> (parity with the
    /// reference <c>get_file</c>; the controller serves file content base64-encoded).</summary>
    public async Task<byte[]> GetFileAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        var parameters = new JsonArray(path);
        var response = await SendCommandAsync("GetFile", parameters, cancellationToken)
            .ConfigureAwait(false);

        // Only a missing content value throws. An empty string decodes to zero bytes, and
        // malformed base64 throws FormatException from Convert.
        var contentBase64 = response["response"]?["file"]?["content"]?.GetValue<string?>();
        if (contentBase64 is null)
        {
            throw new BridaVanControllerException($"GetFile returned no content for: {path}");
        }

        var bytes = Convert.FromBase64String(contentBase64);
        _reporter.AddMessage(ReporterSource, $"get_file({path}) -> {bytes.Length} bytes", null);
        return bytes;
    }

    /// <summary>Removes the controller's virtual displays (parity with the reference
    /// <c>remove_virtual_displays</c>), send-based.</summary>
    public async Task RemoveVirtualDisplaysAsync(CancellationToken cancellationToken = default)
    {
        _reporter.AddMessage(ReporterSource, "remove_virtual_displays()", null);
        await SendCommandAsync("RemoveVirtualDisplays", null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The managed target computer every <see cref="IAgentOs"/> call is sent to. Throws when no
    /// target computer is configured.
    /// </summary>
    private ComputerTarget RequireActiveTargetComputer() => TargetComputerPool.RequireActive();

    /// <summary>
    /// The connection of the active target computer. Throws when not connected.
    /// </summary>
    private ComputerTargetConnection ActiveConnection() => TargetComputerPool.ActiveConnection();

    private static BridaVan.Interop.Controller.V1.MouseButton ToInteropButton(MouseButton button) =>
        button switch
        {
            MouseButton.Left => BridaVan.Interop.Controller.V1.MouseButton.Left,
            MouseButton.Middle => BridaVan.Interop.Controller.V1.MouseButton.Middle,
            MouseButton.Right => BridaVan.Interop.Controller.V1.MouseButton.Right,
            _ => BridaVan.Interop.Controller.V1.MouseButton.Undefined,
        };

    private static IEnumerable<string> ToModifierNames(ModifierKeys modifiers)
    {
        // Modifier names always go out in this fixed order (command, alt, control, shift,
        // right_shift), whatever order the flags were set in.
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
        if (node is null)
        {
            throw new BridaVanControllerException("Missing coordinate in controller response.");
        }

        // A missing node throws here, but a node that is not a number fails inside GetValue with
        // its own exception.
        return (int) Math.Round(node.GetValue<double>());
    }

    private Task RunScrollActionAsync(
        MouseWheelScrollDirection direction,
        int delta,
        CancellationToken cancellationToken)
    {
        return RunRecordedActionAsync(
            ActionClassID.MouseWheelScroll,
            new ActionParameters
            {
                MouseWheelScroll = new ActionParameters.Types.MouseWheelScroll
                {
                    Direction = direction,
                    DeltaType = MouseWheelDeltaType.MouseWheelDeltaRaw,
                    Delta = delta,
                    Milliseconds = 50,
                },
            },
            cancellationToken);
    }

    /// <summary>
    /// Runs a recorded action through the controller and waits for it to complete, with
    /// parity to Python's <c>AgentOsFacade.run_recorded_action</c>: after
    /// <c>RequiredMilliseconds</c> elapses, the controller's <c>ActionFinished</c> event is
    /// polled until the returned <c>ActionID</c> shows up (up to
    /// <see cref="ActionPollRetries"/> attempts × 100ms).
    /// </summary>
    private async Task RunRecordedActionAsync(
        BridaVan.Interop.Controller.V1.ActionClassID actionClassId,
        BridaVan.Interop.Controller.V1.ActionParameters parameters,
        CancellationToken cancellationToken)
    {
        // The connection is captured once, so the whole run and poll sequence goes to one computer
        // even if the active computer changes while this awaits.
        var connection = ActiveConnection();
        var response = await connection.Stub
            .RunRecordedActionAsync(
                new BridaVan.Interop.Controller.V1.Request_RunRecordedAction
                {
                    SessionInfo = connection.SessionInfo,
                    ActionClassID = actionClassId,
                    ActionParameters = parameters,
                },
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // The controller reports how long the action needs. Polling starts only after that time,
        // so the retry budget covers only the time past the controller's own estimate.
        if (response.RequiredMilliseconds > 0)
        {
            await Task.Delay((int) response.RequiredMilliseconds, cancellationToken)
                .ConfigureAwait(false);
        }

        // Python parity: Poll up to 100 attempts (POLL_RETRIES),
        // POST_ACTION_WAIT (100 ms) between. Return on the first match.
        for (var attempt = 0; attempt < ActionPollRetries; attempt++)
        {
            var pollResponse = await connection.Stub
                .PollAsync(
                    new BridaVan.Interop.Controller.V1.Request_Poll
                    {
                        SessionInfo = connection.SessionInfo,
                        PollEventID = BridaVan.Interop.Controller.V1.PollEventID.ActionFinished,
                    },
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            var finishedId = pollResponse.PollEventParameters?.ActionFinished?.ActionID;
            // Only the ActionID returned for this request ends the wait. A finished event for some
            // other action, or an empty poll whose id is null, is not a match, so the loop goes on
            // polling.
            if (finishedId == response.ActionID)
            {
                return;
            }

            await Task.Delay(PostActionWait, cancellationToken).ConfigureAwait(false);
        }

        // The active computer is looked up again only to describe it in the message. Every RPC
        // above went through the connection captured at the start.
        var targetComputer = RequireActiveTargetComputer();
        // Worked example of the timeout figure: a controller estimate of 1500 ms with the default
        // 100 polls of 100 ms gives 1.5 s + 10.0 s = 11.50 s in the exception message and value.
        var requiredSeconds = response.RequiredMilliseconds / 1000.0;
        var pollBudgetSeconds = ActionPollRetries * PostActionWait.TotalSeconds;
        var totalTimeoutSeconds = requiredSeconds + pollBudgetSeconds;
        throw new BridaVanControllerOperationTimeoutException(
            $"Action did not finish on target computer " +
            $"'{targetComputer.Description}' " +
            $"(session_guid={targetComputer.SessionGuid}) within {totalTimeoutSeconds:0.00}s (the controller's estimate of {requiredSeconds:0.00}s, " +
            $"then {ActionPollRetries} polls of {PostActionWait.TotalSeconds:0.00}s). " +
            $"Action class id: {actionClassId}.",
            totalTimeoutSeconds);
    }

    private async Task<JsonObject> SendCommandAsync(
        string commandName,
        JsonArray? parameters,
        CancellationToken cancellationToken)
    {
        // The request carries the active target's session GUID. The connection below is looked up
        // again, so both must still refer to the same active target when the call is made.
        var request = SendProtocol.BuildRequest(
            RequireActiveTargetComputer().SessionGuid,
            commandName,
            parameters);

        try
        {
            var response = await ActiveConnection().Stub
                .SendAsync(
                    new Request_Send { Message = request },
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            return SendProtocol.ParseResponse(response.Message);
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.InvalidArgument)
        {
            throw new BridaVanControllerInvalidCommandException(e.Status.Detail);
        }
    }
}
