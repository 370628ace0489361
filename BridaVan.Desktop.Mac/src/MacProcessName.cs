using System.Runtime.InteropServices;

namespace BridaVan.Desktop.Mac;

/// <summary>
/// Gives the process the app's name, so the menu bar and the Dock say "BridaVan Desktop" and not
/// the name of the host executable.
/// </summary>
internal static class MacProcessName
{
    private const string Name = "BridaVan Desktop";

    /// <summary>
    /// Sets NSProcessInfo's processName on macOS; elsewhere the process keeps its own name.
    /// </summary>
    public static void Apply()
    {
        if (!OperatingSystem.IsMacOS())
            return;

        var processInfo = Send(GetClass("NSProcessInfo"), Selector("processInfo"));
        var name = Send(GetClass("NSString"), Selector("stringWithUTF8String:"), Name);
        Send(processInfo, Selector("setProcessName:"), name);
    }

    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern IntPtr GetClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern IntPtr Selector(string name);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string argument);
}
