namespace BridaVan.Projects.Documents;

/// <summary>A project document as the catalogue lists it.</summary>
/// <param name="RelativePath">Its path from the project root, with forward slashes.</param>
/// <param name="Kind">What the document is.</param>
/// <param name="HasDraft">Whether an unsaved draft of it waits beside it.</param>
public sealed record DocumentEntry(string RelativePath, DocumentKind Kind, bool HasDraft);
