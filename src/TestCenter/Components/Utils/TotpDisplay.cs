namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// The pure presentation half of the MFA Code card: the thirty-second code window's length and its five-second
/// urgent threshold, and the two plain text colour classes the circle fill and the seconds number share. No Blazor,
/// no DOM, no clock reads: the remaining seconds arrive as an argument here, so a seam-level test can assert the
/// boundary at 5 seconds without a <c>bUnit</c>.
/// </summary>
public static class TotpDisplay
{
    /// <summary>The real TOTP window (RFC 6238, 30 seconds) that both the ring and the codes tick against.</summary>
    public const int WindowSeconds = 30;

    /// <summary>At this many seconds or fewer the fill, seconds, and code text all shift to the destructive tone.</summary>
    public const int UrgentSeconds = 5;

    /// <summary>Whether the window is down to its urgent threshold; the comparison shared by both colour classes below.</summary>
    static bool Urgent(int secondsRemaining) => secondsRemaining <= UrgentSeconds;

    /// <summary>The text utility for the seconds number and the code, in from the primary to the destructive tone.</summary>
    public static string TextClass(int secondsRemaining) => Urgent(secondsRemaining) ? "text-destructive" : "text-primary";

    /// <summary>The background utility for the filling ring's remaining arc, the same two tones as <see cref="TextClass" /> for the same threshold.</summary>
    public static string FillClass(int secondsRemaining) => Urgent(secondsRemaining) ? "bg-destructive" : "bg-primary";
}
