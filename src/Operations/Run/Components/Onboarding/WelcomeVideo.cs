namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// The onboarding video a new user is offered, and whether it can still be offered once it has failed to
/// play.
/// </summary>
public sealed class WelcomeVideo
{
    public WelcomeVideo(string videoUrl, string? posterUrl = null, string? captionsUrl = null)
    {
        // A null url makes IsOffered false for good; MarkFailed cannot bring it back.
        VideoUrl = videoUrl;
        PosterUrl = posterUrl;
        CaptionsUrl = captionsUrl;
    }

    /// <summary>
    /// The hosted onboarding video and its poster, without captions.
    /// </summary>
    public static WelcomeVideo Default() => new(
        "https://files.example/videos/desktop/bridavan_desktop_onboarding.mp4",
        "https://files.example/videos/desktop/bridavan_desktop_onboarding.jpg");

    /// <summary>The video, or null when the user will not be offered one at all.</summary>
    public string? VideoUrl { get; }

    /// <summary>Shown until the video has loaded enough to paint a first frame.</summary>
    public string? PosterUrl { get; }

    /// <summary>Captions are optional. Null when none are hosted.</summary>
    public string? CaptionsUrl { get; }

    /// <summary>True once the video has been marked as unplayable.</summary>
    public bool Failed { get; private set; }

    /// <summary>
    /// Mark the video as unplayable, so it is no longer offered.
    /// </summary>
    public void MarkFailed() => Failed = true;

    /// <summary>
    /// Whether the panel should even offer the video: there is one, and it did not fail to start.
    /// </summary>
    public bool IsOffered => VideoUrl is not null && !Failed;
}
