namespace BridaVan.TestCenter.Services.Git;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Reads a username and password Git stored in the Windows Credential Manager.
/// </summary>
internal static class WindowsGitCredentialStore
{
    private const uint CRED_TYPE_GENERIC = 1;

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, uint type, uint reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32")]
    private static extern void CredFree(IntPtr credential);

    /// <summary>The username and password Git itself stored for this scope, if any.</summary>
    public static (string Username, string Password)? TryRead(string scheme, string host)
        => OperatingSystem.IsWindows() ? Read($"git:{scheme}://{host}") : null;

    [SupportedOSPlatform("windows")]
    private static (string Username, string Password)? Read(string target)
    {
        // A false return covers a missing entry as well as any other failure; both read as no
        // stored credential.
        if (!CredReadW(target, CRED_TYPE_GENERIC, 0, out IntPtr pointer) || pointer == IntPtr.Zero)
        {
            return null;
        }

        // Once CredReadW succeeded the buffer must go back through CredFree, even when parsing
        // throws.
        try
        {
            var credential = Marshal.PtrToStructure<CredentialW>(pointer);
            string? username = credential.UserName == IntPtr.Zero
                ? null
                : Marshal.PtrToStringUni(credential.UserName);
            // An entry without a username or password cannot sign in, so it is treated as absent.
            if (string.IsNullOrEmpty(username) || credential.CredentialBlobSize == 0 || credential.CredentialBlob == IntPtr.Zero)
            {
                return null;
            }

            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            // Git stores the password in UTF-16; a blob without any zero byte is read as UTF-8.
            string password = Array.IndexOf(bytes, (byte)0) >= 0
                ? System.Text.Encoding.Unicode.GetString(bytes)
                : System.Text.Encoding.UTF8.GetString(bytes);
            // A trailing terminator, or the odd byte of a UTF-16 string, would otherwise end up
            // inside the password.
            password = password.TrimEnd('\0');
            return password.Length == 0 ? null : (username, password);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    // Layout of the native CREDENTIALW structure; filled in by Marshal.PtrToStructure.
#pragma warning disable CS0649
    private struct CredentialW
    {
        public uint Flags;
        public uint Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }
#pragma warning restore CS0649
}
