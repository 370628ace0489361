namespace BridaVan.Messages;

/// <summary>
/// The agent's system prompt, in sections; each set section is sent inside its own tag, in
/// this order.
/// </summary>
public record ActSystemPrompt : SystemPrompt
{
    public string? SystemCapabilities { get; init; }

    public string? DeviceInformation { get; init; }

    public string? UiInformation { get; init; }

    public string? ReportFormat { get; init; }

    /// <summary>The trajectory-use instructions on a cache hit; the text brings its own tag.</summary>
    public string? CacheUse { get; init; }

    public string? AdditionalRules { get; init; }

    public override string ToString() => string.Join("\n\n", new[]
    {
        Prompt,
        Section("SYSTEM_CAPABILITIES", SystemCapabilities),
        Section("DEVICE_INFORMATION", DeviceInformation),
        Section("UI_INFORMATION", UiInformation),
        Section("REPORT_FORMAT", ReportFormat),
        CacheUse,
        Section("ADDITIONAL_RULES", AdditionalRules),
    }.Where(part => !string.IsNullOrWhiteSpace(part)));

    private static string? Section(string tag, string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : $"<{tag}>\n{text}\n</{tag}>";
}
