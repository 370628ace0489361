using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Profiles;

/// <summary>
/// Id is the key used to skip a profile's own entry when checking for name clashes.
/// </summary>
public sealed record DeviceIdentity(string Id, string Name, string? Description, string? DevicePrompt)
{
    /// <summary>
    /// Null when the profile is being created; stored names, icons and specs then fall back to
    /// defaults.
    /// </summary>
    public Profile? Stored { get; init; }
    /// <summary>
    /// Copied onto every client spec built from this identity; null is passed on as is.
    /// </summary>
    public int? ConnectTimeoutMs { get; init; }
    /// <summary>Drafts are only ever built from device profiles, so ask nothing of the kind axis.</summary>
    public DeviceProfile? StoredDevice => Stored as DeviceProfile;
}
