using System.Runtime.InteropServices;
using BridaVan.Devices.Setup.Android;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// Every installed system image in the SDK's <c>system-images</c> folder
    /// (<c>api/variant/abi</c>), with its folder, by API name descending.
    /// </summary>
    private static List<(AndroidSystemImage Image, string Path)> SystemImageFolders(string sdkRoot)
    {
        // A missing system-images folder means no images, not an error.
        var imagesRoot = Path.Combine(sdkRoot, SystemImagesDir);
        if (!Directory.Exists(imagesRoot))
        {
            return [];
        }

        var found = new List<(AndroidSystemImage Image, string Path)>();
        foreach (var apiDir in Directory.EnumerateDirectories(imagesRoot))
        {
            foreach (var variantDir in Directory.EnumerateDirectories(apiDir))
            {
                foreach (var abiDir in Directory.EnumerateDirectories(variantDir))
                {
                    var image = new AndroidSystemImage(
                        Path.GetFileName(apiDir),
                        Path.GetFileName(variantDir),
                        Path.GetFileName(abiDir))
                    {
                        Installed = true,
                    };
                    // The folder structure alone is not proof of an install. Half-downloaded
                    // folders fail this check and are left out.
                    if (AndroidSdk.SystemImageInstalled(sdkRoot, image.Package))
                    {
                        found.Add((image, abiDir));
                    }
                }
            }
        }

        // The order is by string, not number. For example, "android-34" sorts above "android-33",
        // but "android-9" also sorts above "android-34".
        return found.OrderByDescending(f => f.Image.Api, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Whether an image's ABI executes natively on the host: arm64 hosts run the arm ABIs,
    /// other hosts the x86 ABIs.
    /// </summary>
    static bool AbiRunsOn(string abi, Architecture host) => host == Architecture.Arm64
        ? abi is AbiArm64 or "armeabi-v7a"
        : abi is AbiX64 or "x86";

    internal static bool ImageRunsOnHost(AndroidSystemImage image) =>
        ImageRunsOn(image, OperatingSystem.IsMacOS(), RuntimeInformation.OSArchitecture);

    /// <summary>
    /// Native ABI, and on Intel macOS hosts no image from API 36 on, which needs GLES3.1.
    /// </summary>
    internal static bool ImageRunsOn(AndroidSystemImage image, bool isMacOs, Architecture host) =>
        AbiRunsOn(image.Abi, host) &&
        (!isMacOs || host is not Architecture.X64 || image.ApiLevel is not >= FirstApiNeedingGles31);
}
