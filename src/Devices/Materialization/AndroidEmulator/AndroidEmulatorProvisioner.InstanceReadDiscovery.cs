using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Materialization.Adb;
using BridaVan.Devices.Setup.Android;
using static BridaVan.Devices.Declarations.DeviceRef;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>Whether an AVD with the given name exists in <c>avdmanager list avd</c>.</summary>
    private async Task<bool> AvdExistsAsync(string avd, CancellationToken cancellationToken)
        => (await ListAvdNamesAsync(cancellationToken)).Contains(avd, StringComparer.Ordinal);

    /// <summary><c>avdmanager list avd -c</c> — one name per line, no metadata to scrape.</summary>
    private async Task<IReadOnlyList<string>> ListAvdNamesAsync(CancellationToken cancellationToken)
    {
        var result = await _sdk.Avdmanager.RunAsync(["list", "avd", "-c"], timeout: TimeSpan.FromSeconds(30), cancellationToken: cancellationToken);
        // A listing failure throws rather than returning an empty list. Otherwise every AVD would
        // read as missing, and a create would go ahead over existing AVDs.
        if (!result.Ok)
        {
            throw new ToolFailedException(
                ProviderId,
                AvdmanagerName,
                result.ExitCode,
                "avdmanager could not list the AVDs. Press Set up on the device card to repair the Android tools, then try again.",
                AndroidSdk.MeaningfulOutput(result));
        }

        return result.Stdout.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The serial of the running emulator whose AVD name is <paramref name="avd"/>: asked of
    /// each adb serial with <c>adb emu avd name</c>, then looked up among the live consoles.
    /// </summary>
    private async Task<string?> SerialForAvdAsync(string avd, CancellationToken cancellationToken)
    {
        foreach (var serial in await RunningEmulatorSerialsAsync(cancellationToken))
        {
            var result = await RunAdbAsync(["-s", serial, "emu", "avd", "name"], cancellationToken);
            // Any output line equal to the name counts, since the emulator's reply can carry other
            // lines, such as a status line.
            if (result.Ok && result.Stdout.Split('\n').Any(l => l.Trim() == avd))
            {
                return serial;
            }
        }

        // A console is consulted only when no adb serial answered, for example while adb has not
        // yet listed the emulator.
        return (await Consoles.ListAsync(cancellationToken)).FirstOrDefault(e => e.Avd == avd)?.Serial;
    }

    /// <summary>
    /// Running when the named AVD has a serial; exists when avdmanager lists it; unusable when
    /// only its registration file is left; missing otherwise.
    /// </summary>
    internal async Task<InstanceState> ReadAsync(InstanceRef instance, CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);
        if (await SerialForAvdAsync(instanceHandle, cancellationToken) is { } serial)
        {
            return await RunningStateAsync(serial, cancellationToken);
        }

        if (await AvdExistsAsync(instanceHandle, cancellationToken))
        {
            return InstanceState.Exists;
        }

        // Registered on disk but not listed by avdmanager counts as unusable. Missing means
        // neither.
        return AvdRegisteredOnDisk(instanceHandle) ? InstanceState.Unusable : InstanceState.Missing;
    }

    /// <summary>
    /// The running AVD's own state: <see cref="InstanceState.Starting"/> while adb lists it as a
    /// device whose boot hasn't completed, <see cref="InstanceState.Running"/> otherwise.
    /// </summary>
    private async Task<InstanceState> RunningStateAsync(string serial, CancellationToken cancellationToken)
    {
        var state = await DeviceStateAsync(serial, cancellationToken);
        // A serial that is offline or unlisted still reads as Running. Only a device adb reports
        // online whose boot is incomplete reads as Starting.
        return state is AdbDeviceState.Device && !await BootCompletedAsync(serial, cancellationToken)
            ? InstanceState.Starting
            : InstanceState.Running;
    }

    /// <summary>The on-disk registration behind an unusable AVD; no detail for any other state,
    /// or for a registration that has itself vanished.</summary>
    internal Task<InstanceDetail?> InspectAsync(InstanceRef instance, InstanceState state)
    {
        var instanceHandle = IdOf(instance);
        if (state != InstanceState.Unusable || !AvdRegisteredOnDisk(instanceHandle))
        {
            return Task.FromResult<InstanceDetail?>(null);
        }

        var registration = Path.Combine(AvdHome(), instanceHandle + ".ini");
        return Task.FromResult<InstanceDetail?>(new InstanceDetail(
            UnusableAvdReason,
            [
                new InstanceDetailField("Registered at", registration),
                new InstanceDetailField("Way out", "Delete the AVD and start again, which erases what is on it, or reinstall its system image."),
            ]));
    }

    public string DiscoveryId => ProviderId;

    public async Task<IReadOnlyList<InstanceCandidate>> DiscoverInstanceCandidatesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var avds = await ListAvdNamesAsync(cancellationToken);
            var running = await RunningAvdNamesAsync(cancellationToken);
            return [
                ..avds.Select(
                    avd => new InstanceCandidate(
                        ProviderId,
                        avd,
                        avd,
                        ProviderId,
                        ProviderId,
                        running.Contains(avd) ? "Android emulator · running" : "Android emulator · stopped")),
            ];
        }
        catch (ToolMissingException)
        {
            // Only a missing tool yields no candidates. A failing avdmanager listing still throws.
            return [];
        }
    }

    /// <summary>A profile for an emulator found on this computer, named after the candidate and
    /// pointing at its AVD.</summary>
    public Task<DeviceProfile> BuildDeviceProfileAsync(InstanceCandidate candidate, string profileId, CancellationToken cancellationToken = default)
    {
        var profile = new DeviceProfile
        {
            Kind = ProviderId,
            Id = profileId,
            Name = candidate.Name,
            Description = "Android emulator, adopted from this computer",
            Icon = "smartphone",
            Client = new AndroidClientSpec(""),
            Provision = new AndroidProvisionSpec(Lifecycle.AlwaysOn, null, candidate.Handle),
        };
        return Task.FromResult(profile);
    }
}
