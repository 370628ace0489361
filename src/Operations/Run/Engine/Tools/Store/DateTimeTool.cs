using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Returns the current date, optionally shifted by whole days, formatted with the configured .NET
/// pattern in local time or UTC.
/// </summary>
[StoreTool(
    Id = "datetime",
    Kind = ToolKind.Optional,
    Icon = "calendar-clock",
    Name = "Date & time",
    Blurb = "Get today's date, in the format your app expects.",
    Details = "Models are unreliable about what day it is, and tests that type a date need the real one in the right format. This " +
              "returns the current date and time from the machine, formatted and in the timezone you configure. The agent can also " +
              "ask for an offset — tomorrow, last week — so a test can say \"book it for tomorrow\" without hardcoding a date that " +
              "goes stale.",
    ConfigType = typeof(Config))]
[SuppressMessage("ReSharper", "StringLiteralTypo")]
public sealed class DateTimeTool : Tool, IConfigurableTool
{
    private Config _config = new();

    public DateTimeTool() : base(
        "get_datetime",
        "Return the current date/time. Use when a test needs today's date, a future or past date, or a timestamp.",
        new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["offset_days"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Day offset: 1 = tomorrow, -1 = yesterday. Default 0 = today."
                }
            },
            ["required"] = new JsonArray()
        }) { }

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        var bound = StoreToolConfigBinder.Bind<Config>(config);
        // The result is thrown away; this call only checks the format, so an invalid pattern fails
        // here and _config keeps its last good value.
        bound.Render(DateTimeOffset.UtcNow); // fail a bad format string at deploy time, not on the first invocation
        _config = bound;
    }

    public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var offset = input["offset_days"]?.GetValue<int>() ?? 0;
        // AddDays keeps the offset of the current clock, so a local-time offset that crosses a
        // daylight-saving change still shows the old UTC offset.
        var value = _config.Timezone == TimezoneKind.Utc
            ? DateTimeOffset.UtcNow.AddDays(offset)
            : DateTimeOffset.Now.AddDays(offset);
        return ValueTask.FromResult(ToolResult.FromText(_config.Render(value)));
    }

    private sealed class Config
    {
        [StoreToolConfigField(Label = "Format", Placeholder = "yyyy-MM-dd",
            Hint = "A .NET date format, e.g. yyyy-MM-dd or dd.MM.yyyy HH:mm. Empty = ISO 8601.")]
        public string Format { get; set; } = "yyyy-MM-dd";

        [StoreToolConfigField(Label = "Timezone", Hint = "Whether timestamps use this machine's local time or UTC.")]
        public TimezoneKind Timezone { get; set; }

        public string Render(DateTimeOffset value)
        {
            // A blank format falls back to the round-trip "o" pattern, which keeps full precision
            // and the UTC offset.
            if (string.IsNullOrWhiteSpace(Format))
                return value.ToString("o");
            try
            {
                // The format uses the current culture, so month and day names follow the machine's
                // locale.
                return value.ToString(Format);
            }
            catch (FormatException)
            {
                throw new FormatException($"Format '{Format}' is not a valid .NET date format — try e.g. yyyy-MM-dd.");
            }
        }
    }

    public enum TimezoneKind
    {
        Local,
        Utc
    }
}
