using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Run.Headless;

/// <summary>
/// The install-wide <c>${NAME}</c> variables that device connections read: they are not part
/// of a device, so the device layer cannot fill them in.
/// A profile that needs a variable the environment doesn't set ends the run right away;
/// running on half a connection would fail somewhere less obvious.
/// </summary>
internal static class HeadlessProfileVariables
{
    /// <summary>The profile with the variables of this install filled in, or <c>null</c> when
    /// a source it needs is not set — a message has been written to the console.</summary>
    public static Profile? Fill(Profile profile, List<Profile> project, CliConsole console)
    {
        // Every device of an environment is checked before any is filled in, so one unset variable
        // stops the whole selection and nothing is half-connected.
        foreach (var device in DevicesOf(profile, project))
        {
            var unset = UnsetVariables(device);
            // The first device with an unset name ends the check; later devices are not reported
            // in the same message.
            if (unset is { Count: > 0 })
            {
                console.Error($"Device profile '{device.Id}' uses "
                    + $"{string.Join(", ", unset.Select(n => "${" + n + "}"))}, "
                    + "which the environment does not set.");
                return null;
            }
        }
        // Only a device profile gets filled; an environment selection comes back as it stands, its
        // members resolved elsewhere.
        return WithEnvironment(profile);
    }

    /// <summary>
    /// The profile with the variables of this install filled in, leaving a name that nothing
    /// sets as it stands, so a later read names it rather than failing on it.
    /// </summary>
    public static Profile WithEnvironment(Profile profile) => profile is DeviceProfile device
        ? WithEnvironment(device)
        : profile;

    /// <summary>
    /// The device profile with this install's variables filled in to its connection fields.
    /// </summary>
    private static DeviceProfile WithEnvironment(DeviceProfile p) => p with
    {
        Client = p.Client switch
        {
            AgentOSClientSpec a => a with
                { Host = EnvVarSubstitution.Substitute(a.Host) },
            WebClientSpec w => w with
                { Browser = EnvVarSubstitution.Substitute(w.Browser),
                  StartUrl = w.StartUrl is null ? null : EnvVarSubstitution.Substitute(w.StartUrl) },
            AndroidClientSpec a => a with
                { Serial = EnvVarSubstitution.Substitute(a.Serial) },
            IosClientSpec i => i with
                { Host = EnvVarSubstitution.Substitute(i.Host),
                  Udid = EnvVarSubstitution.Substitute(i.Udid) },
            _ => p.Client,
        },
    };

    /// <summary>The device profiles of the selection: the device itself, or an environment's members.</summary>
    private static IEnumerable<DeviceProfile> DevicesOf(Profile profile, List<Profile> project) =>
        profile switch
        {
            DeviceProfile device => [device],
            EnvironmentProfile env => env.Members
                .Select(id => project.Find(p => p.Id == id)).OfType<DeviceProfile>(),
            _ => [],
        };

    /// <summary>The <c>${NAME}</c>s the connection uses that no source sets, distinct, in order of first use.</summary>
    private static IReadOnlyList<string> UnsetVariables(DeviceProfile p)
    {
        var names = new List<string>();
        // Distinct with ordinal comparison keeps the first use of each name, so "${HOST}" used
        // twice is reported once and "${host}" counts as a separate name.
        names.AddRange(ConnectionFields(p)
            .SelectMany(value => EnvVarSubstitution.UnsetNames(value))
            .Distinct(StringComparer.Ordinal));
        return names;
    }

    /// <summary>The connection fields whose <c>${NAME}</c>s are the environment's to fill.</summary>
    private static IEnumerable<string> ConnectionFields(DeviceProfile p) => p.Client switch
    {
        AgentOSClientSpec a => [a.Host],
        WebClientSpec w => w.StartUrl is null ? [w.Browser] : [w.Browser, w.StartUrl],
        AndroidClientSpec a => [a.Serial],
        IosClientSpec i => [i.Host, i.Udid],
        _ => [],
    };
}
