namespace BridaVan.Shared.IO;

public static partial class AtomicFile
{
    /// <summary>
    /// Replaces a folder as a whole: <paramref name="materialise"/> fills a hidden staging folder
    /// beside <paramref name="destination"/> and returns the folder to install (the staging folder
    /// or one inside it); only then is the old folder moved aside, the new one moved into place and
    /// the old one deleted. A failure before the swap leaves the old folder as it was.
    /// </summary>
    public static async Task ReplaceDirectoryAsync(
        string destination,
        Func<string, CancellationToken, Task<string>> materialise,
        CancellationToken cancellationToken = default)
    {
        var full = Path.GetFullPath(destination);
        var parent = Path.GetDirectoryName(full) ?? throw new ArgumentException($"'{destination}' has no parent folder.", nameof(destination));
        Directory.CreateDirectory(parent);
        var staging = Path.Combine(parent, "." + Path.GetFileName(full) + ".staging-" + Guid.NewGuid().ToString("N")[..8]);
        var aside = Path.Combine(parent, "." + Path.GetFileName(full) + ".old-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(staging);
        try
        {
            var made = await materialise(staging, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (Directory.Exists(full))
                Directory.Move(full, aside);
            try
            {
                Directory.Move(made, full);
            }
            catch
            {
                // The swap failed half-way: the old folder goes back.
                if (Directory.Exists(aside) && !Directory.Exists(full))
                    Directory.Move(aside, full);
                throw;
            }

            if (Directory.Exists(aside))
                DeleteDirectory(aside);
        }
        finally
        {
            if (Directory.Exists(staging))
                DeleteDirectory(staging);
        }
    }
}
