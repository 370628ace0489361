using System.Text.Json;
using BridaVan.Persistence;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The reading of a target-surface chat row, shared so the report and the analysis chat read rows
/// the same way. A surface row is one the running agent never produced.
/// </summary>
public static class SurfaceRows
{
    /// <summary>True for the rows the target surface wrote, which the agent never produced.</summary>
    public static bool IsSurface(ChatMessage row) => row.Source == "surface";

    /// <summary>
    /// The finding a surface row states, or null for a verdict, which the report already carries.
    /// </summary>
    public static string? Finding(ChatMessage row)
    {
        // Rows from the agent never yield a finding, whatever their role.
        if (!IsSurface(row)) return null;

        // Unknown roles, such as a verdict, give null because the report already carries them.
        return row.Role switch
        {
            "target_lost" => Lost(row.Target),
            "target_removed" => Removed(row.Target),
            "target_switched" when SwitchOf(row) is (var from, var to) =>
                $"The agent switched from '{from}' to '{to}'.",
            "notice" => Notice(row.Target, row.AsText()),
            _ => null,
        };
    }

    /// <summary>The sentence a disconnect leaves.</summary>
    public static string Lost(string target) => $"The device '{target}' is not connected any more.";

    /// <summary>The sentence a removal states.</summary>
    public static string Removed(string target) => $"The device '{target}' was disconnected.";

    /// <summary>A client-raised notice, attributed to the target that raised it.</summary>
    public static string Notice(string target, string text) => $"{target}: {text}";

    private static (string from, string to)? SwitchOf(ChatMessage row)
    {
        // Reading properties needs an object payload. Any other kind yields no switch.
        if (row.Content.ValueKind != JsonValueKind.Object) return null;

        var from = Name(row, "from");
        var to = Name(row, "to");
        return from is null || to is null ? null : (from, to);
    }

    private static string? Name(ChatMessage row, string field)
        => row.Content.TryGetProperty(field, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
}
