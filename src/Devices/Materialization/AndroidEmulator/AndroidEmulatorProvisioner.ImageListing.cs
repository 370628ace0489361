using System.Text.RegularExpressions;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>Options shown before a spec configures this provisioner.</summary>
    public async Task<ProvisionOptions> DiscoverOptionsAsync(
        TargetSpec target,
        CancellationToken cancellationToken = default)
    {
        var devices = await ListDeviceDefinitionsAsync(cancellationToken);

        var groups = new List<OptionGroup>
        {
            new(AvdNameOption, "AVD name", OptionKind.Text, [], DefaultAvdName, Required: true),
            new(
                SystemImageOption,
                "System image",
                OptionKind.Enum,
                [new OptionValue(DefaultSystemImage, $"Android 34 · Google APIs · {DefaultAbi}")],
                DefaultSystemImage,
                Required: true),
        };

        // The preferred default is pixel_9 when it is listed, otherwise the first definition. With
        // an empty list there is no default.
        var defaultDevice = devices.FirstOrDefault(d => d.Id == DefaultDeviceProfile)?.Id
                            ?? devices.FirstOrDefault()?.Id;
        groups.Add(new OptionGroup(
            "DeviceProfile",
            "Device type",
            OptionKind.Enum,
            devices.Select(d => new OptionValue(d.Id, d.Name)).ToList(),
            defaultDevice,
            Required: false));

        groups.Add(new OptionGroup(
            "Ram",
            "RAM (MB)",
            OptionKind.Number,
            [],
            null,
            false));
        groups.Add(new OptionGroup(
            "Headless",
            "Headless (-no-window)",
            OptionKind.Boolean,
            [],
            "false",
            Required: false));

        return new ProvisionOptions(groups);
    }

    /// <summary>Device definitions for the picker; falls back to a curated list when avdmanager is
    /// unavailable or lists none.</summary>
    public async Task<IReadOnlyList<AndroidDeviceDefinition>> ListDeviceDefinitionsAsync(
        CancellationToken cancellationToken = default)
    {
        if (_sdk.Avdmanager.IsAvailable)
        {
            try
            {
                // Definitions are asked for each time, not cached.
                var result = await _sdk.Avdmanager.RunAsync(
                    ["list", "device"],
                    timeout: TimeSpan.FromSeconds(30),
                    cancellationToken: cancellationToken);
                if (result.Ok)
                {
                    var devices = ParseDeviceDefinitions(result.Stdout);
                    if (devices.Count > 0)
                    {
                        // An empty parse falls through to the curated list, the same as a failure
                        // does.
                        return devices;
                    }
                }
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // Expected: no avdmanager (SDK not installed yet); the curated list is the fallback.
            }
        }

        return CuratedDevices;
    }

    private static IReadOnlyList<AndroidDeviceDefinition> ParseDeviceDefinitions(string output)
    {
        // avdmanager list device blocks: `id: 0 or "pixel_9"` ... `Name: Pixel 9`
        var idRegex = new Regex(@"id:\s+\d+\s+or\s+""([^""]+)""", RegexOptions.None, TimeSpan.FromSeconds(2));
        var nameRegex = new Regex(@"^\s+Name:\s+(.+)$", RegexOptions.None, TimeSpan.FromSeconds(2));

        var results = new List<AndroidDeviceDefinition>();
        // An id waits for the first Name line after it. A second id before any name replaces it,
        // so each definition yields at most one entry.
        string? currentId = null;
        foreach (var line in output.Split('\n'))
        {
            var idMatch = idRegex.Match(line);
            if (idMatch.Success)
            {
                currentId = idMatch.Groups[1].Value;
                continue;
            }

            if (currentId is null)
            {
                continue;
            }

            var nameMatch = nameRegex.Match(line);
            if (!nameMatch.Success)
            {
                continue;
            }

            var id = currentId;
            // The id is cleared here, so a later Name line cannot be credited to the same id
            // twice.
            currentId = null;

            // Automotive/TV/Wear/desktop device definitions can't run phone-style automation viably.
            if (id.StartsWith("automotive_", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("tv_", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("wear", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("desktop", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            results.Add(new AndroidDeviceDefinition(id, nameMatch.Groups[1].Value.Trim()));
        }

        return results;
    }

    /// <summary>
    /// System images an AVD could be created from: the installed images plus what the attached
    /// Android SDK repository offers, cached until a forced refresh. When the catalog is unknown
    /// (no <c>sdkmanager</c>, or the listing failed) it falls back to installed images, then to a
    /// curated list of known-good images.
    /// </summary>
    public async Task<IReadOnlyList<AndroidSystemImage>> ListSystemImagesAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        if (!forceRefresh && _cachedImages is not null)
        {
            return _cachedImages;
        }

        /* Concurrent callers don't each rebuild the catalog: the first refreshes, the rest take its result. */
        await _imagesGate.WaitAsync(cancellationToken);
        try
        {
            // This is re-checked under the gate, so callers that waited behind a refresh take its
            // result instead of running sdkmanager again. A forced refresh always reloads.
            if (!forceRefresh && _cachedImages is not null)
            {
                return _cachedImages;
            }

            return await LoadSystemImagesAsync(cancellationToken);
        }
        finally
        {
            _imagesGate.Release();
        }
    }

    private async Task<IReadOnlyList<AndroidSystemImage>> LoadSystemImagesAsync(CancellationToken cancellationToken)
    {
        var sdk = _sdk.DetectedSdkRootOrNull();
        var installed = sdk is not null ? ScanInstalledSystemImages(sdk) : [];

        /* With a catalog: the installed images first, then the catalog's images not yet installed. */
        var catalog = await CatalogSystemImagesAsync(cancellationToken);
        // An empty catalog is treated like a missing one, so installed or curated images are still
        // offered.
        if (catalog is not null && catalog.Count > 0)
        {
            // Installed entries come first and win over catalog entries with the same package, so
            // each entry keeps its Installed flag.
            var installedPackages = installed.Select(i => i.Package).ToHashSet(StringComparer.Ordinal);
            return _cachedImages = [
                ..installed,
                ..catalog.Where(i => !installedPackages.Contains(i.Package)),
            ];
        }

        /* No catalog (no sdkmanager, or the listing failed): the host's own images, else the known-good curated fallback. */
        return installed.Count > 0
            ? installed
            : [..CuratedSystemImages.Where(ImageRunsOnHost)];
    }

    /// <summary>
    /// The images the attached repository could install, as sdkmanager's <c>--list</c> describes
    /// them. <c>null</c> when nothing could be asked or the output lacks the packages heading,
    /// which the caller treats as "unknown".
    /// </summary>
    private async Task<IReadOnlyList<AndroidSystemImage>?> CatalogSystemImagesAsync(
        CancellationToken cancellationToken)
    {
        if (!_sdk.Sdkmanager.IsAvailable)
        {
            return null;
        }

        try
        {
            var result = await _sdk.Sdkmanager.RunAsync(
                _sdk.SdkRootInUse,
                ["--list"],
                timeout: TimeSpan.FromSeconds(90),
                cancellationToken: cancellationToken);
            // A successful run without the heading means the repository could not be reached. That
            // is reported as unknown, not as an empty catalog.
            return result.Ok && result.Stdout.Contains(
                AvailablePackagesHeading, StringComparison.OrdinalIgnoreCase)
                ? ParseSystemImages(result.Stdout)
                : null;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return null; // Expected: no SDK tools yet — the caller falls back to the host's own.
        }
    }

    /// <summary>
    /// The installed images with the disk space each holds.
    ///
    /// Run on the thread pool: the byte count is a tree walk of many files.
    /// </summary>
    public Task<IReadOnlyList<InstalledSystemImage>> DescribeInstalledSystemImagesAsync(
        CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<InstalledSystemImage>>(
            () =>
            {
                var sdk = _sdk.DetectedSdkRootOrNull();
                if (sdk is null)
                {
                    return [];
                }

                // Images that cannot run on the host are still listed, with the flag, so their
                // disk space can be seen and reclaimed.
                return [
                    ..SystemImageFolders(sdk)
                        .Select(
                            f => new InstalledSystemImage(
                                f.Image, f.Path, FolderBytes(f.Path, cancellationToken), ImageRunsOnHost(f.Image))),
                ];
            },
            cancellationToken);

    /// <summary>
    /// Scan SDK's system-images (<c>system-images/&lt;api&gt;/&lt;variant&gt;/&lt;abi&gt;</c>) for installed images.
    /// </summary>
    public static IReadOnlyList<AndroidSystemImage> ScanInstalledSystemImages(string sdkRoot) =>
        [
            ..SystemImageFolders(sdkRoot)
                .Select(f => f.Image)
                .Where(ImageRunsOnHost),
        ];
}
