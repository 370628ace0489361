using Microsoft.AspNetCore.Components.Forms;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Reads a video chosen in the Forge file chooser. An <see cref="IBrowserFile"/>
/// holds no path to hand a preparer, so a chosen video is copied into a scratch folder
/// first, and the folder is deleted once the preparer is done.
/// </summary>
public static class ForgeVideoUploads
{
    /// <summary>Prefix of the scratch folders a chosen video is copied into.</summary>
    private const string ScratchPrefix = "bridavan-forge-video-";

    public static async Task<VideoAttachment> ReadAsync(
        IBrowserFile file, IForgeVideoPreparer preparer, CancellationToken cancellationToken = default)
    {
        // A fresh GUID folder per call keeps concurrent uploads from sharing the fixed file name
        // below.
        string scratch = Path.Combine(Path.GetTempPath(), ScratchPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            string path = Path.Combine(scratch, "recording.mp4");
            // The streams are closed before preparing, so the preparer sees a complete, unlocked
            // file.
            await using (var source = BrowserFiles.OpenRead(file, ForgeUploads.MaxVideoBytes, cancellationToken))
            await using (var target = File.Create(path))
            {
                await source.CopyToAsync(target, cancellationToken);
            }
            // The preparer must finish with the path before returning; the finally block deletes
            // the folder right after.
            ForgeVideo Video = await preparer.PrepareAsync(path, cancellationToken);
            return new VideoAttachment(file.Name, file.Size, Video);
        }
        finally
        {
            DeleteScratch(scratch);
        }
    }

    /// <summary>Best effort and quiet: scratch is never authored state.</summary>
    private static void DeleteScratch(string scratch)
    {
        try
        {
            // Any other exception type is not caught and replaces whatever result or error the
            // read produced.
            Directory.Delete(scratch, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leftover scratch folder in the temp directory is harmless.
        }
    }
}
