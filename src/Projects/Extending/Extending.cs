using System.Collections.Generic;
using System.Linq;

using BridaVan.Operations.Run.Engine.Mcp;

namespace BridaVan.Projects.Extending;

/// <summary>One MCP server as listed — what connects, what its access flag is, with its
/// header values shown only where they refer to a secret or an environment value.</summary>
/// <param name="Name">The name.</param>
/// <param name="Url">The address.</param>
/// <param name="Transport">The transport it connects over.</param>
/// <param name="Enabled">True when it is on.</param>
/// <param name="IgnoreFailure">True when a failure to reach it does not fail the run.</param>
/// <param name="Headers">The headers that are sent, in the order they are kept.</param>
public sealed record McpServerEntry(string Name, string Url, string Transport, bool Enabled, bool IgnoreFailure,
                                    IReadOnlyList<string> Headers)
{
    /// <summary>What a header value is shown as when it is not a reference.</summary>
    public const string MaskedValue = "********";

    /// <summary>The listing of one server.</summary>
    /// <param name="server">The server.</param>
    /// <returns>What it is.</returns>
    public static McpServerEntry From(McpServerConfig server)
    {
        var headers = new List<string>();
        // Each header becomes one "Key: value" line in the order the configuration yields them, so
        // the listing keeps the kept order; an empty header set gives an empty list, not null.
        headers.AddRange(server.Headers
                               .Select(h => h.Key + ": " + Shown(h.Value)));

        // Only the header values pass through Shown; name, address, transport and both flags are
        // copied unchanged.
        return new McpServerEntry(server.Name, server.Url, server.Transport, server.Enabled,
                                  server.IgnoreFailure, headers);
    }

    /// <summary>The value as it is shown — as it is configured where it refers to a secret or
    /// an environment value, under the masked form otherwise.</summary>
    /// <param name="value">The configured value.</param>
    /// <returns>The shown value.</returns>
    private static string Shown(string value)
    {
        // A value is shown as written only when it is a secret reference or an environment
        // placeholder, since then the text names where the value comes from rather than holding
        // it; any other value, including an empty one, is replaced by MaskedValue.
        if (BridaVan.Configuration.SecretRef.IsRef(value) || BridaVan.Operations.Run.Engine.Configuration.EnvVarSubstitution.UsesPlaceholder(value))
            return value;

        // The mask has a fixed length, so the shown text gives no hint of the real value's length
        // or content.
        return MaskedValue;
    }
}

/// <summary>What to do to a server — its name, its address where it is added, whether it is
/// on, and the headers sent to it.</summary>
/// <param name="Name">The name it is known by once added or where it is changed. For changing it is the
/// name being changed to; the name changed away from is <see cref="OriginalName"/>.</param>
/// <param name="Url">The address to add it on.</param>
/// <param name="Headers">The headers sent to it, as written.</param>
/// <param name="IgnoreFailure">True to let it be unreachable without failing the run.</param>
public sealed record McpServerDraft(string Name, string Url, string Headers, bool IgnoreFailure)
{
    /// <summary>The current name of the server being changed.</summary>
    public string OriginalName { get; init; }

    /// <summary>The transport to add it over.</summary>
    public string Transport { get; init; }

    /// <summary>True for on, false for off, absent to leave it as it is — what adding and changing set.</summary>
    public bool? Enabled { get; init; }
}
