using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Profiles;
using BridaVan.Run.Headless;
using Xunit;

namespace BridaVan.Tests.Cli;

/// <summary>Which devices.json profile a headless run acts on (042 HeadlessDeviceResolver).</summary>
public sealed class HeadlessDeviceChoiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bv-choice-").FullName;
    /// <summary>
    /// One writer for all calls in a test: each later Assert.Contains sees every earlier message
    /// too.
    /// </summary>
    private readonly StringWriter _error = new();

    /// <summary>
    /// A headless Chromium profile; only id and name differ between the ones a test builds.
    /// </summary>
    private static DeviceProfile Web(string id, string name) => new() { Kind = "web-browser", Id = id, Name = name, Client = new WebClientSpec("chromium", true) };

    private Task<HeadlessDeviceResolver.Choice> Choose(string? device, params string[] plan)
    {
        var args = new RunArgs { ProjectRoot = _root, Device = device };
        return HeadlessDeviceResolver.ResolveAsync(args, plan, new CliConsole(new StringWriter(), _error, false, false, Verbosity.Normal), null, CancellationToken.None);
    }

    [Fact]
    public async Task Device_is_found_by_id_before_name_and_a_name_two_profiles_share_stops_the_run()
    {
        // Profile "a" is named "b", so "b" matches one profile by id and another by name: the id
        // must win.
        new DevicesFile().Write(DevicesFile.PathIn(_root), [Web("a", "b"), Web("b", "Pixel"), Web("c", "Twin"), Web("d", "Twin")]);

        Assert.Equal("b", (await Choose("b")).Device!.Id);
        Assert.Equal("b", (await Choose("Pixel")).Device!.Id);

        var twin = await Choose("Twin");
        // A name shared by two profiles picks neither and stops with 3.
        Assert.Equal((null, 3), (twin.Device, twin.ExitCode));
        Assert.Contains("2 device profiles are named 'Twin'", _error.ToString());
    }

    [Fact]
    public async Task Without_device_environment_members_are_not_offered_the_plan_narrows_and_several_left_stop_a_ci_run()
    {
        var path = DevicesFile.PathIn(_root);
        new DevicesFile().Write(path, [Web("w", "Web"), Web("p", "Other"), new EnvironmentProfile { Kind = "environment", Id = "env", Name = "Both", Members = ["w", "p"] }]);

        // The environment hides its members, leaving exactly one candidate.
        Assert.Equal("env", (await Choose(null)).Device!.Id);
        // The plan's devices are tried in order; the unknown "zz" only warns, and "p" is chosen.
        Assert.Equal("p", (await Choose(null, "zz", "p")).Device!.Id);
        Assert.Contains("the plan's device 'zz' is not in devices.json", _error.ToString());

        new DevicesFile().Write(path, [Web("w", "Web"), Web("p", "Other")]);
        // Two plain profiles and no device named: no choice is made and the run stops with 3.
        var several = await Choose(null);
        Assert.Equal((null, 3), (several.Device, several.ExitCode));
        Assert.Contains("2 devices fit this run", _error.ToString());
    }

    [Fact]
    public async Task With_several_environments_only_they_are_offered_not_their_members()
    {
        new DevicesFile().Write(DevicesFile.PathIn(_root), [Web("w", "Web"), Web("p", "Other"),
            new EnvironmentProfile { Kind = "environment", Id = "env", Name = "Both", Members = ["w", "p"] },
            new EnvironmentProfile { Kind = "environment", Id = "env2", Name = "Web only", Members = ["w"] }]);

        // Both environments are offered and their members hidden, so two fit and the run stops.
        var several = await Choose(null);
        Assert.Equal((null, 3), (several.Device, several.ExitCode));
        Assert.Contains("2 devices fit this run", _error.ToString());
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
