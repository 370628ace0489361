using System.Text.Json.Nodes;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Interop.Controller.V1;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools;
using BridaVan.Tools.Computer;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BridaVan.Tests.Drivers;

/// <summary>
/// A computer capability's tool call goes through ComputerScreen, the AgentOS client and the controller
/// session to the controller as a gRPC request; the controller here is a fake ControllerAPI on loopback.
/// </summary>
public sealed class ComputerCapabilityControllerTests : IAsyncLifetime
{
    private readonly FakeController _controller = new();
    private WebApplication? _app;
    private int _port;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port. HTTP/2 only, since gRPC needs it and without TLS it
        // can't be negotiated.
        builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, 0, o => o.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        // Registering this instance as a singleton makes the gRPC service resolved per call the
        // one the tests inspect.
        builder.Services.AddSingleton(_controller);
        _app = builder.Build();
        _app.MapGrpcService<FakeController>();
        await _app.StartAsync();
        // The chosen port is known only after start.
        _port = new Uri(_app.Urls.First()).Port;
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    private async Task<Tool> ToolAsync(string name)
    {
        // The controller is known to be listening, so the client attaches to it instead of starting one.
        var client = new ControllerAgentOSClient("127.0.0.1", _port, portProbe: (_, _, _) => Task.FromResult(true));
        await client.ConnectAsync();
        // A fixed target name and a state that is always Ready.
        var target = new ComputerTarget(client, () => "computer", () => TargetState.Ready);
        await target.BindAsync(ModelVision.Default);
        // Single fails if the name is missing or repeated.
        return ((ITarget)target).BuildTools().Single(t => t.Name == name);
    }

    [Fact]
    public async Task Mouse_click_sends_a_press_and_release_of_the_button_with_the_count()
    {
        var tool = await ToolAsync("mouse_click");
        var result = await tool.InvokeAsync(new JsonObject { ["mouse_button"] = "right", ["number_of_clicks"] = 2 });

        Assert.False(result.IsError);
        var action = Assert.Single(_controller.Actions);
        // Button and count travel in one press-and-release action carrying the session
        // StartSession returned.
        Assert.Equal(ActionClassID.MouseButtonPressAndRelease, action.ActionClassID);
        Assert.Equal(BridaVan.Interop.Controller.V1.MouseButton.Right, action.ActionParameters.MouseButtonPressAndRelease.MouseButton);
        Assert.Equal(2u, action.ActionParameters.MouseButtonPressAndRelease.Count);
        Assert.Equal(_controller.Session, action.SessionInfo);
    }

    [Fact]
    public async Task Keyboard_tap_sends_the_key_and_modifiers_and_refuses_an_unknown_key()
    {
        var tool = await ToolAsync("keyboard_tap");
        await tool.InvokeAsync(new JsonObject { ["key"] = "a", ["modifier_keys"] = new JsonArray("control", "shift") });

        var key = Assert.Single(_controller.Actions).ActionParameters.KeyboardKeyPressAndRelease;
        Assert.Equal("a", key.KeyName);
        Assert.Equal(["control", "shift"], key.ModifierKeyNames);
        // An unknown key must fail before reaching the controller, so the action count stays one.
        await Assert.ThrowsAnyAsync<Exception>(() => tool.InvokeAsync(new JsonObject { ["key"] = "no-such-key" }).AsTask());
        Assert.Single(_controller.Actions);
    }

    private sealed class FakeController : ControllerAPI.ControllerAPIBase
    {
        public List<Request_RunRecordedAction> Actions { get; } = [];
        public SessionInfo Session { get; private set; } = new();

        public override Task<Response_StartSession> StartSession(Request_StartSession request, ServerCallContext context)
        {
            // Each action must come back with this same SessionInfo.
            Session = new SessionInfo { SessionGUID = new GUID { HighPart = 7, LowPart = (ulong)request.SessionGUID.Length } };
            return Task.FromResult(new Response_StartSession { SessionInfo = Session });
        }

        public override Task<Response_Void> StartExecution(Request_StartExecution request, ServerCallContext context) => Task.FromResult(new Response_Void());
        public override Task<Response_Void> StopExecution(Request_StopExecution request, ServerCallContext context) => Task.FromResult(new Response_Void());
        public override Task<Response_Void> EndSession(Request_EndSession request, ServerCallContext context) => Task.FromResult(new Response_Void());
        public override Task<Response_Void> SetActiveDisplay(Request_SetActiveDisplay request, ServerCallContext context) => Task.FromResult(new Response_Void());

        public override Task<Response_RunRecordedAction> RunRecordedAction(Request_RunRecordedAction request, ServerCallContext context)
        {
            // gRPC calls can run concurrently, so additions are locked.
            lock (Actions) Actions.Add(request);
            // Action ids count from 1 in arrival order.
            return Task.FromResult(new Response_RunRecordedAction { ActionID = (uint)Actions.Count });
        }

        /// <summary>
        /// Every poll reports the latest action as finished, so no tool call waits.
        /// </summary>
        public override Task<Response_Poll> Poll(Request_Poll request, ServerCallContext context) =>
            Task.FromResult(new Response_Poll
            {
                PollEventParameters = new PollEventParameters { ActionFinished = new PollEventParameters_ActionFinished { ActionID = (uint)Actions.Count } },
            });
    }
}
