using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Documents;

/// <summary>
/// Thrown when a PDF exceeds the maximum size for model requests.
/// </summary>
public sealed class PdfTooLargeException : BridaVanException
{
    /// <summary>Bytes per megabyte (binary).</summary>
    private const long BytesPerMegabyte = 1_048_576;

    /// <summary>
    /// Initializes a new instance of the <see cref="PdfTooLargeException"/> class.
    /// </summary>
    /// <param name="sizeBytes">Actual PDF size in bytes.</param>
    /// <param name="maxSizeBytes">Maximum supported size in bytes.</param>
    public PdfTooLargeException(long sizeBytes, long maxSizeBytes)
        : base(
            $"PDF is {sizeBytes} bytes, which exceeds the maximum supported size of {maxSizeBytes} bytes (~{maxSizeBytes / BytesPerMegabyte} MB). " +
            "Reduce the file size or split the document.")
    {
        // The message's MB figure uses integer division. For example, the 33554432-byte default
        // shows as 32.
        SizeBytes = sizeBytes;
        MaxSizeBytes = maxSizeBytes;
    }

    /// <summary>
    /// Actual PDF size in bytes.
    /// </summary>
    public long SizeBytes { get; }

    /// <summary>
    /// Maximum supported size in bytes.
    /// </summary>
    public long MaxSizeBytes { get; }
}

/// <summary>
/// Loads a PDF from bytes or disk for use as model input, enforcing a maximum
/// size of 32 MB, and provides it as raw bytes, Base64 or a data URL.
/// </summary>
public sealed class PdfSource
{
    /// <summary>Maximum supported PDF size in bytes (32 MB).</summary>
    public const long MaxPdfSizeBytes = 32L << 20;

    /// <summary>File name used when none is known (streams).</summary>
    public const string DefaultPdfFileName = "document.pdf";

    /// <summary>
    /// Exactly one of _bytes and _path is set: the public constructor sets the bytes, and FromFile
    /// sets the path.
    /// </summary>
    private readonly byte[] _bytes;
    private readonly string _path;

    /// <summary>
    /// Initializes a new instance of the <see cref="PdfSource"/> class from in-memory PDF bytes.
    /// </summary>
    /// <param name="bytes">PDF file bytes.</param>
    public PdfSource(byte[] bytes)
    {
        // Null is rejected here. An empty array is accepted and reports size 0.
        _bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
    }

    private PdfSource(string path)
    {
        // The file is not opened here. A missing file surfaces only when its size or bytes are
        // first read.
        _path = path;
    }

    /// <summary>
    /// Creates a source that loads from a file on disk, reading its size without
    /// loading the whole file.
    /// </summary>
    /// <param name="path">Path to the PDF file.</param>
    public static PdfSource FromFile(string path)
    {
        // Rejects null and empty paths. Existence is not checked.
        ArgumentException.ThrowIfNullOrEmpty(path);
        return new PdfSource(path);
    }

    /// <summary>
    /// File name of the source file, or <see langword="null"/> when created from
    /// in-memory bytes.
    /// </summary>
    public string? FileName => _path is not null ? Path.GetFileName(_path) : null;

    /// <summary>
    /// PDF size in bytes, read without loading the whole file when created via <see cref="FromFile" />.
    /// </summary>
    public long SizeBytes => _bytes?.Length ?? new FileInfo(_path!).Length;

    /// <summary>
    /// Throws <see cref="PdfTooLargeException"/> when the PDF exceeds the maximum size.
    /// </summary>
    /// <param name="maxSizeBytes">Maximum supported size in bytes.</param>
    public void ValidateSize(long maxSizeBytes = MaxPdfSizeBytes)
    {
        // For a file source each access queries the file system, so the size is read once and
        // reused for the check and the exception.
        var size = SizeBytes;
        // Strictly greater: a PDF of exactly maxSizeBytes passes.
        if (size > maxSizeBytes)
        {
            throw new PdfTooLargeException(size, maxSizeBytes);
        }
    }

    /// <summary>
    /// Raw PDF bytes, reading from disk when needed. Throws <see cref="PdfTooLargeException"/>
    /// when the PDF exceeds the maximum size.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<byte[]> ToBytesAsync(CancellationToken cancellationToken = default)
    {
        // Checked before reading so an oversized file is never loaded into memory. This always
        // checks against the default 32 MB limit.
        ValidateSize();
        // In-memory sources return their own array, not a copy. Changing it changes this source.
        return _bytes ?? await File.ReadAllBytesAsync(_path!, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Base64-encoded PDF (no <c>data:</c> prefix). Throws <see cref="PdfTooLargeException"/>
    /// when the PDF exceeds the maximum size.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<string> ToBase64Async(CancellationToken cancellationToken = default)
    {
        var bytes = await ToBytesAsync(cancellationToken).ConfigureAwait(false);
        // Base64 grows data by 4/3, so a PDF at the 32 MB limit becomes a string of about 42.7
        // million characters.
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// <c>data:application/pdf;base64,…</c> data URL. Throws <see cref="PdfTooLargeException" />
    /// when the PDF exceeds the maximum size.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<string> ToDataUrlAsync(CancellationToken cancellationToken = default)
    {
        var base64 = await ToBase64Async(cancellationToken).ConfigureAwait(false);
        return $"data:application/pdf;base64,{base64}";
    }
}
