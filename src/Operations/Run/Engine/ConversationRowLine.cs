using System.Text.Json;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Writes a row as one text line, the prefix then the row's JSON, and reads it back.
/// </summary>
public static class ConversationRowLine
{
    public const string Prefix = "@@bridavan-row ";

    public static string ToLine(ChatMessage row) => Prefix + JsonSerializer.Serialize(row);

    public static bool IsRow(string line) => line.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Returns null for a line without the prefix or with JSON that does not parse, so mixed text
    /// logs can be scanned line by line.
    /// </summary>
    public static ChatMessage? Parse(string line)
    {
        if (!IsRow(line))
            return null;
        try
        {
            return JsonSerializer.Deserialize<ChatMessage>(line.AsSpan(Prefix.Length));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
