using System;
using System.Collections.Generic;
using System.IO;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.TestCenter.Services;

namespace BridaVan.Run.Headless;

/// <summary>
/// Which fired triggers this command runs: those of the types the command was narrowed to with
/// <c>--trigger &lt;type&gt;</c> and, when a plan or a target is given, those of that plan or of a test at or under
/// that target.
/// </summary>
internal static class HeadlessTriggerSelection
{
    /// <summary>
    /// Linux paths are compared case-sensitively; other platforms compare them ignoring case.
    /// </summary>
    private static readonly StringComparison PathComparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>The selection the parsed command targets.</summary>
    public static TriggerSelection From(RunArgs options) => new(
        trigger => OfType(trigger, options.Trigger?.Types) && OfTarget(trigger, options));

    private static bool OfType(Trigger trigger, IReadOnlySet<string>? types) =>
        types is null || types.Count <= 0 || types.Contains(TriggerStore.TypeOf(trigger));

    private static bool OfTarget(Trigger trigger, RunArgs options)
    {
        if (options.Plan is { } plan)
            return trigger.Kind is "plan" && string.Equals(Path.GetFileNameWithoutExtension(trigger.TargetPath), plan, StringComparison.OrdinalIgnoreCase);

        if (!options.TargetGiven)
            return true;

        // Both paths go through the same rooting and trimming of trailing separators before they
        // are compared.
        return trigger.Kind is "test" && IsAtOrUnder(FullPath(options, trigger.TargetPath), FullPath(options, options.Target));
    }

    /// <summary>An absolute path, rooted at the project like the CLI's arguments.</summary>
    private static string FullPath(RunArgs options, string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(options.ProjectRoot, path.Replace('/', Path.DirectorySeparatorChar))));

    /// <summary>Whether a trigger target is <paramref name="folder"/> itself or a test under it.</summary>
    private static bool IsAtOrUnder(string path, string folder) =>
        string.Equals(path, folder, PathComparison) || path.StartsWith(folder + Path.DirectorySeparatorChar, PathComparison);
}
