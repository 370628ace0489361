using System.Collections.Generic;

namespace BridaVan.TestCenter.Domain;

public sealed record ProjectTemplate(
    ProjectTemplateKind Kind,
    string Name,
    string Description,
    string Icon,
    string DefaultFolderName,
    string? Badge = null)
{
    /// <summary>
    /// Every template the app offers, in the order listed here; Badge stays null unless given, so
    /// only the Demo entry shows one.
    /// </summary>
    public static IReadOnlyList<ProjectTemplate> All { get; } =
    [
        new ProjectTemplate(ProjectTemplateKind.Blank,
            "Blank project",
            "UI information, rules, setup, teardown and one empty test, ready to fill in.",
            "file-plus",
            "My project"),
        new ProjectTemplate(ProjectTemplateKind.Demo,
            "First steps",
            "A tutorial project with a ready test and a guided walkthrough.",
            "sparkles",
            "First steps",
            "Guided tour"),
    ];
}
