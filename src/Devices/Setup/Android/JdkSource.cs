using System.Text.Json.Serialization;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Where a package's JDK is to come from: the machine's own, or one it downloads itself.
/// </summary>
public enum JdkSource
{
    /// <summary>
    /// These JSON names are persisted, so renaming the members leaves stored values readable but
    /// changing these strings does not.
    /// </summary>
    [JsonStringEnumMemberName("machine")]
    Machine,

    [JsonStringEnumMemberName("downloaded")]
    Downloaded
}
