namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// The ffmpeg setup as last checked: its state, what is wrong, and the manual repair, if any.
/// </summary>
public sealed record FfmpegSetupStatus(
    FfmpegSetupState State,
    string? Problem,
    FfmpegManualInstall? Repair)
{
    /// <summary>
    /// <see cref="FfmpegSetupState.Unknown"/> with no detail — the value before the first check.
    /// </summary>
    public static FfmpegSetupStatus Unknown { get; } = new(FfmpegSetupState.Unknown, null, null);
}
