namespace BridaVan.TestCenter.Services;

/// <summary>
/// The operating-system grants <see cref="ISystemPermissions"/> checks: macOS's Screen Recording (the screen-capture
/// grant), Accessibility (driving the mouse and keyboard) and Files and Folders.
/// </summary>
public enum SystemPermissionKind
{
    ScreenCapture,
    ScreenRecording = ScreenCapture,
    Accessibility,
    FilesAndFolders,
}
