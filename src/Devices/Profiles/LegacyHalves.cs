namespace BridaVan.Devices.Profiles;

/// <summary>The halves of a legacy <c>multi</c> profile that already stand as profiles of their own, so expanding it leaves them out.</summary>
[Flags]
internal enum LegacyHalves
{
    None = 0,
    Desktop = 1,
    Android = 2,
    Web = 4,
}
