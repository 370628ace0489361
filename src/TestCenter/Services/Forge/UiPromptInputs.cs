using System;
using System.Collections.Generic;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Input limits and readiness for the UI Prompt composer.
/// </summary>
public static class UiPromptInputs
{
    /// <summary>The most screenshots a prompt may carry.</summary>
    public const int MaxScreenshots = 30;

    /// <summary>
    /// A video grounds the prompt on its own, so it waives the text the writer would otherwise have to
    /// stand on. Without one the threshold still applies.
    /// </summary>
    public const int MinDescription = 160;

    public static bool IsReady(string? description, bool hasVideo = false)
        => hasVideo || (description?.Trim().Length ?? 0) >= MinDescription;

    /// <summary>
    /// Never negative: with 30 or more screenshots already attached, no slots remain.
    /// </summary>
    public static int RemainingSlots(int current) => Math.Max(0, MaxScreenshots - current);
}

/// <summary>
/// What a UI Prompt is built from.
/// </summary>
public sealed record UiPromptRequest(
    IReadOnlyList<ForgeAttachment> Attachments,
    string Description,
    IReadOnlyList<ForgeRound> Rounds)
{
    public static UiPromptRequest From(IReadOnlyList<ForgeAttachment> attachments, string description)
        => new(attachments, description, []);
}
