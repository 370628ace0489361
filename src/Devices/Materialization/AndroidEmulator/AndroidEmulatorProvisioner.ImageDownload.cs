using BridaVan.Devices.Setup.Android;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// Removes a half-installed image folder, together with the folders sdkmanager parked beside
    /// it, before the image is downloaded again.
    /// </summary>
    private static void RemoveHalfImage(string sdk, string image)
    {
        // A null path means the package string could not be mapped to a folder. Nothing is removed
        // in that case.
        var installed = AndroidSdk.SystemImagePath(sdk, image);
        if (installed is null || !Directory.Exists(installed))
        {
            return;
        }

        AndroidSdk.DeleteDirectoryForce(installed);

        // This matches sibling folders named "<abi>-<anything>", the folders sdkmanager parks
        // beside the install. The parent folder always exists here, because installed did.
        foreach (var incomplete in Directory.EnumerateDirectories(Path.GetDirectoryName(installed)!, Path.GetFileName(installed) + "-*"))
        {
            AndroidSdk.DeleteDirectoryForce(incomplete);
        }
    }
}
