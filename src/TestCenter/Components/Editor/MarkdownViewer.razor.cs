using System.Text.RegularExpressions;
using BridaVan.Shared;
using Markdig;
using Microsoft.AspNetCore.Components;

namespace BridaVan.TestCenter.Components.Editor;

public class MarkdownViewer : ComponentBase
{
    /// <summary>
    /// Raw HTML in a document is not passed through, so the MarkupString built from this output
    /// carries only markup that Markdig generates itself.
    /// </summary>
    internal static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    // ![alt](url) with an optional quoted title. The URL runs to the first
    // whitespace or ')' (so an optional title never poisons it); a title is
    // allowed but discarded. Matching is capped at 2s.
    private static readonly Regex ImageRefRegex = new(
        @"!\[(?<alt>[^\]]*)\]\((?<src>[^\s)]+)(?:\s+(?:""[^""]*""|'[^']*'))?\)",
        RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    [Parameter, EditorRequired] public string Content { get; set; } = string.Empty;

    /// <summary>
    /// The directory a document's relative <c>![](...)</c> image paths are
    /// resolved against. <c>null</c>/empty leaves image URLs untouched, so the
    /// viewer keeps working where there is no base (static strings, in-memory
    /// documents).
    /// </summary>
    [Parameter] public string? BaseDirectory { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "md-preview flex-1 min-h-0 overflow-auto");
        __builder.AddContent(2, (Microsoft.AspNetCore.Components.MarkupString)RenderMarkdown(Content, BaseDirectory));
        __builder.CloseElement();
    }

    private static string RenderMarkdown(string? source, string? baseDir)
    {
        // Null content renders as an empty document.
        var md = source ?? "";
        if (!string.IsNullOrEmpty(baseDir))
            md = InlineLocalImages(md, baseDir);
        return Markdig.Markdown.ToHtml(md, Pipeline);
    }

    /// <summary>
    /// Replaces every local <c>![](…)</c> image path with a <c>data:</c> URI, so
    /// the rendered HTML carries the image inline. External URLs, existing
    /// <c>data:</c> URIs, paths outside the base directory and files that can't
    /// be found or read are left as they are.
    /// </summary>
    private static string InlineLocalImages(string markdown, string baseDir)
    {
        var baseFull = Path.GetFullPath(baseDir);
        return ImageRefRegex.Replace(markdown, match =>
        {
            var src = match.Groups["src"].Value;
            if (IsExternalUrl(src) || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return match.Value;

            var resolved = Path.IsPathRooted(src) ? src : Path.Combine(baseFull, src);
            // Normalising collapses '..' segments before the prefix check, so base /docs with src
            // ../x.png becomes /x.png and is left unchanged. Rooted paths get the same check.
            resolved = Path.GetFullPath(resolved);
            if (!IsInsideDirectory(resolved, baseFull))
                return match.Value;
            if (!File.Exists(resolved))
                return match.Value;
            string mime;
            try
            {
                mime = MimeFromExtension(Path.GetExtension(resolved));
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                return match.Value;
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(resolved);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Deleted between the exists-check and the read, or unreadable.
                return match.Value;
            }

            var alt = match.Groups["alt"].Value;
            var b64 = Convert.ToBase64String(bytes);
            // The title is dropped and the whole file is inlined; base64 grows it by a third, so a
            // 300 KB image adds about 400 KB to the HTML.
            return $"![{alt}](data:{mime};base64,{b64})";
        });
    }

    private static bool IsInsideDirectory(string fullPath, string baseFull)
    {
        // The trailing separator stops a sibling sharing the prefix from matching: with base
        // /docs, /docs2/a.png fails while /docs/a.png passes.
        var root = Path.EndsInDirectorySeparator(baseFull)
            ? baseFull
            : baseFull + Path.DirectorySeparatorChar;
        // Case is ignored on Windows and macOS, whose usual file systems do the same.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return fullPath.StartsWith(root, comparison);
    }

    private static bool IsExternalUrl(string src) =>
        src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        || src.StartsWith("file://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unknown or missing extensions fall back to image/png.
    /// </summary>
    private static string MimeFromExtension(string ext) => ext.ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" => "image/jpeg",
        ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".bmp" => "image/bmp",
        _ => "image/png"
    };
}
