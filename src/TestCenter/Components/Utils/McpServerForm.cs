using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Mcp;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>Pure policy behind the MCP server form. The component renders from this; no picker references.</summary>

public sealed record McpServerFormResult(McpServerConfig? Server, string? Error);
public static class McpServerForm
{
    /// <summary>Serialises headers as one <c>Name: value</c> line per header — the inverse of read/parse.</summary>
    public static string FormatHeaders(IReadOnlyDictionary<string, string> headers)
        => string.Join("\n", headers.Select(h => $"{h.Key}: {h.Value}"));

    /// <summary>Validates the form and assembles the config. On error, no config is built.</summary>
    public static McpServerFormResult Read(
        string name,
        string url,
        string headersText,
        IReadOnlyList<McpServerConfig> registered,
        McpServerConfig? editing,
        bool ignoreFailure = false)
    {
        name = name.Trim();
        url = url.Trim();
        if (name.Length == 0) return Fail("Name is required.");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return Fail("URL must be an absolute http(s) URL.");
        // The entry being edited is excluded, so renaming a server to a different casing of its
        // own name is allowed.
        if (registered.Any(s => !IsEdited(s, editing)
            && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            return Fail($"A server named '{name}' is already registered.");

        var headers = new Dictionary<string, string>();
        // Blank lines are skipped, so empty header text yields an empty dictionary.
        foreach (var line in headersText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = line.IndexOf(':');
            // Rejects a missing colon and an empty name before it (colon at index 0).
            if (colon <= 0) return Fail($"Header line '{line}' must be 'Name: value'.");
            // Splits at the first colon only, so values may contain colons ("Authorization: Bearer
            // a:b"); a repeated name keeps the last value.
            headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        // New servers start enabled; edits keep the existing Enabled flag and other fields via the
        // record copy.
        var server = editing is null
            ? new McpServerConfig { Name = name, Url = url, Enabled = true, Headers = headers, IgnoreFailure = ignoreFailure }
            : editing with { Name = name, Url = url, Headers = headers, IgnoreFailure = ignoreFailure };

        return new McpServerFormResult(server, null);
    }

    /// <summary>Replaces the edited entry, preserving the rest of the list.</summary>
    public static IReadOnlyList<McpServerConfig> Replace(
        IReadOnlyList<McpServerConfig> registered,
        McpServerConfig? editing,
        McpServerConfig edited)
    {
        // Matches by the name before editing, case-insensitively; with no editing entry the list
        // is returned unchanged.
        IReadOnlyList<McpServerConfig> result = [.. registered.Select(s => IsEdited(s, editing) ? edited : s)];
        return result;
    }

    private static bool IsEdited(McpServerConfig registered, McpServerConfig? editing)
        => editing is not null && string.Equals(registered.Name, editing.Name, StringComparison.OrdinalIgnoreCase);

    private static McpServerFormResult Fail(string error) => new(null, error);
}
