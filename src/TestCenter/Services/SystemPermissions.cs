namespace BridaVan.TestCenter.Services;

/// <summary>
/// Queries and requests operating-system permission grants that gate what a
/// test can drive.
/// </summary>
public interface ISystemPermissions
{
    bool IsSupported { get; }

    bool IsGranted(SystemPermissionKind kind);

    /// <summary>
    /// Requests a grant. Returns the grant state after the request.
    /// </summary>
    bool Request(SystemPermissionKind kind);

    /// <summary>Opens the OS settings pane where the grant is managed.</summary>
    void OpenSettings(SystemPermissionKind kind);
}

/// <summary>
/// Reports every permission as granted, so platforms without OS permission gates never block a
/// test.
/// </summary>
public sealed class UnsupportedSystemPermissions : ISystemPermissions
{
    public bool IsSupported => false;

    public bool IsGranted(SystemPermissionKind kind) => true;

    public bool Request(SystemPermissionKind kind) => true;

    /// <summary>
    /// There is no settings pane to open, so this does nothing.
    /// </summary>
    public void OpenSettings(SystemPermissionKind kind)
    {
    }
}
