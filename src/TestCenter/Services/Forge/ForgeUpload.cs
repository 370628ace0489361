using BridaVan.Shared;
using Microsoft.AspNetCore.Components.Forms;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// The outcome of reading a chosen file: accepted with its attachment, or rejected
/// with the reason.
/// </summary>
public abstract record ForgeUpload(string FileName);

/// <summary>A file that was read and may be attached.</summary>
public sealed record AcceptedUpload(ForgeAttachment Attachment) : ForgeUpload(Attachment.Name);

/// <summary>The rule that turned the file away, in a sentence for the user.</summary>
public sealed record RejectedUpload(string FileName, string Reason) : ForgeUpload(FileName);

/// <summary>
/// The limits and checks for files a user attaches in the browser.
/// </summary>
public static class ForgeUploads
{
    public const long MaxImageBytes = 15 * ByteUnits.BytesPerMegabyte;
    public const long MaxTotalImageBytes = 20 * ByteUnits.BytesPerMegabyte;
    public const long MaxVideoBytes = 200 * ByteUnits.BytesPerMegabyte;
    public const int MaxVideos = 1;

    /// <summary>
    /// The only video container that may be attached. The picker reads its
    /// <c>accept</c> list from here, so it cannot offer what the rejection refuses.
    /// </summary>
    public const string VideoAccept = ".mp4";

    public const long MaxTextBytes = 200L * 1024;
    public const long MaxTotalTextBytes = 500L * 1024;
    public const int MaxAttachments = 30;

    /// <summary>One pick or drop may offer at most this many files.</summary>
    public const int MaxFilesPerSelection = 200;

    /// <summary>The image file extensions that may be attached.</summary>
    public static readonly IReadOnlyList<string> ImageExtensions =
    [
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp",
    ];

    /// <summary>Text that is useful attachment material rather than a foreign binary.</summary>
    public static readonly IReadOnlyList<string> TextExtensions =
    [
        ".json", ".yaml", ".yml", ".csv", ".txt", ".md", ".xml", ".toml", ".ini", ".log",
    ];

    /// <summary>
    /// What the picker's dialog filters by: any image, the text extensions and the
    /// source code extensions.
    /// </summary>
    public static readonly string Accept = "image/*," + string.Join(',',
        TextExtensions.Concat(ExampleSourceReader.CodeExtensions.Order(StringComparer.Ordinal)));

    public static bool IsImage(IBrowserFile file)
        => IsImage(file.Name, file.ContentType);

    public static bool IsImage(string name, string? contentType)
        => !IsText(name) &&
           (contentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true ||
            ImageExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// A <em>.mp4</em> recording, the only video container that may be attached.
    /// </summary>
    public static bool IsVideo(string name)
        => string.Equals(Path.GetExtension(name), VideoAccept, StringComparison.OrdinalIgnoreCase);

    /// <summary>The reason a video must be turned away, or <c>null</c> when it may be taken.</summary>
    public static string? VideoRejection(string name, long sizeBytes)
    {
        if (!IsVideo(name))
        {
            return $"{name}: only MP4 videos can be attached as a recording.";
        }

        if (sizeBytes > MaxVideoBytes)
        {
            return $"{name}: videos must be {MaxVideoBytes / ByteUnits.BytesPerMegabyte} MB or smaller.";
        }

        return null;
    }

    /// <summary>
    /// A text file by its extension, or a recognised source-code file.
    /// </summary>
    public static bool IsText(string name)
        => TextExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)
           || IsSourceCode(name);

    /// <summary>
    /// A source-code file, by the example source reader's list of extensions.
    /// </summary>
    public static bool IsSourceCode(string name) => ExampleSourceReader.IsSourceCode(name);

    /// <summary>
    /// The reason an upload must be turned away, or <c>null</c> when it may be attached,
    /// judged from the metadata alone. A file with the name of one already chosen
    /// replaces it, so it does not count against the limits.
    /// </summary>
    public static string? Rejection(string name, string? contentType, long sizeBytes, IReadOnlyCollection<ForgeAttachment> existing)
    {
        // Ordinal name match: "Shot.png" and "shot.png" are separate attachments and both count.
        List<ForgeAttachment> others = existing.Where(a => !string.Equals(a.Name, name, StringComparison.Ordinal)).ToList();
        // The count check comes first, so a full list rejects a file before its type is even
        // judged.
        if (others.Count >= MaxAttachments)
        {
            return $"{name}: at most {MaxAttachments} files can be attached.";
        }

        if (IsImage(name, contentType))
        {
            return ImageRejection(name, sizeBytes, others);
        }

        if (!IsText(name))
        {
            return $"{name}: only images (PNG, JPEG, GIF, WebP, BMP), text files ({TextKinds}) and source code (e.g. PY, CS, TS) can be attached.";
        }

        if (sizeBytes > MaxTextBytes)
        {
            return $"{name}: text files must be {MaxTextBytes / 1024} KB or smaller.";
        }

        // Example: 400 KB of other text plus a 150 KB file exceeds the 500 KB total and is
        // refused.
        if (others.OfType<TextAttachment>().Sum(a => a.SizeBytes) + sizeBytes > MaxTotalTextBytes)
        {
            return $"{name}: attached text files may total at most {MaxTotalTextBytes / 1024} KB.";
        }

        return null;
    }

    private static string? ImageRejection(string name, long sizeBytes, List<ForgeAttachment> others)
    {
        if (sizeBytes > MaxImageBytes)
        {
            return $"{name}: images must be {MaxImageBytes / ByteUnits.BytesPerMegabyte} MB or smaller.";
        }

        // Only images count toward this total; text and video attachments never add to it.
        if (others.OfType<ImageAttachment>().Sum(a => a.SizeBytes) + sizeBytes > MaxTotalImageBytes)
        {
            return $"{name}: attached images may total at most {MaxTotalImageBytes / ByteUnits.BytesPerMegabyte} MB.";
        }

        return null;
    }

    /// <summary>
    /// Reads a file already accepted as an image.
    /// </summary>
    public static async Task<UiScreenshot> ReadImageAsync(IBrowserFile file, CancellationToken cancellationToken = default)
    {
        // The cap repeats the size limit at read time, since the reported size comes from the
        // browser.
        byte[] bytes = await BrowserFiles.ReadAllBytesAsync(file, MaxImageBytes, cancellationToken);
        // Some browsers report an empty type for some image files (notably .bmp);
        // name it from the extension instead.
        string contentType = string.IsNullOrEmpty(file.ContentType)
            ? MediaTypeFromName(file.Name)
            : file.ContentType;
        return new UiScreenshot(Convert.ToBase64String(bytes), contentType);
    }

    /// <summary>
    /// Reads a browser-chosen file as an image or as text. Text that holds a zero
    /// character is rejected as not being text.
    /// </summary>
    public static async Task<ForgeUpload> ReadAsync(
        IBrowserFile file, IReadOnlyCollection<ForgeAttachment> existing, CancellationToken cancellationToken = default)
    {
        // Metadata checks run before any bytes are read, so a refused file is never transferred.
        string? rejection = Rejection(file.Name, file.ContentType, file.Size, existing);
        if (rejection is not null)
        {
            return new RejectedUpload(file.Name, rejection);
        }

        if (IsImage(file))
        {
            return new AcceptedUpload(new ImageAttachment(
                file.Name, file.Size, await ReadImageAsync(file, cancellationToken)));
        }

        string text = await BrowserFiles.ReadAllTextAsync(file, MaxTextBytes, cancellationToken);
        // The zero check needs the content, so it can only follow reading; the size checks came
        // before.
        if (text.Contains('\0'))
        {
            return new RejectedUpload(file.Name, $"{file.Name}: this file is not text.");
        }

        return new AcceptedUpload(new TextAttachment(file.Name, file.Size, text));
    }

    /// <summary>The media type a name's extension stands for, where the browser withholds the header.</summary>
    public static string MediaTypeFromName(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        _ => "image/png",
    };

    // Extensions, uppercased — for rejection messages, never parsed back.
    private static readonly string TextKinds = string.Join(", ",
        TextExtensions.Select(e => e.TrimStart('.').ToUpperInvariant()));
}
