namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

using BridaVan.Devices.Declarations;

/// <summary>
/// Outcome of one editor's <c>Build</c> method — the frozen profile, or an inline
/// there-is-a-problem message.
/// </summary>
public sealed record ProfileBuildResult(Profile? Profile, string? Error)
{
    /// <summary>
    /// Ok and Fail always set exactly one of Profile and Error.
    /// </summary>
    public static ProfileBuildResult Ok(Profile profile) => new(profile, null);
    public static ProfileBuildResult Fail(string error) => new(null, error);
}
