using System.Text.Json.Nodes;
using BridaVan.Tools;
namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Store tool that gives the agent the current date and time, formatted how the user asked
/// for.
///
/// <para>
/// A model's idea of "today" is its training cutoff, and it shows — so a test that has to
/// type a date, or says "tomorrow", needs the engine to say what today actually is. The
/// format isn't decoration: an application's date field rejects the wrong <i>shape</i>,
/// not just the wrong day.
/// </para>
/// <para>
/// Validates its config at bind time: rendering the value while validating means an invalid
/// .NET date format surfaces as a settings error when the user picks the format, not as a
/// failed tool call deep inside a run.
/// </para>
/// </summary>
[StoreTool(Id = "datetime", Kind = ToolKind.Optional, Name = "Date & time", Icon = "calendar-clock",
    Blurb = "Get today's date, in the format your app expects.",
    Details =
        "Models are unreliable about what day it is, and tests that type a date need the real one in the " +
        "right format. This returns the current date and time from the machine, formatted and in the " +
        "timezone you configure. The agent can also ask for an offset — tomorrow, last week — so a test " +
        "can say \"book it for tomorrow\" without hardcoding a date that goes stale.",
    ConfigType = typeof(Config))]
public sealed class DateTimeTool : Tool, IConfigurableTool
{
    private Config _config = new();

    public DateTimeTool()
        : base(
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
                        ["description"] = "Day offset: 1 = tomorrow, -1 = yesterday. Default 0 = today.",
                    },
                },
                ["required"] = new JsonArray(),
            })
    {
    }

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        // Rendering once validates the format, so a bad one throws here rather than
        // during a run.
        var candidate = StoreToolConfigBinder.Bind<Config>(config);
        // The result is discarded; this call exists only to throw FormatException for a bad format
        // before the new config replaces the old one.
        candidate.Render(DateTimeOffset.UtcNow);
        // Assigned only after validation succeeds, so a failed Configure leaves the previous
        // config in force.
        _config = candidate;
    }

    public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var offsetDays = input["offset_days"]?.GetValue<int>() ?? 0;
        // The offset is whole days added to the instant, so the time of day is kept; the Local
        // branch uses the engine machine's clock and zone.
        var now = _config.Timezone == TimezoneKind.Utc
            ? DateTimeOffset.UtcNow.AddDays(offsetDays)
            : DateTimeOffset.Now.AddDays(offsetDays);
        return ValueTask.FromResult(ToolResult.FromText(_config.Render(now)));
    }

    private sealed class Config
    {
        /// <summary>
        /// A .NET date format applied to the result — e.g. <c>yyyy-MM-dd</c>, <c>dd.MM.yyyy HH:mm</c>.
        /// Empty means <c>o</c> (ISO 8601 with offset), the unambiguous default for a machine.
        /// </summary>
        [StoreToolConfigField(Label = "Format", Placeholder = "yyyy-MM-dd",
            Hint = "A .NET date format, e.g. yyyy-MM-dd or dd.MM.yyyy HH:mm. Empty = ISO 8601.")]
        public string Format { get; set; } = "yyyy-MM-dd";

        [StoreToolConfigField(Label = "Timezone", Hint = "Whether timestamps use this machine's local time or UTC.")]
        public TimezoneKind Timezone { get; set; }

        /// <summary>
        /// Formats <paramref name="value"/> per config: an invalid .NET date format surfaces
        /// as a <see cref="System.FormatException"/> with a message naming the format, rather
        /// than the framework's parser message. Called at <see cref="DateTimeTool.Configure"/>
        /// time too, so a bad format is caught when the user picks it.
        /// </summary>
        public string Render(DateTimeOffset value)
        {
            if (string.IsNullOrWhiteSpace(Format))
                return value.ToString("o");

            try
            {
                // This uses the current culture, so names such as month names in custom formats
                // follow the engine's culture.
                return value.ToString(Format);
            }
            catch (FormatException)
            {
                throw new FormatException(
                    $"Format '{Format}' is not a valid .NET date format — try e.g. yyyy-MM-dd.");
            }
        }
    }

    public enum TimezoneKind
    {
        Local = 0,
        Utc = 1,
    }
}
