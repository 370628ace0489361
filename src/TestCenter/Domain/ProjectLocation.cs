using System;
using System.IO;
using System.Linq;

namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Validates the name and folder for a new project and derives the folder it will be created in.
/// </summary>
public static class ProjectLocation
{
    private const string HomePrefix = "~/";

    public const string NameMissing = "Enter a name for the project.";
    public const string NameInvalid = "A name can't contain / \\ : * ? \" < > |, or end with a dot or a space.";
    public const string LocationMissing = "Enter the folder to create the project in.";
    public const string LocationNotAbsolute = "Enter a full path, or choose a folder with Browse.";
    public const string LocationNotFound = "Folder not found.";
    public const string TargetHasFiles = "This folder already has files. BridaVan adds only the project files that are missing and changes nothing else.";
    private static readonly char[] Forbidden = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    public sealed record Verdict(string? Error, string? Warning, string? Folder)
    {
        /// <summary>
        /// A verdict with only a warning still allows creation; the warning is about existing
        /// files, not a refusal.
        /// </summary>
        public bool CanCreate => Error is null && Folder is not null;
    }

    // A "~" or "~/…" location is resolved against the user's home directory.
    public static string Expand(string location)
    {
        // Backslashes become slashes only to recognise "~\"; a location without the home prefix is
        // returned trimmed with its own separators.
        var trimmed = location.Trim().Replace('\\', '/');
        var homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (trimmed == "~") return homeDirectory;
        return trimmed.StartsWith(HomePrefix, StringComparison.Ordinal)
            ? Path.Combine(homeDirectory, trimmed[HomePrefix.Length..])
            : location.Trim();
    }

    public static string TargetOf(string location, string name) =>
        Path.GetFullPath(Path.Combine(Expand(location), name.Trim()));

    public static Verdict Check(string name, string location)
    {
        if (NameError(name) is { } nameError)
            return new Verdict(nameError, null, null);
        if (LocationError(location) is { } locationError)
            return new Verdict(locationError, null, null);

        var folder = TargetOf(location, name);
        // An existing non-empty target is allowed but warned about, and an unreadable one counts
        // as empty.
        return new Verdict(null, HasEntries(folder) ? TargetHasFiles : null, folder);
    }

    // Windows drops trailing dot and space on save, so the name Save used and the name the write used could differ.
    private static string? NameError(string? name)
    {
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0)
            return NameMissing;
        // The untrimmed name is tested for a trailing dot or space, so "Demo " is rejected even
        // though trimming would make it valid.
        if (trimmed.IndexOfAny(Forbidden) >= 0 || trimmed is "." or ".." || name!.EndsWith('.') || name.EndsWith(' '))
            return NameInvalid;
        return null;
    }

    private static string? LocationError(string? location)
    {
        if (string.IsNullOrWhiteSpace(location))
            return LocationMissing;
        var expanded = Expand(location);
        if (!Path.IsPathRooted(expanded))
            return LocationNotAbsolute;
        return Directory.Exists(expanded) ? null : LocationNotFound;
    }

    public static string FreeName(string location, string baseName)
    {
        // With an unusable location there is nothing to probe, so the base name is offered
        // unchanged.
        if (LocationError(location) is not null)
            return baseName;
        var root = Expand(location);
        var candidate = baseName;
        var suffix = 1;
        // Suffixes start at 2: "Tests", then "Tests 2", "Tests 3". An existing but empty folder
        // counts as free.
        while (HasEntries(Path.Combine(root, candidate)))
            candidate = $"{baseName} {++suffix}";
        return candidate;
    }

    private static bool HasEntries(string folder)
    {
        try
        {
            // Only a denied access is swallowed; any other enumeration failure reaches the caller.
            return Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any();
        }
        catch (Exception error) when (FolderAccess.IsDenied(error))
        {
            // There is nothing to inventory behind a folder that cannot be read.
            return false;
        }
    }
}
