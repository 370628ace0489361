using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Drivers.AgentOS;

namespace BridaVan.Devices.Profiles;

/// <summary>
/// Expands the legacy composite kinds of devices.json into what replaced them: one device
/// profile per half or computer, and an environment under the composite's own id, name and
/// prompt that lists them. A half whose id already names a plain profile of the file is that
/// profile (an earlier expansion split it off); the environment lists it without a copy.
/// </summary>
internal static class CompositeMigration
{
    private const string Multi = "multi";
    private const string MultiComputer = "multi-computer";

    /// <summary>True for the legacy composite kinds.</summary>
    public static bool IsComposite(string kind) => kind is Multi or MultiComputer;

    /// <summary>A <c>multi</c>: a desktop (AgentOS at host:port, display), an adb phone and a web browser, each when present.</summary>
    public static IEnumerable<Profile> FromMulti(CompositeIdentity identity, LegacyMulti multi, ProfileIds ids)
    {
        var devices = new List<Profile>();
        var members = new List<string>();

        void Half(LegacyHalves half, bool present, string suffix, Func<string, DeviceProfile> build)
        {
            if (!present || multi.Halves.HasFlag(half))
                return;
            var preferred = $"{identity.Id}-{suffix}";
            if (ids.IsLeaf(preferred))
            {
                members.Add(preferred);
                return;
            }

            var device = build(ids.Claim(preferred));
            devices.Add(device);
            members.Add(device.Id);
        }

        Half(LegacyHalves.Desktop, multi.IncludeDesktop, "desktop", id => Computer(id, $"{identity.Name} · Desktop", multi.Host, multi.Port, multi.Display, null));
        Half(LegacyHalves.Android, multi.Serial.Length > 0, "android", id => new DeviceProfile
        {
            Kind = "android", Id = id, Name = $"{identity.Name} · Android", Icon = "smartphone",
            Client = new AndroidClientSpec(multi.Serial),
        });
        Half(LegacyHalves.Web, multi.IncludeWeb, "web", id => new DeviceProfile
        {
            Kind = "web-browser", Id = id, Name = $"{identity.Name} · Web", Icon = "globe",
            Client = new WebClientSpec(Browser: multi.Browser, Headless: multi.Headless, StartUrl: multi.StartUrl.Length > 0 ? multi.StartUrl : null),
        });

        return [.. devices, Environment(identity, members)];
    }

    /// <summary>A <c>multi-computer</c>: one AgentOS device per listed computer.</summary>
    public static IEnumerable<Profile> FromComputers(CompositeIdentity identity, IReadOnlyList<ComputerDto> computers, ProfileIds ids)
    {
        var devices = computers
            .Select((c, i) => Computer(
                ids.Claim($"{identity.Id}-computer-{i + 1}"),
                c.Name.Length > 0 ? c.Name : $"{identity.Name} · Computer {i + 1}",
                c.Host, c.Port, c.Display, c.DevicePrompt))
            .ToList();
        return [.. devices, Environment(identity, [.. devices.Select(d => d.Id)])];
    }

    internal static DeviceProfile Computer(string id, string name, string host, int port, int display, string? prompt) => new()
    {
        Kind = "agent-os", Id = id, Name = name, DevicePrompt = prompt,
        Icon = AgentOSClientSpec.IsLoopbackHost(host) ? "laptop" : "cloud",
        Client = new AgentOSClientSpec(Host: host, Port: port),
        Driver = new AgentOSDriverSpec(Display: new DisplayConfig { Id = display }),
    };

    private static EnvironmentProfile Environment(CompositeIdentity identity, IReadOnlyList<string> members) => new()
    {
        Kind = "environment",
        Id = identity.Id,
        Name = identity.Name,
        Description = identity.Description,
        DevicePrompt = identity.DevicePrompt,
        Icon = identity.Icon ?? "layers",
        Members = members,
    };
}
