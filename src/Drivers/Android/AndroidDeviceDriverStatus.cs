using System.Text;

namespace BridaVan.Drivers.Android;

/// <summary>
/// The connectivity status of an <see cref="AndroidDeviceDriver" />: whether the device is connected and its adb serial. Exposes
/// the package-agnostic <see cref="DriverStatus.IsReady" /> snapshot used by the generic Tools.
/// </summary>
/// <param name="IsConnected">Whether the device is connected (ADB connection established).</param>
/// <param name="Serial">The adb serial of the device.</param>
public sealed record AndroidDeviceDriverStatus(bool IsConnected, string Serial) : DriverStatus
{
    /// <inheritdoc />
    public override bool IsReady => IsConnected;

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append("AndroidDeviceDriverStatus");
        builder.Append(" { ");
        // PrintMembers here always returns true, so the output always has a space before the
        // closing brace, e.g. "AndroidDeviceDriverStatus { IsConnected = True, Serial =
        // emulator-5554 }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is added only when the base record printed members of its own, so the list
        // never starts with a stray comma.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("IsConnected = ");
        builder.Append(IsConnected);
        builder.Append(", Serial = ");
        builder.Append(Serial);
        return true;
    }
}
