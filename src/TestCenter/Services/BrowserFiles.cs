using System.IO;
using Microsoft.AspNetCore.Components.Forms;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// Helpers for reading an <see cref="IBrowserFile"/> chosen via an upload — the one accepted
/// deviation from "open a project via its path": test data, reference images and the like are
/// picked straight from the machine the Blazor app runs on. Size-bounded; never hands out the
/// raw path.
/// </summary>
public static class BrowserFiles
{
    public static async Task<byte[]> ReadAllBytesAsync(
        IBrowserFile file, long maxBytes, CancellationToken cancellationToken = default)
    {
        // Disposing a MemoryStream is a no-op; the using keeps analyzers quiet.
        using var buffer = new MemoryStream();
        // OpenReadStream throws once the upload exceeds maxBytes, so the buffer never grows past
        // that bound.
        await file.OpenReadStream(maxBytes, cancellationToken).CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }

    public static async Task<string> ReadAllTextAsync(
        IBrowserFile file, long maxBytes, CancellationToken cancellationToken = default)
    {
        // Disposing the reader also disposes the upload stream. Text is decoded as UTF-8 unless a
        // byte-order mark says otherwise.
        using var reader = new StreamReader(file.OpenReadStream(maxBytes, cancellationToken));
        return await reader.ReadToEndAsync(cancellationToken);
    }

    /// <summary>
    /// The upload's own stream, for when the consumer copies it anyway (<c>File.Create</c> in the
    /// destination) — later copies can be blocked by the Blazor read limit.
    /// The caller owns and disposes it.
    /// </summary>
    public static Stream OpenRead(
        IBrowserFile file, long maxBytes, CancellationToken cancellationToken = default)
        => file.OpenReadStream(maxBytes, cancellationToken);
}
