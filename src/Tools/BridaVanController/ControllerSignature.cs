using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Decides whether the automatically downloaded AgentOS controller is the bridavan controller.
/// </summary>
/// <remarks>
/// <para>
/// A download is only accepted if the controller and every file that is executable code in it is
/// signed by bridavan GmbH. Releases for other platforms than Windows and macOS are not checked.
/// </para>
/// </remarks>
public static class ControllerSignature
{
    /// <summary>
    /// bridavan GmbH's Apple team identifier; the code signature must chain to a certificate issued for it.
    /// </summary>
    public const string AppleTeamId = "59PHU2KU9B";

    /// <summary>
    /// bridavan GmbH's name as issued in its Authenticode certificates.
    /// </summary>
    public const string WindowsPublisher = "bridavan GmbH";

    private const string Codesign = "/usr/bin/codesign";

    /// <summary>
    /// The object identifier of the organization name (<c>O</c>) attribute.
    /// </summary>
    private const string OrganizationOid = "2.5.4.10";

    /// <summary>
    /// The code requirement passed to <c>codesign --verify</c>.
    /// </summary>
    internal const string MacRequirement = @"anchor apple generic and certificate leaf[subject.OU] = """ + ControllerSignature.AppleTeamId + "\"";

    /// <summary>
    /// Checks that a downloaded release contains only bridavan-owned, signed controller code.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> when the release may be installed; otherwise a description of what
    /// failed.
    /// </returns>
    public static async Task<string?> VerifyReleaseAsync(
        string releaseRoot,
        string controllerPath,
        CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var file in ControllerSignature.CodeFiles(releaseRoot, controllerPath, ExecutableFormat.IsPe))
            {
                var failure = ControllerSignature.VerifyWindowsFile(file);

                if (failure is not null)
                {
                    return Path.GetRelativePath(releaseRoot, file) + ": " + failure;
                }
            }

            return null;
        }

        if (OperatingSystem.IsMacOS())
        {
            foreach (var file in ControllerSignature.CodeFiles(releaseRoot, controllerPath, ExecutableFormat.IsMachO))
            {
                var failure = await ControllerSignature.VerifyMacFileAsync(file, cancellationToken)
                    .ConfigureAwait(false);

                if (failure is not null)
                {
                    return Path.GetRelativePath(releaseRoot, file) + ": " + failure;
                }
            }

            return null;
        }

        // Other platforms are not signature-checked.
        return null;
    }

    /// <summary>
    /// The controller and every release file that <paramref name="isCode"/> accepts, as distinct full
    /// paths.
    /// </summary>
    internal static IEnumerable<string> CodeFiles(string root, string controller, Func<string, bool> isCode)
    {
        return new[] { Path.GetFullPath(controller) }
            .Concat(ExecutableFormat.ReleaseFiles(root)
                .Where(isCode)
                .Select(Path.GetFullPath))
            .Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs <c>codesign</c> directly — never through a shell, so the path is passed as a single
    /// argument.
    /// </summary>
    internal static async Task<string?> VerifyMacFileAsync(string path, CancellationToken cancellationToken)
    {
        var info = new ProcessStartInfo(ControllerSignature.Codesign)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };

        foreach (var argument in new[]
        {
            "--verify",
            "--strict",
            "-R=" + ControllerSignature.MacRequirement,
            path,
        })
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info)
            ?? throw new AgentOSException("codesign could not be started to verify the AgentOS download.");

        try
        {
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);

            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            var output = (await stderr.ConfigureAwait(false)) + await stdout.ConfigureAwait(false);

            if (process.ExitCode == 0)
            {
                return null;
            }

            // codesign's reason is the last line it prints.
            var reason = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault();

            return "it is not code-signed by bridavan GmbH (team 59PHU2KU9B)"
                + (reason is null ? string.Empty : " — codesign: " + reason);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
    }

    /// <summary>
    /// Checks that a file carries a valid Authenticode signature issued to bridavan GmbH.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static string? VerifyWindowsFile(string path)
    {
        if (ControllerSignature.WinTrust.Verify(path) != 0)
        {
            return "its Authenticode signature is missing or invalid";
        }

        // WinVerifyTrust vetted the signature; the signer's identity is read from its certificate.
        using var vetted = X509Certificate.CreateFromSignedFile(path);
        using var certificate = new X509Certificate2(vetted);

        return ControllerSignature.IsBridaVanPublisher(certificate.SubjectName)
            ? null
            : @"it is signed by '" + certificate.Subject + @"', not bridavan GmbH";
    }

    /// <summary>
    /// Authenticode vets the <em>chain</em>, not that its leaf is the bridavan publisher — any other signer
    /// has a chain WinVerifyTrust accepts as well.
    /// </summary>
    internal static bool IsBridaVanPublisher(X500DistinguishedName subject)
    {
        string? publisher = null;

        try
        {
            foreach (var rdn in subject.EnumerateRelativeDistinguishedNames())
            {
                // A multi-valued element is ambiguous, not a match.
                if (rdn.HasMultipleElements)
                {
                    return false;
                }

                if (rdn.GetSingleElementType().Value != ControllerSignature.OrganizationOid)
                {
                    continue;
                }

                if (publisher is not null)
                {
                    return false;
                }

                publisher = rdn.GetSingleElementValue();
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Malformed or unreadable: not evidence bridavan signed it.
            return false;
        }

        return string.Equals(publisher, ControllerSignature.WindowsPublisher, StringComparison.Ordinal);
    }

    /// <summary>
    /// Raw <c>WinVerifyTrust</c>: it only reports whether a valid, trusted signature exists — the
    /// identity is read separately from the vetted certificate.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static class WinTrust
    {
        private static readonly nint NoWindow = new(-1);

        /// <summary>
        /// <c>WINTRUST_ACTION_GENERIC_VERIFY_V2</c>.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint UiNone = 2; // WTD_UI_NONE
        private const uint RevokeNone = 0; // WTD_REVOKE_NONE
        private const uint ChoiceFile = 1; // WTD_CHOICE_FILE
        private const uint StateIgnore = 0; // WTD_STATEACTION_IGNORE
        private const uint ProviderRevocationCheckNone = 0x10; // WTD_REVOCATION_CHECK_NONE

        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(nint window, ref Guid action, ref Data data);

        public static int Verify(string path)
        {
            var file = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), FilePath = path };
            var infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());

            try
            {
                Marshal.StructureToPtr(file, infoPointer, fDeleteOld: false);

                var data = new Data
                {
                    Size = (uint)Marshal.SizeOf<Data>(),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeNone,
                    UnionChoice = ChoiceFile,
                    FileInfo = infoPointer,
                    StateAction = StateIgnore,
                    ProviderFlags = ProviderRevocationCheckNone,
                };

                var action = GenericVerifyV2;

                return WinVerifyTrust(NoWindow, ref action, ref data);
            }
            finally
            {
                Marshal.DestroyStructure<FileInfo>(infoPointer);
                Marshal.FreeHGlobal(infoPointer);
            }
        }

        /// <summary>
        /// <c>WINTRUST_DATA</c>.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Data
        {
            public uint Size;
            public nint PolicyCallbackData;
            public nint SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public nint FileInfo;
            public uint StateAction;
            public nint StateData;
            public nint UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
            public nint SignatureSettings;
        }

        /// <summary>
        /// <c>WINTRUST_FILE_INFO</c>.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public uint Size;
            public string FilePath;
            public nint File;
            public nint KnownSubject;
        }
    }
}
