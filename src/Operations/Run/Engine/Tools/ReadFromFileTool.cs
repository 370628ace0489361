using System.Text;
using System.Text.Json.Nodes;

using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>Read a file relative to a base directory, falling back to <c>latin1</c> on UTF-8 decode failure.</summary>
public sealed class ReadFromFileTool(string baseDir) : Tool(
    name: ToolNaming.Unique("read_from_file_tool"),
    description:
    $"Reads the content of a file at the specified path relative to the base directory '{Path.GetFullPath(baseDir)}'. The base directory is set to '{Path.GetFullPath(baseDir)}' during tool initialization. "
    + $"If you wish to read a file, you must provide its relative path from the base directory '{Path.GetFullPath(baseDir)}' to 'file_path'.",
    inputSchema: new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["file_path"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] =
                    $"The path of the file to read The path is relative to the base directory '{Path.GetFullPath(baseDir)}' specified during tool initialization. For example, if file_path is 'output/test1/latest.md', the file will be read from '{Path.GetFullPath(baseDir)}/output/test1/latest.md'. A file"
                    + " path is required. You cannot read a directory.",
            },
        },
        ["required"] = new JsonArray { "file_path" },
    }
)
{
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // Only a missing or null file_path is rejected here. An empty one resolves to the base
        // folder and then fails the directory check below.
        var filePath = input["file_path"]?.GetValue<string>() ?? throw new ArgumentException("read_from_file_tool requires a 'file_path' argument.");

        var absoluteFilePath = Path.GetFullPath(Path.Combine(baseDir, filePath));

        if (!IsWithinBase(Path.GetFullPath(baseDir), absoluteFilePath))
        {
            throw new ArgumentException($"Path is outside the base directory: {absoluteFilePath}");
        }

        // A directory is rejected first so that it reports "not a file" rather than "not found".
        if (Directory.Exists(absoluteFilePath))
        {
            throw new InvalidOperationException($"Path is not a file: {absoluteFilePath}");
        }
        if (!File.Exists(absoluteFilePath))
        {
            throw new FileNotFoundException($"File not found: {absoluteFilePath}");
        }

        string content;
        try
        {
            // throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException instead of
            // turning into U+FFFD, and that exception triggers the fallback.
            content = await File.ReadAllTextAsync(absoluteFilePath, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps each byte to one character, so this second read cannot fail on
            // decoding; for example, byte 0xE9 becomes 'é'.
            content = await File.ReadAllTextAsync(absoluteFilePath, Encoding.Latin1, cancellationToken).ConfigureAwait(false);
        }

        return ToolResult.FromText($"Content of {absoluteFilePath}:\n\n" + content);
    }

    // A result of "..", one starting with ".." plus a separator, or a rooted result means the path
    // is outside the base.
    private static bool IsWithinBase(string baseFullPath, string fullPath)
    {
        var relative = Path.GetRelativePath(baseFullPath, fullPath);
        return !(relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative));
    }
}
