using BridaVan.Drivers;
using Microsoft.AspNetCore.Components;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Base for the driver-specific profile editors. <see cref="Build"/> assembles
/// the profile; an error is returned as text.
/// </summary>
public abstract class ProfileEditorBase : ComponentBase
{
    [Parameter] public string Name { get; set; } = "";

    /// <summary>
    /// When set, the editor edits an existing profile rather than creating one:
    /// its <c>Icon</c> is carried through so editing never silently changes the
    /// stored glyph.
    /// </summary>
    [Parameter] public DeviceProfile? Initial { get; set; }

    /// <summary>
    /// True only when Initial was supplied, so one component serves both create and edit.
    /// </summary>
    protected bool IsEdit => Initial is not null;

    /// <summary>
    /// Trim-or-null the optional Description, so whitespace-only input stores
    /// as null instead of leaking " " into the profile.
    /// </summary>
    protected static string? Trimmed(string description) =>
        string.IsNullOrWhiteSpace(description) ? null : description.Trim();

    /// <summary>
    /// The carried-through icon when editing, the new-profile glyph otherwise.
    /// </summary>
    protected string Icon(string fallback) => Initial?.Icon ?? fallback;

    /// <summary>
    /// Each editor receives the shared fields as arguments and adds its own settings, reporting
    /// problems through Fail rather than a partial profile.
    /// </summary>
    public abstract ProfileBuildResult Build(string id, string name, string description, string devicePrompt);
}

/// <summary>Result of an editor's build: a profile, or error text.</summary>
public sealed record ProfileBuildResult(DeviceProfile? Profile, string? Error)
{
    /// <summary>
    /// These two factories keep exactly one of Profile and Error set, so a null Profile marks
    /// failure.
    /// </summary>
    public static ProfileBuildResult Ok(DeviceProfile profile) => new(profile, null);
    public static ProfileBuildResult Fail(string error) => new(null, error);
}
