using BridaVan.Shared;

namespace BridaVan.Documents;

/// <summary>
/// Thrown when a PDF's size exceeds the maximum supported document size.
/// </summary>
public sealed class PdfTooLargeException : BridaVanException
{
    /// <summary>
    /// The MB figure uses integer division, e.g. the default limit shows ~32 and smaller remainders
    /// are dropped.
    /// </summary>
    public PdfTooLargeException(long sizeBytes, long maxSizeBytes)
        : base(
            $"PDF is {sizeBytes} bytes, which exceeds the maximum supported size of " +
            $"{maxSizeBytes} bytes (~{maxSizeBytes / ByteUnits.BytesPerMegabyte} MB). " +
            "Reduce the file size or split the document.")
    {
        SizeBytes = sizeBytes;
        MaxSizeBytes = maxSizeBytes;
    }

    public long SizeBytes { get; }

    public long MaxSizeBytes { get; }
}

/// <summary>
/// A PDF document given either as bytes or as a file path. <see cref="FromFile"/> keeps the
/// path and reads lazily; <see cref="ToBytesAsync"/> reads the bytes and enforces the size limit.
/// </summary>
public sealed class PdfSource
{
    /// <summary>
    /// 32 MiB = 33,554,432 bytes.
    /// </summary>
    public const long MaxPdfSizeBytes = 32 * ByteUnits.BytesPerMegabyte;

    public const string DefaultPdfFileName = "document.pdf";

    private readonly byte[]? _bytes;
    private readonly string? _path;

    public PdfSource(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        _bytes = bytes;
    }

    /// <summary>
    /// Private so a path source is only made through FromFile; exactly one of _bytes and _path is
    /// ever set.
    /// </summary>
    private PdfSource(string path)
    {
        _path = path;
    }

    public static PdfSource FromFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        return new PdfSource(path);
    }

    /// <summary>
    /// Null for byte-based sources.
    /// </summary>
    public string? FileName => _path is null ? null : Path.GetFileName(_path);

    /// <summary>
    /// For a path this reads the file length on every access without opening it, and throws if the
    /// file is missing.
    /// </summary>
    public long SizeBytes => _bytes?.Length ?? new FileInfo(_path!).Length;

    public void ValidateSize(long maxSizeBytes = MaxPdfSizeBytes)
    {
        var sizeBytes = SizeBytes;
        if (sizeBytes > maxSizeBytes)
        {
            throw new PdfTooLargeException(sizeBytes, maxSizeBytes);
        }
    }

    public async Task<byte[]> ToBytesAsync(CancellationToken cancellationToken = default)
    {
        // The size is checked before reading, so an oversized file is never loaded into memory.
        ValidateSize();
        // Byte-based sources return the stored array itself, not a copy.
        return _bytes ?? await File.ReadAllBytesAsync(_path!, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> ToBase64Async(CancellationToken cancellationToken = default)
    {
        var bytes = await ToBytesAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToBase64String(bytes);
    }

    public async Task<string> ToDataUrlAsync(CancellationToken cancellationToken = default)
    {
        var base64 = await ToBase64Async(cancellationToken).ConfigureAwait(false);
        return $"data:application/pdf;base64,{base64}";
    }
}
