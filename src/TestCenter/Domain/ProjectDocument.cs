namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Revision of a project file: the lower-case hex SHA-256 of the exact file bytes. Two revisions are equal exactly when the bytes are:
/// unlike a time stamp, every distinguishable change yields a different revision and nothing else does.
/// </summary>
public sealed record Revision(string ContentHash)
{
    /// <summary>
    /// Hashes the raw bytes, so a BOM or line-ending change alone yields a new revision.
    /// </summary>
    public static Revision Of(byte[] bytes) => new Revision(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)));

    public override string ToString() => this.ContentHash;
}

/// <summary>
/// A project file as read: its path, its text, the <paramref name="Revision"/> the next write has to name, and whether BridaVan Desktop holds unsaved changes of it.
/// </summary>
public sealed record ProjectDocument(string RelativePath, string Text, Revision Revision, bool HasDraft);
