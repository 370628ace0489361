using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Services;
using Xunit;

namespace BridaVan.Tests.Devices;

/// <summary>Connecting and disconnecting a profile through 024's DriverService, over drivers that fail on cue.</summary>
public sealed class DriverServiceTests
{
    /// <summary>
    /// A chromium web profile. timeoutMs sets the client's connect timeout, and null leaves the
    /// default.
    /// </summary>
    private static DeviceProfile Web(string kind = "web-browser", int? timeoutMs = null) =>
        new() { Kind = kind, Id = "web", Name = "Web", Client = new WebClientSpec("chromium", true) { ConnectTimeoutMs = timeoutMs } };

    [Fact]
    public async Task A_failed_connect_is_kept_as_the_profiles_error_and_torn_down_and_the_next_connect_clears_it()
    {
        var factory = new Drivers { Init = _ => throw new IOException("browser did not start") };
        var service = new DriverService([factory], []);

        // The error is rethrown and kept under the profile id, no connection is registered, and
        // the half-made driver is destroyed.
        await Assert.ThrowsAsync<IOException>(() => service.ConnectAsync(Web()));
        Assert.IsType<IOException>(service.LastConnectError("web"));
        Assert.Null(service.TryGetConnection("web"));
        Assert.True(factory.Made.Single().Destroyed);

        // No factory supports kind ios, so the connect is refused.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.ConnectAsync(Web(kind: "ios")));

        // Once init succeeds, a new connect clears the kept error and registers the connection.
        factory.Init = _ => Task.CompletedTask;
        var connection = await service.ConnectAsync(Web());
        Assert.Null(service.LastConnectError("web"));
        Assert.Same(connection, service.TryGetConnection("web"));

        await service.DisconnectAsync("web");
        Assert.Null(service.TryGetConnection("web"));
        // The driver destroyed on disconnect is the last one made, the one behind the live
        // connection.
        Assert.True(factory.Made.Last().Destroyed);
    }

    [Fact]
    public async Task A_driver_that_outlasts_the_clients_connect_timeout_fails_with_a_timeout_naming_the_setting()
    {
        // Init waits until it is cancelled, so only the 100 ms connect timeout can end it.
        var service = new DriverService([new Drivers { Init = token => Task.Delay(Timeout.Infinite, token) }], []);

        var error = await Assert.ThrowsAsync<TimeoutException>(() => service.ConnectAsync(Web(timeoutMs: 100)));

        Assert.Contains("raise connectTimeoutMs in the profile's client", error.Message);
        // The kept error is the same timeout instance that was thrown.
        Assert.Same(error, service.LastConnectError("web"));
    }

    [Fact]
    public async Task An_environment_whose_members_have_no_client_connects_without_a_deadline()
    {
        var profiles = new DeviceProfileService();
        profiles.ReplaceAll([
            new DeviceProfile { Kind = "web-browser", Id = "web", Name = "Web" },
            new EnvironmentProfile { Kind = "environment", Id = "env", Name = "Env", Members = ["web"] }]);
        // The member profile has no client spec, so there is no connect timeout, and the 50 ms
        // init must still finish.
        var service = new DriverService([new Drivers { Init = _ => Task.Delay(50) }], [], profiles: profiles);

        var connection = await service.ConnectAsync(profiles.FindById("env")!);

        Assert.True(connection.IsReady);
    }

    [Fact]
    public async Task A_driver_whose_destroy_fails_does_not_keep_the_others_from_being_destroyed()
    {
        var profiles = new DeviceProfileService();
        profiles.ReplaceAll([
            Web() with { Id = "a" },
            Web() with { Id = "b" },
            new EnvironmentProfile { Kind = "environment", Id = "env", Name = "Env", Members = ["a", "b"] }]);
        var factory = new Drivers();
        var service = new DriverService([factory], [], profiles: profiles);
        var connection = await service.ConnectAsync(profiles.FindById("env")!);
        // Both drivers connected first. Only then does the first one's destroy start failing.
        factory.Made[0].DestroyError = new IOException("browser already gone");

        // The destroy error surfaces from disconnect, yet the second driver is still destroyed and
        // the connection goes inactive.
        await Assert.ThrowsAsync<IOException>(() => connection.DisconnectAsync());

        Assert.True(factory.Made[1].Destroyed);
        Assert.False(connection.IsActive);
    }

    private sealed class Drivers : IDriverFactory
    {
        public Func<CancellationToken, Task> Init { get; set; } = _ => Task.CompletedTask;
        public List<ScriptedDriver> Made { get; } = [];
        public bool Supports(DeviceProfile profile) => profile.Kind == "web-browser";
        public IReadOnlyList<ISetup> Needs(DeviceProfile profile) => [];

        /// <summary>
        /// Every create makes a new driver with the Init current at that moment. Made keeps them in
        /// creation order.
        /// </summary>
        public Driver Create(DeviceProfile profile, Client client)
        {
            Made.Add(new ScriptedDriver(Init));
            return Made[^1];
        }
    }

    private sealed class ScriptedDriver(Func<CancellationToken, Task> init) : Driver, IDriverStatus
    {
        public bool Destroyed { get; private set; }
        public bool IsReady { get; private set; }
        public override IDriverStatus Status => this;

        public override async Task InitAsync(CancellationToken cancellationToken = default)
        {
            await init(cancellationToken);
            IsReady = true;
        }

        public Exception? DestroyError { get; set; }

        public override Task DestroyAsync(CancellationToken cancellationToken = default)
        {
            // A failing destroy leaves Destroyed false.
            if (DestroyError is not null) return Task.FromException(DestroyError);
            Destroyed = true;
            return Task.CompletedTask;
        }
    }
}
