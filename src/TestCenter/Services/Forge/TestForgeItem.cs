using BridaVan.Operations.Run.Engine.Tools;

namespace BridaVan.TestCenter.Services.Forge;

public sealed record TestForgeItem(string RelativePath, TestForgeInputKind Kind, string SourcePath)
{
    /// <summary>
    /// The fixed path given to an item built from a typed description rather than a file.
    /// </summary>
    public const string DescriptionName = "description";

    public string SuggestedTestPath() => TestForgePaths.SuggestedTestPath(RelativePath);

    /// <summary>
    /// A description item has no source path; SourcePath is the empty string.
    /// </summary>
    public static TestForgeItem FromDescription() => new(DescriptionName, TestForgeInputKind.Description, string.Empty);
}
