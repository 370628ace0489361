using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Components.Pages.Utils;
using BridaVan.TestCenter.Domain;
using File = BridaVan.TestCenter.Domain.File;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// A user's tool file as a row, with the same edit-in-place-or-remove controls the project file list has, plus what
/// ToolForge does with it: whether it's a usable tool, and the errors (with a fix) when it isn't.
/// </summary>
public partial class CustomToolFileRow
{
    /// <summary>
    /// What ToolForge makes of one file. <see cref="State" /> names the stage finished; <c>Errors</c> and
    /// <c>Migratable</c> are only meaningful for <see cref="CheckState.Failed" />, which is distinct from <see cref="CheckState.Compiles" />
    /// so that no caller can mistake a slow check for a clean one.
    /// </summary>
    public enum CheckState
    {
        /// <summary>
        /// Checking is the stage before ToolForge reports, with no errors attached.
        /// </summary>
        Checking,
        Compiles,
        Failed
    }

    public sealed record Check(CheckState State, IReadOnlyList<string> Errors, IReadOnlyList<string> Migratable)
    {
        /// <summary>
        /// One shared instance with empty lists, so callers never pass null errors while a check is
        /// still running.
        /// </summary>
        public static Check Checking { get; } = new(CheckState.Checking, Array.Empty<string>(), Array.Empty<string>());
    }

    [Parameter][EditorRequired] public required File File { get; set; }
    [Parameter] public EventCallback OnRemove { get; set; }
    /// <summary>
    /// When null, the row shows no status marker and no error panel.
    /// </summary>
    [Parameter] public Check? Result { get; set; }
    [Parameter] public EventCallback OnFix { get; set; }
    [Inject] NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// One error gives "1 error", any other count "N errors"; used only when Result is Failed.
    /// </summary>
    string ErrorCount() => Result?.Errors.Count == 1 ? "1 error" : $"{Result?.Errors.Count} errors";

    void EditWithToolForge() => Nav.NavigateTo(UtilsGenerateTool.EditUrl(File.Name));
    /// <summary>
    /// An absent Result sends an empty error list rather than null.
    /// </summary>
    void FixWithToolForge() => Nav.NavigateTo(UtilsGenerateTool.FixUrl(File.Name, Result?.Errors ?? Array.Empty<string>()));
}
