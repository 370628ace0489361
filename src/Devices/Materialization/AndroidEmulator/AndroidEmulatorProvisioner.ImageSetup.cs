using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Setup.Android;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// Cheap no-op when the image is installed (or no SDK was found); otherwise the image is
    /// downloaded with sdkmanager, under the SDK lock.
    /// </summary>
    /// <remarks>
    /// The download waits for the SDK lock against other downloads and setups; one that finds
    /// the image installed once it holds the lock does nothing.
    /// </remarks>
    private async Task EnsureSystemImageAsync(string image, OperationPhases phases, CancellationToken cancellationToken)
    {
        // Without a detected SDK nothing is downloaded. A create then proceeds, and avdmanager
        // reports a missing image.
        if (_sdk.DetectedSdkRootOrNull() is not { } sdk || AndroidSdk.SystemImageInstalled(sdk, image))
        {
            return;
        }

        var result = await phases.RunAsync(
            AndroidEmulatorPhases.Download,
            image,
            async t =>
            {
                using var sdkLock = await AndroidSdk.WaitForSdkLockAsync(
                    sdk,
                    () => phases.Detail($"{image} · waiting for another download or a set up in the SDK"),
                    t);

                /* Under the lock: another download that won it while this one waited may already have the image. */
                if (AndroidSdk.SystemImageInstalled(sdk, image))
                {
                    return null;
                }

                // The lock is held from here on, so no other download is filling the folders that
                // are being removed.
                RemoveHalfImage(sdk, image);
                phases.Detail(image);
                return await _sdk.Sdkmanager.RunAsync(
                    sdk,
                    [image],
                    timeout: phases.Limit(AndroidEmulatorPhases.Download),
                    onOutputLine: SdkmanagerTool.ProgressOf(percent => phases.Detail(image, percent)),
                    cancellationToken: t);
            },
            cancellationToken);

        if (result is null)
        {
            return; // another download installed it while this one waited
        }

        // Success is judged by the image being installed afterwards as well as by sdkmanager's
        // result.
        _sdk.Sdkmanager.RequireInstalled(result, $"the system image {image}", AndroidSdk.SystemImageInstalled(sdk, image));
    }
}
