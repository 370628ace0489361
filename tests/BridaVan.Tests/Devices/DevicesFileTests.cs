using System.Text.Json.Nodes;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Profiles;
using Xunit;

namespace BridaVan.Tests.Devices;

public class DevicesFileTests
{
    [Fact]
    public void Writes_devices_json_at_schema_3_and_reads_the_same_profiles_back()
    {
        var root = Directory.CreateTempSubdirectory("bridavan-devices-").FullName;
        var path = DevicesFile.PathIn(root);
        // The start phase's bootCompleted budget of 90 000 ms must survive the round trip.
        var emulator = new DeviceProfile
        {
            Kind = "android", Id = "pixel", Name = "Pixel", Icon = "smartphone",
            Client = new AndroidClientSpec(""),
            Provision = new AndroidProvisionSpec(Lifecycle.Persistent, new PhaseTimeouts([("start", "bootCompleted", 90_000)]), AvdName: "Pixel_9", Headless: true),
        };
        var web = new DeviceProfile { Kind = "web-browser", Id = "web", Name = "Web", Client = new WebClientSpec(Browser: "firefox", Headless: true) };
        var environment = new EnvironmentProfile { Kind = "environment", Id = "both", Name = "Both", Members = ["pixel", "web"] };
        var file = new DevicesFile();

        file.Write(path, [emulator, web, environment]);
        var written = JsonNode.Parse(File.ReadAllText(path))!;
        var read = file.Read(path);

        // Write stamps the current schema version, 3.
        Assert.Equal(3, (int)written["schemaVersion"]!);
        // Profiles come back in written order, with the environment last.
        Assert.Equal(["pixel", "web", "both"], read.Select(p => p.Id));
        var spec = Assert.IsType<AndroidProvisionSpec>(Assert.IsType<DeviceProfile>(read[0]).Provision);
        Assert.Equal(("Pixel_9", true, 90_000), (spec.AvdName, spec.Headless, spec.TimeoutMs!.Ms("start", "bootCompleted")));
        Assert.Equal("firefox", Assert.IsType<WebClientSpec>(Assert.IsType<DeviceProfile>(read[1]).Client).Browser);
        Assert.Equal(["pixel", "web"], Assert.IsType<EnvironmentProfile>(read[2]).Members);
    }

    [Fact]
    public void A_schema_2_boot_timeout_is_read_as_the_boot_phase_budget_of_start()
    {
        var file = new DevicesFile();
        var current = JsonNode.Parse(file.Serialize([new DeviceProfile
        {
            Kind = "android", Id = "pixel", Name = "Pixel", Client = new AndroidClientSpec(""),
            Provision = new AndroidProvisionSpec(Lifecycle.Persistent, AvdName: "Pixel_9"),
        }]))!;
        // The same profile as schema 2 wrote it: a flat bootTimeout in the provision block.
        current["schemaVersion"] = 2;
        // 00:02:00 is two minutes, which must come back as 120 000 ms on start's boot phase.
        current["profiles"]![0]!["provision"]!["bootTimeout"] = "00:02:00";

        var read = file.Deserialize(current.ToJsonString());

        var spec = Assert.IsType<AndroidProvisionSpec>(Assert.IsType<DeviceProfile>(Assert.Single(read)).Provision);
        Assert.Equal(120_000, spec.TimeoutMs!.Ms("start", AndroidEmulatorPhases.BootCompleted.Id));
    }

    [Fact]
    public void A_legacy_multi_profile_becomes_its_devices_and_an_environment_of_them()
    {
        // A legacy file has a version key instead of schemaVersion. Here the multi profile's
        // android member already exists as its own profile.
        const string legacy = """
            { "version": 7, "profiles": [
              { "type": "multi", "id": "lab", "name": "Lab", "host": "10.0.0.5", "serial": "R58M123", "includeWeb": true, "browser": "webkit" },
              { "type": "android", "id": "lab-android", "name": "Already split", "serial": "R58M123" } ] }
            """;

        var read = new DevicesFile().Deserialize(legacy);

        var environment = Assert.IsType<EnvironmentProfile>(read.Single(p => p.Id == "lab"));
        // The split reuses lab-android instead of adding a second one. Members are listed as
        // desktop, android, web.
        Assert.Equal(["lab-desktop", "lab-android", "lab-web"], environment.Members);
        var desktop = Assert.IsType<AgentOSClientSpec>(Assert.IsType<DeviceProfile>(read.Single(p => p.Id == "lab-desktop")).Client);
        // The legacy host becomes an AgentOS client, and the split is expected to give it port
        // 23000.
        Assert.Equal(("10.0.0.5", 23000), (desktop.Host, desktop.Port));
        Assert.Equal("webkit", Assert.IsType<WebClientSpec>(Assert.IsType<DeviceProfile>(read.Single(p => p.Id == "lab-web")).Client).Browser);
        Assert.Single(read, p => p.Id == "lab-android");
    }

    [Fact]
    public void A_newer_schema_is_refused_rather_than_read_with_fields_dropped()
    {
        // Schema 4 is one above what Write produces. It must throw instead of being read with
        // unknown fields dropped.
        var error = Assert.Throws<InvalidDataException>(() => new DevicesFile().Deserialize("""{ "schemaVersion": 4, "profiles": [] }"""));
        Assert.Contains("newer than supported", error.Message);
    }
}
