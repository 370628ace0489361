using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.DesignSystem;

/// <summary>
/// A problem in a workspace editor tab, rendered at the tab that owns the faulty data.
/// </summary>
/// <param name="Tab">The tab label.</param>
/// <param name="Field">The offending field's label.</param>
/// <param name="Message">A short, human-readable description of the problem.</param>
public sealed record EditorError(string Tab, string Field, string Message);

/// <summary>Describes accepted upload formats and limits in user-facing text.</summary>
public static class UploadRules
{
    private const long BytesPerKilobyte = 1024;
    private const long BytesPerMegabyte = 1024L * 1024;
    private const string AnyOfType = "/*";

    public static string Formats(string accept)
    {
        List<string> formats = accept.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(FormatName)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // An empty or all-blank accept list reads "any file"; three names join as "PDF, PNG or
        // images".
        return formats.Count switch
        {
            0 => "any file",
            1 => formats[0],
            _ => $"{string.Join(", ", formats.Slice(0, formats.Count - 1))} or {formats[^1]}",
        };
    }

    public static string Hint(string accept, int maxFileCount, long maxFileSize) =>
        HintFor(Formats(accept), maxFileCount, maxFileSize);

    public static string HintFor(string formats, int maxFileCount, long maxFileSize)
    {
        List<string> hint = [formats];

        // A count of one or less adds no count clause, and a size of zero or less adds no size
        // clause, so a full hint reads "PDF · up to 3 files · 2 MB each".
        if (maxFileCount > 1)
        {
            hint.Add($"up to {maxFileCount} files");
        }

        if (maxFileSize > 0)
        {
            hint.Add(Size(maxFileSize) + " each");
        }

        return string.Join(" · ", hint);
    }

    public static string NotAccepted(string fileName, string accept) =>
        NotAcceptedFor(fileName, Formats(accept));

    public static string NotAcceptedFor(string fileName, string formats) =>
        $"{fileName}: only {formats} can be added.";

    public static string TooLarge(string fileName, long maxFileSize) =>
        $"{fileName}: larger than {Size(maxFileSize)}.";

    public static string TooMany(string fileName, int maxFileCount) =>
        $"{fileName}: more than {maxFileCount} {(maxFileCount == 1 ? "file" : "files")} at once.";

    /// <summary>
    /// The size in binary units — 1 KB is 1024 bytes, 1 MB is 1048576 — with at least 1 KB below a megabyte.
    /// </summary>
    public static string Size(long bytes) => bytes < BytesPerMegabyte
        ? string.Create(CultureInfo.InvariantCulture, $"{Math.Max(1, bytes / BytesPerKilobyte)} KB")
        : string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)BytesPerMegabyte:0.#} MB");

    private static string FormatName(string entry)
    {
        if (entry.StartsWith('.'))
        {
            return entry[1..].ToUpperInvariant();
        }

        if (entry.EndsWith(AnyOfType, StringComparison.Ordinal))
        {
            return entry[..^AnyOfType.Length] + "s";
        }

        // A MIME type shows its subtype in capitals, so "application/pdf" gives "PDF"; an entry
        // without a slash stays as written.
        int slash = entry.IndexOf('/');

        return slash >= 0 ? entry[(slash + 1)..].ToUpperInvariant() : entry;
    }
}

/// <summary>Adapts drop positions for drag-to-reorder lists.</summary>
public static class DropPositions
{
    /// <summary>
    /// The CSS class that draws the insertion line for <paramref name="position" /> on a drop target.
    /// </summary>
    public static string CssClass(DropPosition position) => position switch
    {
        DropPosition.Before => "bridavan-drop-before",
        DropPosition.After => "bridavan-drop-after",
        _ => "",
    };

    /// <summary>The position a row being dragged from one index to another would release at.</summary>
    public static DropPosition Between(int from, int to)
    {
        if (from < 0 || to < 0 || from == to)
        {
            return DropPosition.None;
        }

        // Moving down the list lands after the target row and moving up lands before it; negative
        // or equal indices give no insertion line.
        return from < to ? DropPosition.After : DropPosition.Before;
    }
}

/// <summary>
/// Keeps a list's mouse-hover off the row under a keyboard reorder until the pointer next moves
/// (see <c>js/reorder.js</c>).
/// </summary>
public static class ReorderHover
{
    private const string ModulePath = "./_content/BridaVan.DesignSystem/js/reorder.js";

    /// <summary>
    /// Suppresses hover on <paramref name="list" />'s rows until the pointer next moves.
    /// Best-effort: script and disconnection failures are ignored.
    /// </summary>
    public static async Task PauseUntilPointerMovesAsync(IJSRuntime js, ElementReference list)
    {
        try
        {
            // The module reference is disposed once the call finishes, even when the call throws.
            await using IJSObjectReference module = await js.InvokeAsync<IJSObjectReference>("import", ModulePath);

            await module.InvokeVoidAsync("pauseHoverUntilMove", list);
        }
        catch (Exception exception) when (
            exception is JSException
            or JSDisconnectedException
            or InvalidOperationException)
        {
        }
    }
}
