using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Composition of a UI Prompt document from its sections.
/// </summary>
public static class UiPromptDocument
{
    public static string Compose(IEnumerable<string> sections)
    {
        var kept = sections
            .Select(s => (s ?? "").Trim())
            .Where(s => s.Length > 0);
        // Null or blank sections are dropped. Kept ones are separated by one blank line, and the
        // result ends in a single newline, or is "" if none remain.
        var body = string.Join("\n\n", kept);
        return body.Length == 0 ? "" : body + "\n";
    }
}
