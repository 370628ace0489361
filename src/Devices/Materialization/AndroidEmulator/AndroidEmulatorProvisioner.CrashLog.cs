using System.Runtime.InteropServices;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Setup;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// The named failure when the emulator has exited before it finished booting, its output
    /// folded into the detail.
    /// </summary>
    private static ToolFailedException EmulatorCrashed(
        string avd, IStartedProcess proc, ProvisionSpec spec, EmulatorBinary emulator)
    {
        // Stdout and stderr are joined with a newline, so the last lines of one and the first
        // lines of the other are never glued into a single line.
        var (message, detail) = DescribeCrash(
            avd, proc.ExitCode, proc.Stdout + "\n" + proc.Stderr, CrashHint(spec, emulator));
        return new ToolFailedException(Id, EmulatorName, proc.ExitCode, message, detail);
    }

    /// <summary>
    /// The crash message and its detail: the last line the emulator itself called an error or
    /// fatal, the hint (a disk-space one when that line says so), and the last shown lines of
    /// the output.
    /// </summary>
    internal static (string Message, string Detail) DescribeCrash(
        string avd, int exitCode, string emulatorOutput, string crashHint)
    {
        var lines = emulatorOutput.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Select(EmulatorLogLine.Parse)
            .ToList();

        /* Refusing to go on for lack of disk is a disk-space problem, not a virtualization or arch one. */
        var cause = lines.LastOrDefault(l => l.Level is "FATAL" or "ERROR");
        // The match is ordinal and anchored at the start of the cause's text. Only a cause text
        // that starts with "Not enough space" gets the disk hint.
        var hint = cause?.Text.StartsWith(NotEnoughSpace, StringComparison.Ordinal) == true
            ? DiskSpaceHint
            : crashHint;

        // Example: the cause "Fatal error: X" becomes ": Fatal error: X." With no error line, the
        // sentence just ends with ".".
        var causeText = cause is null ? "." : $": {WithFullStop(cause.Text)}";
        var message = $"The emulator for '{avd}' exited (code {exitCode}) before it finished booting{causeText} {hint}";

        // The cause is left out because it is already in the message. At most the last 12 shown
        // lines are kept, in their raw form, levels included.
        var excerpt = lines.Where(l => l != cause && l.ShowsInCrash)
            .TakeLast(12)
            .Select(l => l.Raw)
            .ToList();
        // An empty detail means no line qualified.
        var detail = excerpt.Count == 0 ? "" : "Emulator output:\n" + string.Join('\n', excerpt);
        return (message, detail);
    }

    private static string WithFullStop(string text) => text.EndsWith('.') ? text : text + ".";

    private static string CrashHint(ProvisionSpec spec, EmulatorBinary emulator)
    {
        if (!OperatingSystem.IsMacOS() || RuntimeInformation.OSArchitecture is not Architecture.Arm64)
        {
            return "Check that hardware virtualization is enabled and the system image is fully installed.";
        }

        /* system-images;android-34;google_apis;arm64-v8a: the fourth part is the ABI. */
        var parts = (Own(spec).SystemImage ?? "").Split(';');
        // With no image in the spec, or fewer than four parts, the ABI is empty and the x86_64
        // hint is given.
        var abi = parts.ElementAtOrDefault(3) ?? "";
        return abi is AbiArm64 or "armeabi-v7a"
            ? AppleSiliconFixHint(emulator)
            : "On Apple Silicon this usually means the AVD uses an x86_64 system image — recreate the profile with an arm64-v8a image.";
    }

    /// <param name="emulator">The binary that crashed; without an SDK root the qemu path is
    /// shown as a placeholder.</param>
    private static string AppleSiliconFixHint(EmulatorBinary emulator)
    {
        // The path is built with the host's separator from the emulator SDK root.
        var qemu = emulator.SdkRoot is not { } sdkRoot
            ? "<sdk>/emulator/qemu/darwin-aarch64/qemu-system-aarch64"
            : Path.Combine(sdkRoot, EmulatorName, "qemu", "darwin-aarch64", "qemu-system-aarch64");
        var repair = emulator.SigningError is { } signingError
            ? $"The automatic Apple Silicon preparation failed: {signingError}."
            : "The emulator exited unexpectedly on Apple Silicon.";
        return $"{repair}\n\n" +
               "[terminal-fix]\n" +
               $"xattr -r -d com.apple.quarantine \"{emulator.Dir}\"\n" +
               "printf '%s' '<?xml version=\"1.0\"?><plist version=\"1.0\"><dict><key>com.apple.security.hypervisor</key><true/><key>com.apple.security.cs.allow-jit</key><true/></dict></plist>' > /tmp/emu.plist\n" +
               $"codesign -f -s - --entitlements /tmp/emu.plist \"{emulator.Exe}\"\n" +
               $"codesign -f -s - --entitlements /tmp/emu.plist \"{qemu}\"";
    }
}
