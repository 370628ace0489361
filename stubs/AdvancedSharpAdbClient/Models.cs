// Stand-in for AdvancedSharpAdbClient.Models: the device record and the file mode bits used by push.
namespace AdvancedSharpAdbClient.Models;

public class DeviceData
{
    public string Serial { get; init; } = "";
    public string State { get; init; } = "";
}

[Flags]
public enum UnixFileStatus
{
    None = 0,
}
