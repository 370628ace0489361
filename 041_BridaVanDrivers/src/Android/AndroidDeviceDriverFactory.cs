using BridaVan.Drivers.Android.Profiles;

namespace BridaVan.Drivers.Android;

/// <summary>
/// Creates an <see cref="AndroidDeviceDriver"/> from an Android device profile.
/// </summary>
/// <param name="profile">The Android device profile to drive.</param>
public delegate AndroidDeviceDriver AndroidDeviceDriverFactory(AndroidDeviceProfile profile);
