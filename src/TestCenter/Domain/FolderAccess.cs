using System;
using System.IO;
using System.Security;

namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Checks whether a folder can be opened, and recognises permission failures.
/// </summary>
public static class FolderAccess
{
    private const int UnixNotPermitted = 1; // EPERM
    private const int UnixAccessDenied = 13; // EACCES
    /// <summary>
    /// unchecked because 0x80070005 is above int.MaxValue; this is the HRESULT form, not the plain
    /// Win32 code 5.
    /// </summary>
    private const int WindowsAccessDenied = unchecked((int)0x80070005); // ERROR_ACCESS_DENIED

    public enum State
    {
        Accessible,
        NotFound,
        Denied,
    }

    /// <summary>
    /// Opens the folder's listing with <see cref="Directory.EnumerateFileSystemEntries(string)"/>
    /// and reports whether that succeeded, the folder is missing, or access was denied.
    /// </summary>
    public static State Probe(string path)
    {
        // Failures other than a missing folder or a permission problem propagate to the caller.
        try
        {
            using var enumerator = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            // The enumeration is lazy, so this forces the open; an empty folder returns false here
            // yet still counts as accessible.
            enumerator.MoveNext(); // Only opening the folder matters.
            return State.Accessible;
        }
        catch (DirectoryNotFoundException)
        {
            return State.NotFound;
        }
        catch (Exception ex) when (IsDenied(ex))
        {
            return State.Denied;
        }
    }

    /// <summary>
    /// Throws an access-denied <see cref="ProjectOperationException"/> when the folder can't be opened
    /// for lack of permission.
    /// </summary>
    public static void EnsureAccessible(string path)
    {
        // A missing folder doesn't throw; only a permission failure does.
        if (Probe(path) == State.Denied)
        {
            throw ProjectOperationException.AccessDenied(path);
        }
    }

    /// <summary>
    /// Whether a failure looks like a permission problem.
    /// </summary>
    public static bool IsDenied(Exception ex)
        => ex switch
        {
            ProjectOperationException op => op.IsAccessDenied,
            UnauthorizedAccessException => true,
            SecurityException => true,
            // Windows HRESULT for access denied, or Unix errno EPERM/EACCES.
            IOException io => IsDeniedCode(io.HResult),
            _ => false,
        };

    /// <summary>
    /// Off Windows, the HResult is compared directly with the raw errno values.
    /// </summary>
    private static bool IsDeniedCode(int code)
        => OperatingSystem.IsWindows()
            ? code == WindowsAccessDenied
            : code is UnixNotPermitted or UnixAccessDenied;
}
