namespace BridaVan.Shared.Models;

/// <summary>
/// A workspace invitation as the Hub answered it: invited, or refused with the reason the dialog
/// shows. Kept as one value so callers cannot diverge on what a 4xx or a 5xx means.
/// </summary>
public sealed record WorkspaceInviteResult(int? Status, string? Error)
{
    /// <summary>
    /// Both fields null is the only shape that reads as invited; every refusal carries a reason.
    /// </summary>
    public static WorkspaceInviteResult Invited { get; } = new(null, null);

    public static WorkspaceInviteResult Refused(int status, string reason) => new(status, reason);

    public bool IsInvited => Error is null;

    /// <summary>
    /// A 5xx is the Hub failing: nobody is asked to act on it.
    /// </summary>
    public bool IsServiceFailure => Status >= FirstServerError;

    /// <summary>
    /// Status is nullable, so an invited result compares false here and never counts as a failure.
    /// </summary>
    private const int FirstServerError = 500;
}
