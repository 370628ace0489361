namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// How far the ffmpeg setup that video playback relies on is ready.
/// </summary>
public enum FfmpegSetupState
{
    /// <summary>Not checked yet.</summary>
    Unknown,

    /// <summary>Installed, enabled and able to open video.</summary>
    Enabled,

    /// <summary>There is no ffmpeg the runner would use.</summary>
    NotInstalled,

    /// <summary>The ffmpeg files could not be placed in the user directory.</summary>
    MaterializationBlocked,
}
