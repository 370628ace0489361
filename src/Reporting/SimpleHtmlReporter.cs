using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BridaVan.Imaging;
using BridaVan.Statistics;
using Scriban;
using Scriban.Runtime;

namespace BridaVan.Reporting;

/// <summary>
/// Generates simple HTML reports.
/// </summary>
public sealed partial class SimpleHtmlReporter : IReporter
{
    private const string Base64TruncatedPlaceholder = "[Base64 image data truncated]";
    private static readonly JsonSerializerOptions IndentedJsonOptions = new()
    {
        WriteIndented = true,
    };
    private static readonly Template HeaderTemplate = LoadTemplate("ReportHeader.sbn");
    private static readonly Template FooterTemplate = LoadTemplate("ReportFooter.sbn");

    private readonly string _reportDir;
    private readonly Lock _gate = new();
    private string? _tempMessagesFile;
    private DateTimeOffset? _startTime;
    private UsageSummary? _usageSummary;

    public SimpleHtmlReporter(string reportDir = "reports")
    {
        _reportDir = reportDir;
    }

    public void AddMessage(string role, string content, ImageData? image = null)
    {
        var timestamp = DateTimeOffset.UtcNow;
        var rowHtml = RenderMessageRow(timestamp, role, content, image);

        lock (_gate)
        {
            // Only the first message sets the start time, so the header duration runs from the
            // first message to report generation, and stays unset if no message was ever added.
            _startTime ??= timestamp;
            File.AppendAllText(GetTempMessagesFile(), rowHtml);
        }
    }

    public void AddUsageSummary(UsageSummary summary)
    {
        lock (_gate)
        {
            _usageSummary = summary;
        }
    }

    public async Task GenerateAsync(CancellationToken cancellationToken = default)
    {
        string? tempMessagesFile;
        DateTimeOffset? startTime;
        UsageSummary? usageSummary;
        lock (_gate)
        {
            tempMessagesFile = _tempMessagesFile;
            // Clearing the path under the lock hands the file to this call alone; a message added
            // afterwards starts a fresh temp file instead of appending to one being copied and
            // deleted.
            _tempMessagesFile = null;
            startTime = _startTime;
            usageSummary = _usageSummary;
        }

        try
        {
            var endTime = DateTimeOffset.UtcNow;
            Directory.CreateDirectory(_reportDir);

            // The name is stamped to the microsecond plus a random 000-999 suffix, so two reports
            // generated in the same instant rarely share a path; FileMode.Create would silently
            // overwrite one if they did.
            var reportFileName = $"report_{endTime:yyyyMMddHHmmssffffff}{Random.Shared.Next(0, 1000):000}.html";
            var reportPath = Path.Combine(_reportDir, reportFileName);

            var header = RenderHeader(endTime, startTime is null ? null : FormatDuration(endTime - startTime.Value), usageSummary);
            var footer = Render(FooterTemplate, new ScriptObject());

            var reportFile = new FileStream(
                reportPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                useAsync: true);
            await using var reportFileScope = reportFile.ConfigureAwait(false);

            await reportFile.WriteAsync(Encoding.UTF8.GetBytes(header), cancellationToken).ConfigureAwait(false);

            // Stream the temp file through without loading the whole run into memory.
            if (tempMessagesFile is not null && File.Exists(tempMessagesFile))
            {
                var tempFile = new FileStream(
                    tempMessagesFile,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 4096,
                    useAsync: true);

                await using (tempFile.ConfigureAwait(false))
                {
                    await tempFile.CopyToAsync(reportFile, cancellationToken).ConfigureAwait(false);
                }

                // Cleanup temp file
                File.Delete(tempMessagesFile);
            }

            await reportFile.WriteAsync(Encoding.UTF8.GetBytes(footer), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            lock (_gate)
            {
                // Hand an unconsumed temp file back so a later call still includes its rows; rows
                // added meanwhile to a fresh file are appended after them.
                if (tempMessagesFile is not null && File.Exists(tempMessagesFile))
                {
                    if (_tempMessagesFile is not null && File.Exists(_tempMessagesFile))
                    {
                        File.AppendAllText(tempMessagesFile, File.ReadAllText(_tempMessagesFile));
                        File.Delete(_tempMessagesFile);
                    }

                    _tempMessagesFile = tempMessagesFile;
                }
            }

            throw;
        }
    }

    internal static (string Content, bool WasTruncated) TruncateBase64Media(string content)
    {
        var trimmedContent = content.TrimStart();
        if (trimmedContent.StartsWith("{", StringComparison.Ordinal) || trimmedContent.StartsWith("[", StringComparison.Ordinal))
        {
            // Text that starts like JSON but fails to parse falls through to the regex path
            // instead of throwing.
            try
            {
                // Walk the parsed tree and replace matching media values in place.
                var root = JsonNode.Parse(content);
                // A top-level scalar is not walked, so input like "[" followed by a bare string
                // literal never reaches here, but the check keeps the tree walk to containers.
                if (root is JsonObject or JsonArray)
                {
                    TruncateBase64MediaNodes(root);
                    // Returning true makes the row render as a preformatted JSON block; the
                    // content is re-serialized indented even when nothing inside it was replaced.
                    return (root.ToJsonString(IndentedJsonOptions), true);
                }
            }
            catch (JsonException)
            {
            }
        }

        // Fallback for non-JSON or unparsable text: only "data" string values of at least 100
        // base64 characters are replaced, and the fixed placeholder always says image whatever the
        // media type.
        return (Base64ImageDataRegex().Replace(content, "\"data\": \"[Base64 image data truncated]\""), false);
    }

    internal static string FormatDuration(TimeSpan duration)
    {
        // Negative durations, such as clocks going backwards between start and end, are clamped to
        // zero rather than shown as negative.
        var totalSeconds = Math.Max(duration.TotalSeconds, 0);
        var wholeSeconds = (long)totalSeconds;
        // Example: 59.9996 s gives 999.6 ms, rounding to 1000, which the carry below turns into 60
        // s and 0 ms.
        var milliseconds = (int)Math.Round((totalSeconds - wholeSeconds) * 1000);
        if (milliseconds == 1000)
        {
            wholeSeconds++;
            milliseconds = 0;
        }

        // Hours are not wrapped at 24, so a 30-hour run reads "30:00:00".
        var hours = wholeSeconds / 3600;
        var minutes = (wholeSeconds % 3600) / 60;
        var seconds = wholeSeconds % 60;
        var duration_str = string.Create(CultureInfo.InvariantCulture, $"{hours:00}:{minutes:00}:{seconds:00}");
        // Milliseconds are shown only for sub-second durations: 0.25 s becomes "00:00:00.250",
        // while 61.25 s becomes "00:01:01".
        if (wholeSeconds == 0 && milliseconds > 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{duration_str}.{milliseconds:000}");
        }

        return duration_str;
    }

    /// <summary>
    /// Replaces any JSON value shaped like a base64 media descriptor with a placeholder,
    /// walking nested objects/arrays and keeping the media-type-specific label.
    /// </summary>
    private static void TruncateBase64MediaNodes(JsonNode node)
    {
        switch (node)
        {
            case JsonObject jsonObject:
            {
                var mediaType = TryGetBase64MediaType(jsonObject);
                if (mediaType is not null)
                {
                    // Setting "data" replaces an existing property's value, so the loop below sees
                    // the placeholder string, which is not an object and is not walked further.
                    jsonObject["data"] = $"[Base64 {Base64MediaLabel(mediaType)} data truncated]";
                }

                foreach (var property in jsonObject)
                {
                    if (property.Value is not null)
                    {
                        TruncateBase64MediaNodes(property.Value);
                    }
                }

                break;
            }
            case JsonArray jsonArray:
            {
                foreach (var item in jsonArray)
                {
                    if (item is not null)
                    {
                        TruncateBase64MediaNodes(item);
                    }
                }

                break;
            }
        }
    }

    private static string Base64MediaLabel(string mediaType)
    {
        return mediaType switch
        {
            "application/pdf" => "PDF",
            _ when mediaType.StartsWith("image/", StringComparison.Ordinal) => "image",
            _ => mediaType,
        };
    }

    /// <summary>
    /// Recognizes base64 media descriptors by their parsed shape: <c>media_type</c>
    /// present, <c>type</c> = <c>base64</c>, <c>data</c> present.
    /// </summary>
    private static string? TryGetBase64MediaType(JsonObject jsonObject)
    {
        var mediaType = TryGetString(jsonObject, "media_type");
        if (mediaType is null)
        {
            return null;
        }

        // All three conditions must hold; an object with media_type but type "url" or no data key
        // is left untouched.
        if (TryGetString(jsonObject, "type") != "base64" || !jsonObject.ContainsKey("data"))
        {
            return null;
        }

        return mediaType;
    }

    private static string? TryGetString(JsonObject jsonObject, string propertyName)
    {
        // Returns null for a missing key, a JSON null, or a non-string value such as a number, so
        // those never match a descriptor.
        return jsonObject.TryGetPropertyValue(propertyName, out var node)
               && node is JsonValue jsonValue
               && jsonValue.TryGetValue<string>(out var value)
                   ? value
                   : null;
    }

    private static string RenderMessageRow(DateTimeOffset timestamp, string role, string content, ImageData? image)
    {
        var (displayContent, wasTruncated) = TruncateBase64Media(content);
        var escapedContent = WebUtility.HtmlEncode(displayContent);
        // The sanitized role is used inside the class attribute unencoded, which is why it is
        // reduced to lowercase ASCII letters and digits.
        var roleClass = SanitizeRoleClass(role);
        var sb = new StringBuilder();
        sb.Append("<tr class=\"").Append(roleClass).Append("\">")
            .Append("<td class=\"timestamp\">").Append(timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" UTC</td>")
            .Append("<td><span class=\"role-badge role-").Append(roleClass).Append("\">")
            .Append(WebUtility.HtmlEncode(role)).Append("</span></td>")
            .Append("<td class=\"content-cell\">");

        if (wasTruncated)
        {
            sb.Append("<div class=\"json-content\"><pre><code class=\"json\">")
                .Append(escapedContent)
                .Append("</code></pre></div>");
        }
        else
        {
            sb.Append(escapedContent);
        }

        if (image != null)
        {
            // The data URI always declares PNG regardless of the image's own encoding.
            sb.Append("<br><img src=\"data:image/png;base64,").Append(image.ToBase64()).Append("\" class=\"message-image\" alt=\"Message image\">");
        }

        sb.Append("</td></tr>\n");
        return sb.ToString();
    }

    private static string SanitizeRoleClass(string role)
    {
        // Keep only ASCII letters/digits for safe HTML class names.
        var sb = new StringBuilder(role.Length);
        foreach (var ch in role)
        {
            if (char.IsAsciiLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        // A role with no ASCII letters or digits, including an empty role, falls back to the class
        // "unknown".
        return sb.Length > 0 ? sb.ToString() : "unknown";
    }

    private string GetTempMessagesFile()
    {
        // If the previous run's file was consumed by GenerateAsync (or never created),
        // start a fresh one; the timestamp keeps names unique across retries.
        if (_tempMessagesFile is null || !File.Exists(_tempMessagesFile))
        {
            Directory.CreateDirectory(_reportDir);
            // The temp name is stamped only to the microsecond, so reporters sharing a directory
            // could pick the same name in the same instant and interleave rows.
            var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss_ffffff", CultureInfo.InvariantCulture);
            _tempMessagesFile = Path.Combine(_reportDir, $"BridaVan_report_{stamp}.tmp");
        }

        return _tempMessagesFile;
    }

    // ------------------------------------------------------------------
    // Template rendering
    //
    // The header/footer are rendered with Scriban (an embedded .sbn
    // template each). Values placed into the model are HTML-encoded
    // beforehand where needed (e.g. the platform info string and
    // conversation IDs).
    //
    // Message content stays on the string-building path above.
    // ------------------------------------------------------------------

    private static string RenderHeader(
        DateTimeOffset endTime,
        string? executionTime,
        UsageSummary? usageSummary)
    {
        var model = new ScriptObject
        {
            ["timestamp"] = endTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
            ["platform"] = WebUtility.HtmlEncode(RuntimeInformation.OSDescription),
            ["dotnet_version"] = WebUtility.HtmlEncode(RuntimeInformation.FrameworkDescription),
            ["bridavan_version"] = WebUtility.HtmlEncode(GetPackageVersion()),
            ["execution_time"] = executionTime,
            ["total_cost"] = usageSummary?.TotalCost is double c ? FormatCost(c, usageSummary.Currency) : null,
            ["token_rows"] = usageSummary is not null ? BuildTokenRows(usageSummary) : null,
            ["conversations"] = usageSummary?.PerConversationSummaries is { Count: > 0 } convs ? BuildConversations(convs) : null,
        };
        return Render(HeaderTemplate, model);
    }

    private static ScriptArray BuildTokenRows(UsageSummary usage)
    {
        var rows = new ScriptArray();
        if (usage.InputTokens is long inTokens)
        {
            rows.Add(BuildTokenRow("Input Tokens", inTokens, usage.InputTokenCost, usage.InputCostPerMillionTokens, usage.Currency));
        }

        if (usage.OutputTokens is long outTokens)
        {
            rows.Add(BuildTokenRow("Output Tokens", outTokens, usage.OutputTokenCost, usage.OutputCostPerMillionTokens, usage.Currency));
        }

        if (usage.CacheCreationInputTokens is long created)
        {
            // A zero cache cost is hidden the same as a missing one, unlike input and output rows,
            // which show an explicit zero.
            rows.Add(BuildTokenRow("Cache Create Tokens", created, usage.CacheWriteTokenCost is > 0 ? usage.CacheWriteTokenCost : null, usage.CacheWriteCostPerMillionTokens, usage.Currency));
        }

        if (usage.CacheReadInputTokens is long cacheRead)
        {
            var cacheRow = BuildTokenRow("Cache Read Tokens", cacheRead, usage.CacheReadTokenCost is > 0 ? usage.CacheReadTokenCost : null, usage.CacheReadCostPerMillionTokens, usage.Currency);
            var savingsNote = FormatCacheSavings(usage);
            if (savingsNote is not null)
            {
                cacheRow["note"] = savingsNote;
            }

            rows.Add(cacheRow);
        }

        return rows;
    }

    private static ScriptObject BuildTokenRow(string label, long tokens, double? cost, double? rate, string? currency)
    {
        return new ScriptObject
        {
            ["label"] = label,
            ["tokens"] = FormatTokens(tokens),
            ["cost"] = cost is double c ? FormatCost(c, currency) : null,
            ["rate"] = rate is > 0 ? "$" + rate.Value.ToString("F2", CultureInfo.InvariantCulture) : null,
            ["note"] = null,
        };
    }

    /// <summary>
    /// How much of the total input footprint (regular input + cached reads)
    /// was served from the cache.
    /// </summary>
    private static string? FormatCacheSavings(UsageSummary usage)
    {
        // The savings note appears only when an overall cost is known and at least one cached
        // token was read, which also keeps the division below away from zero.
        if (usage.TotalCost is null || usage.CacheReadInputTokens is not long read || read <= 0)
        {
            return null;
        }

        // Example: 2,000 input plus 8,000 cached reads gives 8,000 / 10,000 = 80%.
        var total = (usage.InputTokens ?? 0) + read;
        var percentage = (double)read / total * 100;
        return string.Create(CultureInfo.InvariantCulture, $"({percentage:F0}% of input tokens read from cache)");
    }

    private static ScriptArray BuildConversations(IReadOnlyList<ConversationUsageSummary> conversations)
    {
        var conversationRows = new ScriptArray();
        foreach (var conversation in conversations)
        {
            string? durationText = conversation.StartedAt is { } startedAtValue
                && conversation.EndedAt is { } endedAtValue
                ? FormatDuration(endedAtValue - startedAtValue)
                : null;

            var stepRows = new ScriptArray();
            var showStepCost = false;
            foreach (var step in conversation.StepSummaries)
            {
                // Steps with zero or unknown cost show no cost; the cost column appears only if at
                // least one step has a positive cost.
                var stepCost = step.TotalCost is > 0d
                    ? FormatCost(step.TotalCost.Value, step.Currency)
                    : null;
                showStepCost |= stepCost is not null;

                stepRows.Add(new ScriptObject
                {
                    ["index"] = step.StepIndex,
                    ["input_tokens"] = FormatTokens(step.InputTokens ?? 0),
                    ["output_tokens"] = FormatTokens(step.OutputTokens ?? 0),
                    ["cache_create_tokens"] = FormatTokens(step.CacheCreationInputTokens ?? 0),
                    ["cache_read_tokens"] = FormatTokens(step.CacheReadInputTokens ?? 0),
                    ["cost"] = stepCost,
                });
            }

            conversationRows.Add(new ScriptObject
            {
                ["index"] = conversation.ConversationIndex,
                ["id"] = WebUtility.HtmlEncode(conversation.ConversationId),
                ["duration"] = durationText,
                ["step_count"] = conversation.StepSummaries.Count,
                ["input_tokens"] = FormatTokens(conversation.InputTokens ?? 0),
                ["output_tokens"] = FormatTokens(conversation.OutputTokens ?? 0),
                ["cache_create_tokens"] = FormatTokens(conversation.CacheCreationInputTokens ?? 0),
                ["cache_read_tokens"] = FormatTokens(conversation.CacheReadInputTokens ?? 0),
                ["cost"] = conversation.TotalCost is > 0d
                    ? FormatCost(conversation.TotalCost.Value, conversation.Currency)
                    : null,
                ["steps"] = stepRows.Count > 0 ? stepRows : null,
                ["show_step_cost"] = showStepCost,
            });
        }

        return conversationRows;
    }

    private static string FormatTokens(long tokens)
    {
        return tokens.ToString("N0", CultureInfo.InvariantCulture);
    }

    private static string FormatCost(double cost, string? currency)
    {
        // Cost keeps six decimals so fractions of a cent stay visible; example: 0.0123 becomes
        // "$0.012300 USD".
        return "$" + cost.ToString("F6", CultureInfo.InvariantCulture) + " " + (currency ?? "USD");
    }

    private static string GetPackageVersion()
    {
        var assembly = typeof(SimpleHtmlReporter).Assembly;
        var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (infoVersion is null)
        {
            return assembly.GetName().Version?.ToString() ?? "unknown";
        }

        // Use the NuGet version prefix and drop source-link/build suffixes.
        var plusIndex = infoVersion.IndexOf('+', StringComparison.Ordinal);
        // Example: "1.4.0+abc123" becomes "1.4.0"; a version without '+' is kept whole.
        return plusIndex < 0 ? infoVersion : infoVersion[..plusIndex];
    }

    private static Template LoadTemplate(string name)
    {
        var resourceName = "BridaVan.Reporting.Templates." + name;
        // Templates load in static initializers, so a missing or malformed resource fails on first
        // use of the type rather than at report time.
        using var stream = typeof(SimpleHtmlReporter).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded template resource '{resourceName}' was not found.");
        using var reader = new StreamReader(stream, Encoding.UTF8);

        var template = Template.Parse(reader.ReadToEnd(), name);
        if (template.HasErrors)
        {
            var messages = string.Join("; ", template.Messages.Select(message => message.ToString()));
            throw new InvalidOperationException($"Template '{name}' failed to parse: {messages}");
        }

        return template;
    }

    private static string Render(Template template, ScriptObject model)
    {
        var context = new TemplateContext();
        context.PushGlobal(model);
        return template.Render(context);
    }

    [GeneratedRegex("\"data\"\\s*:\\s*\"[A-Za-z0-9+/=]{100,}\"")]
    private static partial Regex Base64ImageDataRegex();
}
