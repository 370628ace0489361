using System.Text.Json.Nodes;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Default;

/// <summary>Writes a text file at a path relative to a base directory (the run's workspace), creating its folders.
/// Paths leading outside the base directory are refused.</summary>
public sealed class WriteToFileTool(string baseDir) : Tool(
    name: "write_to_file_tool",
    description: $"Writes text to a file at a path relative to the base directory '{Path.GetFullPath(baseDir)}', creating " +
        "missing folders. An existing file is replaced, unless 'append' is true.",
    inputSchema: new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["file_path"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = $"The file's path relative to '{Path.GetFullPath(baseDir)}', e.g. 'login_setup/issues.md'.",
            },
            ["content"] = new JsonObject { ["type"] = "string", ["description"] = "The text to write." },
            ["append"] = new JsonObject { ["type"] = "boolean", ["description"] = "Add to the end of the file instead of replacing it." },
        },
        ["required"] = new JsonArray { "file_path", "content" },
    })
{
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var filePath = input["file_path"]?.GetValue<string>() ?? throw new ArgumentException("write_to_file_tool requires a 'file_path' argument.");
        var content = input["content"]?.GetValue<string>() ?? throw new ArgumentException("write_to_file_tool requires a 'content' argument.");
        var append = input["append"]?.GetValue<bool>() ?? false;

        var root = Path.GetFullPath(baseDir);
        // An absolute file_path makes Path.Combine return it unchanged, and GetFullPath folds
        // "a/../b" into root/b, so only the check below decides whether the target is inside.
        var target = Path.GetFullPath(Path.Combine(root, filePath));
        var relative = Path.GetRelativePath(root, target);
        // "." is the base directory itself, ".." or "../…" climbs out of it, and a rooted result
        // means another drive. So "../x.md" is refused and "a/../x.md" is allowed.
        if (relative == "." || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative))
            throw new ArgumentException($"Path is outside the base directory: {target}");

        // Never null here, because the target lies strictly below the root.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (append)
            await File.AppendAllTextAsync(target, content, cancellationToken).ConfigureAwait(false);
        else
            await File.WriteAllTextAsync(target, content, cancellationToken).ConfigureAwait(false);
        // Length counts UTF-16 characters, not bytes written.
        return ToolResult.FromText($"Wrote {content.Length} characters to {target}.");
    }
}
