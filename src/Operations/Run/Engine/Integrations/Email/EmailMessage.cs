using System.Security.Cryptography;
using System.Text;

namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>
/// One message as a tool sees it — the fields a test's filter can match on, and nothing else,
/// so a provider's own vocabulary never crosses the seam.
/// </summary>
public sealed record EmailMessage(
    string From,
    string To,
    string Subject,
    DateTimeOffset Date,
    string BodyText,
    string? MessageId = null)
{
    /// <summary>
    /// A key that is stable for the same message across pulls — what a tool records once it has
    /// returned a message, so a retry does not hand the test the one it already used. The
    /// provider's id when it has one, otherwise the fields that identify the message.
    /// </summary>
    public string DedupKey => MessageId is { Length: > 0 } id
        ? id
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(
            KeySeparator,
            From,
            Subject,
            Date.ToString("O")))));

    /// <summary>
    /// A control character placed between the hashed fields, which ordinary header text does not contain.
    /// </summary>
    private const char KeySeparator = '\u0001';
}
