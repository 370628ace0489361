using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.TestCenter.Services.Forge;
using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// The demonstration-video surface of the From-video tab: the file pick, the
/// local frame extraction with its progress, and the attached result. An
/// account without a hub entitlement never reaches the pick: a sign-in note
/// shows instead.
/// </summary>
public partial class ForgeVideoInput : ComponentBase
{
    /// <summary>The attached demonstration video, or null.</summary>
    [Parameter] public VideoAttachment? Video { get; set; }

    /// <summary>True while a generation or another prepare/submit runs.</summary>
    [Parameter] public bool Locked { get; set; }

    /// <summary>The attach callback of the parent.</summary>
    [Parameter] public EventCallback<VideoAttachment> OnAdded { get; set; }

    /// <summary>
    /// Raised with true before the read starts and with false in the finally block, so every true
    /// is always followed by a false, even when the read throws.
    /// </summary>
    [Parameter] public EventCallback<bool> OnBusyChanged { get; set; }

    [Inject] private IForgeVideoPreparer Preparer { get; set; } = null!;

    [Inject] private EntitlementService Entitlements { get; set; } = null!;

    private bool _preparing;
    private string? _error;

    private async Task AddAsync(IReadOnlyList<IBrowserFile> files)
    {
        // Only the first picked file is used and any others are ignored. This assumes the upload
        // area never calls back with an empty list.
        IBrowserFile file = files[0];
        // Name and size are checked before the busy state starts, so a rejected file never locks
        // the parent. Its message shows as the error.
        _error = ForgeUploads.VideoRejection(file.Name, file.Size);
        if (_error is not null)
        {
            return;
        }

        _preparing = true;
        // The parent hears about the busy state before the slow read, so it can lock other prepare
        // or submit actions while frames are extracted.
        await OnBusyChanged.InvokeAsync(true);
        try
        {
            await OnAdded.InvokeAsync(await ForgeVideoUploads.ReadAsync(file, Preparer, CancellationToken.None));
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // The message is shown as is, and a non-null error also brings up the ffmpeg setup
            // card in the markup.
            _error = exception.Message;
        }
        finally
        {
            _preparing = false;
            await OnBusyChanged.InvokeAsync(false);
        }
    }
}
