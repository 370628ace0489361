namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>Names of all currently running emulators: <c>adb emu avd name</c> for each adb
    /// serial, plus the live consoles.</summary>
    private async Task<HashSet<string>> RunningAvdNamesAsync(CancellationToken cancellationToken)
    {
        // The set comparison is ordinal, so AVD names that differ only in case stay distinct.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var serial in await RunningEmulatorSerialsAsync(cancellationToken))
        {
            var result = await RunAdbAsync(["-s", serial, "emu", "avd", "name"], cancellationToken);
            if (result.Ok && result.Stdout.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) is { } name)
            {
                names.Add(name);
            }
        }

        // Consoles also count emulators that adb does not list. The set removes names reported
        // both ways.
        names.UnionWith((await Consoles.ListAsync(cancellationToken)).Select(static e => e.Avd));
        return names;
    }
}
