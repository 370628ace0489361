using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services.Forge;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// What came back from the uploaded demonstration video: the spoken
/// transcript the model generates from, the degradation warning if audio or
/// speech was missing — never a failure of the whole generation — and the
/// cost line.
/// </summary>
public partial class VideoTranscriptPanel : ComponentBase
{
    /// <summary>The attached video's name — shown before the summary.</summary>
    [Parameter] public string? Name { get; set; }

    /// <summary>
    /// Defaults to ForgeVideo.None so the markup can call Summary() and read Cost without null
    /// checks.
    /// </summary>
    [Parameter, EditorRequired] public ForgeVideo Video { get; set; } = ForgeVideo.None;
}
