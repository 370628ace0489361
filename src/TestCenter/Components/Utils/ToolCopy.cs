using BridaVan.Operations.Run.Engine.Tools;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// The sentences the Tools page uses to show what a tool needs and how to use it. They're kept apart from the
/// markup so a reword is a one-line change and the wording can be checked without rendering a page.
/// </summary>
public static class ToolCopy
{
    public const string WhatIsATool = "A tool gives the agent one extra ability, such as reading a file or calling an API, in every run of this project once you turn it on.";

    /// <summary>
    /// An empty list and a list containing Any both read "any device"; otherwise the short names
    /// are joined with "or", e.g. Android and Ios give "Android or iOS".
    /// </summary>
    public static string RequirementChip(IReadOnlyList<ToolDevice> devices)
    {
        // "Any" shadows everything else in the list, so it's the whole story when it's there.
        return devices.Count > 0 && !devices.Contains(ToolDevice.Universal) ? string.Join(" or ", devices.Select(ShortDeviceName)) : "any device";
    }

    /// <summary>
    /// Uses the same rule as RequirementChip, so the chip and the sentence always agree on when a
    /// tool is unrestricted.
    /// </summary>
    public static string RequirementSentence(IReadOnlyList<ToolDevice> devices)
    {
        if (devices.Count == 0 || devices.Contains(ToolDevice.Universal))
        {
            return "Works on any device — nothing needs to be connected for this tool to be available.";
        }

        var names = string.Join(" or ", devices.Select(LongDeviceName));
        return $"Only available when the run targets {names}. On other device types the agent simply won't see this tool.";
    }

    /// <summary>
    /// The fallback arm covers Any and any device value added later, so a name is always produced.
    /// </summary>
    static string ShortDeviceName(ToolDevice device)
    {
        return device switch
        {
            ToolDevice.Computer => "computer",
            ToolDevice.Android => "Android",
            ToolDevice.Ios => "iOS",
            ToolDevice.Web => "browser",
            _ => "any device"
        };
    }

    static string LongDeviceName(ToolDevice device)
    {
        return device switch
        {
            ToolDevice.Computer => "a computer (desktop via AgentOS)",
            ToolDevice.Android => "an Android device",
            ToolDevice.Ios => "an iOS device",
            ToolDevice.Web => "a web browser",
            _ => "any device"
        };
    }

    /// <summary>
    /// Only System counts as on by default; every other kind gets the off-by-default wording.
    /// </summary>
    public static string TierSentence(ToolKind kind)
    {
        return kind == ToolKind.Default
            ? "This one is on by default. The agent relies on it for ordinary work — writing its report, for instance — so leaving it on is almost always right."
            : "This one is off by default. Turn it on if your tests need what it does.";
    }

    /// <summary>
    /// The count includes every config field of any kind, Secret fields as well.
    /// </summary>
    public static string SetupSentence(ToolCatalogEntry entry)
    {
        var count = entry.ConfigFields.Count;
        return count switch
        {
            0 => "No setup needed — switch it on and it's ready.",
            1 => "Needs one setting filled in before it can be used.",
            _ => $"Needs {count} settings filled in before it can be used."
        };
    }

    /// <summary>The longer text shown when the user opens a tool's details.</summary>
    public static string Details(ToolCatalogEntry entry)
    {
        // A blank or whitespace-only Details falls back to the Blurb, so the details view never
        // comes up empty.
        return string.IsNullOrWhiteSpace(entry.Details) ? entry.Blurb : entry.Details;
    }
}
