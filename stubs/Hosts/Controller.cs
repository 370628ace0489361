// Stand-in for the AgentOS controller: the gRPC ControllerAPI (BridaVan.Interop.Controller.V1, service generated in the
// library by build/Protos.targets) on its port (23000). One display of STUB_SCREEN pixels (default 1280x800) whose
// screenshot is a blank (white) BGRA bitmap; mouse and keyboard actions are acknowledged, finished at once and logged.
using BridaVan.Interop.Controller.V1;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace BridaVan.Stubs.Hosts;

public sealed class Controller(Controller.Screen screen, ILogger<Controller> log) : ControllerAPI.ControllerAPIBase
{
    /// <summary>The one display and the controller's state across calls.</summary>
    public sealed class Screen
    {
        public readonly uint Width, Height;
        public uint LastAction;
        public int X, Y;

        public Screen()
        {
            var size = (Environment.GetEnvironmentVariable("STUB_SCREEN") ?? "1280x800").Split('x');
            (Width, Height) = (uint.Parse(size[0]), uint.Parse(size[1]));
        }
    }

    private static Task<Response_Void> Done() => Task.FromResult(new Response_Void());

    public override Task<Response_StartSession> StartSession(Request_StartSession request, ServerCallContext context)
    {
        log.LogInformation("controller: session {Guid} started", request.SessionGUID);
        return Task.FromResult(new Response_StartSession { SessionInfo = new SessionInfo { SessionID = 1, SessionGUID = new GUID { HighPart = 1, LowPart = 1 } } });
    }

    public override Task<Response_Void> EndSession(Request_EndSession request, ServerCallContext context) => Done();
    public override Task<Response_Void> StartExecution(Request_StartExecution request, ServerCallContext context) => Done();
    public override Task<Response_Void> StopExecution(Request_StopExecution request, ServerCallContext context) => Done();
    public override Task<Response_Void> SetActiveDisplay(Request_SetActiveDisplay request, ServerCallContext context) => Done();

    public override Task<Response_GetDisplayInformation> GetDisplayInformation(Request_Void request, ServerCallContext context) =>
        Task.FromResult(new Response_GetDisplayInformation
        {
            Displays = { new DisplayInformation { DisplayID = 1, Name = "stub", SizeInPixels = new Size2 { Width = screen.Width, Height = screen.Height } } },
        });

    public override Task<Response_CaptureScreen> CaptureScreen(Request_CaptureScreen request, ServerCallContext context)
    {
        var pixels = new byte[screen.Width * screen.Height * 4];
        Array.Fill(pixels, (byte)0xFF);
        log.LogInformation("controller: screenshot {Width}x{Height}", screen.Width, screen.Height);
        return Task.FromResult(new Response_CaptureScreen
        {
            Bitmap = new Bitmap
            {
                Width = screen.Width, Height = screen.Height, LineWidth = screen.Width * 4, BitsPerPixel = 32, BytesPerPixel = 4,
                Data = ByteString.CopyFrom(pixels),
            },
        });
    }

    public override Task<Response_RunRecordedAction> RunRecordedAction(Request_RunRecordedAction request, ServerCallContext context)
    {
        var parameters = request.ActionParameters;
        if (parameters?.MouseMove is { } move) (screen.X, screen.Y) = (move.Position?.X ?? screen.X, move.Position?.Y ?? screen.Y);
        log.LogInformation("controller: {Action} {Parameters}", request.ActionClassID, parameters);
        return Task.FromResult(new Response_RunRecordedAction { ActionID = Interlocked.Increment(ref screen.LastAction) });
    }

    public override Task<Response_Poll> Poll(Request_Poll request, ServerCallContext context) =>
        Task.FromResult(new Response_Poll
        {
            PollEventID = PollEventID.ActionFinished,
            PollEventParameters = new PollEventParameters { ActionFinished = new PollEventParameters_ActionFinished { ActionID = screen.LastAction } },
        });

    public override Task<Response_GetMousePosition> GetMousePosition(Request_Void request, ServerCallContext context) =>
        Task.FromResult(new Response_GetMousePosition { X = screen.X, Y = screen.Y });

    public override Task<Response_GetWindowList> GetWindowList(Request_GetWindowList request, ServerCallContext context) => Task.FromResult(new Response_GetWindowList());
    public override Task<Response_GetProcessList> GetProcessList(Request_GetProcessList request, ServerCallContext context) => Task.FromResult(new Response_GetProcessList());
    public override Task<Response_GetAutomationTargetList> GetAutomationTargetList(Request_Void request, ServerCallContext context) => Task.FromResult(new Response_GetAutomationTargetList());

    /// <summary>The JSON command channel: GetMousePosition, SetMousePosition and GetSystemInfo answer; others are acknowledged.</summary>
    public override Task<Response_Send> Send(Request_Send request, ServerCallContext context)
    {
        var command = System.Text.Json.Nodes.JsonNode.Parse(request.Message)?["message"]?["command"];
        var name = command?["name"]?.GetValue<string>() ?? "";
        var parameters = command?["parameters"]?.AsArray();
        if (name == "SetMousePosition" && parameters is [{ } x, { } y, ..]) (screen.X, screen.Y) = ((int)x, (int)y);
        System.Text.Json.Nodes.JsonObject response = name switch
        {
            "GetMousePosition" => new() { ["position"] = new System.Text.Json.Nodes.JsonObject { ["x"] = screen.X, ["y"] = screen.Y } },
            "GetSystemInfo" => new() { ["platform"] = "linux", ["label"] = "AgentOS stand-in", ["version"] = "0.0.0", ["architecture"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() },
            _ => new(),
        };
        log.LogInformation("controller: send {Name}", name);
        var reply = new System.Text.Json.Nodes.JsonObject { ["message"] = new System.Text.Json.Nodes.JsonObject { ["command"] = new System.Text.Json.Nodes.JsonObject { ["name"] = name, ["response"] = response } } };
        return Task.FromResult(new Response_Send { Message = reply.ToJsonString() });
    }
}
