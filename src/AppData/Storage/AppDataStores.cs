namespace BridaVan.AppData.Storage;

using System.Runtime.Versioning;

using BridaVan.Shared.Storage;

/// <summary>
/// Platform backend for the data folder.
/// </summary>
public static class AppDataStores
{
    /// <summary>
    /// Picks the secret backend by OS at call time; any other OS throws instead of falling back to
    /// plaintext.
    /// </summary>
    public static ISecureStorage Secure()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsSecureStorage();
        }

        if (OperatingSystem.IsMacOS())
        {
            return new MacSecureStorage();
        }

        throw new PlatformNotSupportedException("BridaVan Desktop stores its secrets on Windows and macOS only.");
    }

    /// <summary>
    /// Plaintext store is the same on every OS.
    /// </summary>
    public static ILocalStorage Local() => new FileLocalStorage();
}
