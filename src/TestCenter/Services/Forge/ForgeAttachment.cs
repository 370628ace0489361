using System.Globalization;
using BridaVan.Shared;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// An attachment of a report, decoded per kind: a picture renders inline, a transcript
/// is text to read, a video is opened outside the report.
/// </summary>
public abstract record ForgeAttachment(string Name, long SizeBytes)
{
    /// <summary>
    /// <c>"124 KB"</c> / <c>"8.1 MB"</c>, formatted invariantly.
    /// </summary>
    public string SizeLabel => SizeBytes switch
    {
        >= ByteUnits.BytesPerMegabyte => Scaled(ByteUnits.BytesPerMegabyte, "MB"),
        >= ByteUnits.BytesPerKilobyte => Scaled(ByteUnits.BytesPerKilobyte, "KB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{SizeBytes} B"),
    };

    /// <summary>
    /// One decimal place always, so 1536 bytes gives "1.5 KB" and exactly 1048576 gives "1.0 MB";
    /// sizes under 1024 stay whole bytes.
    /// </summary>
    private string Scaled(long unit, string suffix) =>
        string.Create(CultureInfo.InvariantCulture, $"{(double)SizeBytes / unit:0.0} {suffix}");
}
