namespace BridaVan.Tools.Android;

/// <summary>
/// A display of an Android device as SurfaceFlinger lists it: its unique id (what screencap's
/// <c>-d</c> takes), its name and its display id (what <c>input -d</c> takes).
/// </summary>
public record AndroidDisplay(ulong UniqueDisplayId, string DisplayName, int DisplayId)
{
    /// <summary>The <c>input</c> flag that sends events to this display.</summary>
    public virtual string GetDisplayIdFlag() => $"-d {DisplayId}";

    /// <summary>The <c>screencap</c> flag that captures this display.</summary>
    public virtual string GetDisplayUniqueIdFlag() => $"-d {UniqueDisplayId}";

    public override string ToString() => $"AndroidDisplay(unique_display_id={UniqueDisplayId}, display_name='{DisplayName}', display_id={DisplayId})";
}

/// <summary>The device's only display: commands go without a display flag.</summary>
public sealed record SingleAndroidDisplay(string Name) : AndroidDisplay(0UL, Name, 0)
{
    public override string GetDisplayIdFlag() => "";

    public override string GetDisplayUniqueIdFlag() => "";
}

/// <summary>No display could be read from the device: commands go without a display flag.</summary>
public sealed record UnknownAndroidDisplay() : AndroidDisplay(0UL, "Unknown", 0)
{
    public override string GetDisplayIdFlag() => "";

    public override string GetDisplayUniqueIdFlag() => "";
}
