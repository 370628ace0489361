using BridaVan.Shared;
using BridaVan.TestCenter.Services;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BridaVan.Desktop.Mac.Services;

/// <summary>
/// Mac system-permission probe: native <c>CGPreflightScreenCaptureAccess</c>/<c>AXIsProcessTrusted</c>,
/// the matching <c>CGRequest*</c>/<c>AXIsProcessTrustedWithOptions</c> triggers, and a System
/// Settings deep link per pane.
/// </summary>
public sealed class MacSystemPermissions : ISystemPermissions
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string ApplicationServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Every kind is accepted; unknown kinds report false from IsGranted and Request.
    /// </summary>
    public bool IsSupported => true;

    public bool IsGranted(SystemPermissionKind kind)
    {
        return kind switch
        {
            SystemPermissionKind.ScreenCapture => CGPreflightScreenCaptureAccess(),
            SystemPermissionKind.Accessibility => AXIsProcessTrusted(),
            _ => false
        };
    }

    public bool Request(SystemPermissionKind kind)
    {
        return kind switch
        {
            SystemPermissionKind.ScreenCapture => CGRequestScreenCaptureAccess(),
            SystemPermissionKind.Accessibility => RequestAccessibility(),
            _ => false
        };
    }

    public void OpenSettings(SystemPermissionKind kind)
    {
        // Unknown kinds open the general Privacy pane.
        var pane = kind switch
        {
            SystemPermissionKind.ScreenCapture => "Privacy_ScreenCapture",
            SystemPermissionKind.Accessibility => "Privacy_Accessibility",
            SystemPermissionKind.FilesAndFolders => "Privacy_FilesAndFolders",
            _ => "Privacy"
        };
        // The pane name is passed as a single argument, so no shell quoting is needed.
        Process.Start(new ProcessStartInfo("/usr/bin/open")
        {
            UseShellExecute = false,
            ArgumentList = { $"x-apple.systempreferences:com.apple.preference.security?{pane}" }
        });
    }

    private static bool RequestAccessibility()
    {
        // Pass { kAXTrustedCheckOptionPrompt: true } so the system shows the Accessibility
        // prompt; fall back to the plain check when the constants can't be resolved.
        nint options = nint.Zero;
        // A missing symbol or a failed lookup never throws to the caller; it falls back to the
        // check with no prompt.
        try
        {
            nint promptKey = ReadCFConstant(ApplicationServices, "kAXTrustedCheckOptionPrompt");
            nint trueValue = ReadCFConstant(CoreFoundation, "kCFBooleanTrue");
            nint keyCallbacks = SymbolAddress(CoreFoundation, "kCFTypeDictionaryKeyCallBacks");
            nint valueCallbacks = SymbolAddress(CoreFoundation, "kCFTypeDictionaryValueCallBacks");

            if (promptKey == nint.Zero || trueValue == nint.Zero)
            {
                return AXIsProcessTrusted();
            }

            nint[] keys = [promptKey];
            nint[] values = [trueValue];
            // One entry; the keys and values arrays must hold the same count as the numValues
            // argument.
            options = CFDictionaryCreate(nint.Zero, keys, values, 1, keyCallbacks, valueCallbacks);
            return AXIsProcessTrustedWithOptions(options);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return AXIsProcessTrusted();
        }
        finally
        {
            // The dictionary is created here, so it is released here after either return path.
            if (options != nint.Zero)
            {
                CFRelease(options);
            }
        }
    }

    private static nint ReadCFConstant(string library, string symbol)
    {
        // The constants are exported pointers; the CFTypeRef is the pointer's value, one indirection down.
        nint address = SymbolAddress(library, symbol);
        // Zero means the symbol could not be found and is treated as unresolved.
        return address == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(address);
    }

    private static nint SymbolAddress(string library, string symbol)
    {
        // Each call loads the library again; a failed load yields zero instead of throwing.
        if (!NativeLibrary.TryLoad(library, out nint handle))
        {
            return nint.Zero;
        }

        return !NativeLibrary.TryGetExport(handle, symbol, out var address) ? nint.Zero : address;
    }

    [DllImport(CoreGraphics, EntryPoint = "CGPreflightScreenCaptureAccess")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CGPreflightScreenCaptureAccess();

    [DllImport(CoreGraphics, EntryPoint = "CGRequestScreenCaptureAccess")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CGRequestScreenCaptureAccess();

    [DllImport(ApplicationServices, EntryPoint = "AXIsProcessTrusted")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool AXIsProcessTrusted();

    [DllImport(ApplicationServices, EntryPoint = "AXIsProcessTrustedWithOptions")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool AXIsProcessTrustedWithOptions(nint options);

    [DllImport(CoreFoundation, EntryPoint = "CFDictionaryCreate")]
    private static extern nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, long numValues, nint keyCallBacks, nint valueCallBacks);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);
}
