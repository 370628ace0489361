namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Text read in place: the run's transcript, or a recorded example's source.
/// </summary>
public sealed record TextAttachment(
    string Name,
    long SizeBytes,
    string Text) : ForgeAttachment(Name, SizeBytes)
{
    /// <summary>
    /// True when the attachment is an example's source code rather than the run's own
    /// transcript.
    /// </summary>
    public bool IsSourceCode => ExampleSourceReader.IsSourceCode(Name);
}
