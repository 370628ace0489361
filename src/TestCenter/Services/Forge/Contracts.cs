using BridaVan.Messages;

namespace BridaVan.TestCenter.Services.Forge;

public interface ITestForgeGenerator
{
    /// <summary>
    /// Verify runs before Generate and tells whether the request is ready, needs answers or is
    /// rejected.
    /// </summary>
    Task<ForgeVerdict> VerifyAsync(
        TestForgeRequest request,
        CancellationToken cancellationToken = default);

    Task<GeneratedTest> GenerateAsync(
        TestForgeRequest request,
        CancellationToken cancellationToken = default);
}

public interface ICustomToolGenerator
{
    Task<ForgeVerdict> VerifyAsync(
        CustomToolRequest request,
        CancellationToken cancellationToken = default);

    Task<GeneratedCustomTool> GenerateAsync(
        CustomToolRequest request,
        CancellationToken cancellationToken = default);
}

public interface IUiPromptGenerator
{
    Task<ForgeVerdict> VerifyAsync(
        UiPromptRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Produces one section of UI knowledge, not a whole file.
    /// </summary>
    Task<GeneratedUiSection> GenerateSectionAsync(
        UiPromptRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Unknown until a refresh has checked; Broken means present but not usable.
/// </summary>
public enum FfmpegSetupState
{
    Unknown,
    Available,
    Missing,
    Broken,
}

public interface IFfmpegSetupService
{
    FfmpegSetupStatus Status { get; }
    FfmpegManualInstall ManualInstall { get; }

    /// <summary>
    /// Raised after Status changes, so views can re-read it.
    /// </summary>
    event Action Changed;

    Task RefreshAsync(CancellationToken cancellationToken = default);
}

public interface IForgeVideoPreparer
{
    /// <summary>
    /// Prepares a recording as forge input before generation.
    /// </summary>
    Task<ForgeVideo> PrepareAsync(
        string videoPath,
        CancellationToken cancellationToken = default);
}

public static class ForgeLimits
{
    /// <summary>
    /// Upper bound on attachments one forge request may carry.
    /// </summary>
    public const int MaxAttachments = 30;
}

/// <summary>What one forge run reads: a recording, a PDF, a CSV, or a description.</summary>
public enum TestForgeInputKind
{
    Video,
    Pdf,
    Csv,
    Description,
}

/// <summary>
/// AgentTask marks a request better handled as an agent task than as a generated artifact.
/// </summary>
public enum VerdictStatus
{
    NeedsMoreInfo,
    Ready,
    Rejected,
    AgentTask,
}
