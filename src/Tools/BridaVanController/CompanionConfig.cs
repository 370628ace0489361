using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVan.Tools.BridaVanController;

internal static class CompanionConfig
{
    /// <summary>
    /// Fixed identifier for the whole configuration document, so every file this class writes
    /// carries the same value.
    /// </summary>
    private const string ConfigGuid = "{CE814F68-D947-483F-8E8A-88D2DF7F85D8}";
    private const int GuidBytes = 16;

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Produces the indented settings JSON for one companion target; the Region block appears only
    /// when the definition has one.
    /// </summary>
    public static string Build(CompanionDefinition companion, string targetName)
    {
        var display = new JsonObject
        {
            ["displayId"] = 1,
            ["input"] = Size(companion.Viewport),
            ["capture"] = Size(companion.Capture)
        };
        // Without a region the display entry lacks the key entirely, which streams full frames.
        if (companion.Region is { } region)
        {
            display["region"] = new JsonObject
            {
                ["xmin"] = region.XMin,
                ["ymin"] = region.YMin,
                ["xmax"] = region.XMax,
                ["ymax"] = region.YMax
            };
        }

        var target = new JsonObject
        {
            ["name"] = targetName,
            ["guid"] = TargetGuid(targetName),
            ["type"] = "Companion",
            ["platform"] = companion.Platform == CompanionPlatform.Android ? "Android" : "iOS",
            ["capabilities"] = new JsonArray
            {
                new JsonObject
                {
                    // The media source resolution reuses Capture, so it always matches the
                    // display's capture size.
                    ["type"] = "MediaSource",
                    ["parameters"] = new JsonObject
                    {
                        ["label"] = companion.CaptureLabel,
                        ["resolution"] = Size(companion.Capture)
                    }
                },
                new JsonObject { ["type"] = "UsbKeyboardAndMouse", ["parameters"] = new JsonObject() }
            },
            ["configuration"] = new JsonObject
            {
                ["controller"] = new JsonObject { ["address"] = companion.Host, ["port"] = companion.Port },
                ["displays"] = new JsonArray { display }
            }
        };

        var configuration = new JsonObject
        {
            ["version"] = 1,
            ["guid"] = ConfigGuid,
            ["settings"] = new JsonArray
            {
                new JsonObject
                {
                    ["name"] = "LogSystem",
                    ["configuration"] = new JsonObject
                    {
                        ["streams"] = new JsonArray { new JsonObject { ["name"] = "All", ["severity"] = "Verbose" } }
                    }
                },
                new JsonObject
                {
                    ["name"] = "AutomationTargetSystem",
                    ["configuration"] = new JsonObject { ["targets"] = new JsonArray { target } }
                }
            }
        };

        return configuration.ToJsonString(Indented);
    }

    /// <summary>
    /// Derives a stable GUID from the name: the same target name always yields the same GUID across
    /// runs, and distinct names differ unless their SHA-256 prefixes collide.
    /// </summary>
    private static string TargetGuid(string targetName)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(targetName));
        // Only the first 16 of the 32 hash bytes are used, since a Guid takes exactly 16. The "B"
        // format gives braces, uppercased to match ConfigGuid's style.
        return new Guid(hash.AsSpan(0, GuidBytes)).ToString("B", CultureInfo.InvariantCulture).ToUpperInvariant();
    }

    private static JsonObject Size(CompanionSize size) => new()
    {
        ["width"] = size.Width,
        ["height"] = size.Height
    };
}
