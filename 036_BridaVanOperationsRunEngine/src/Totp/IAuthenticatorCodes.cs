using System.Collections.Generic;

namespace BridaVan.Operations.Run.Engine.Totp;

/// <summary>
/// The live provider behind the <c>TestState.authenticatorCodes</c> expression root: holds the
/// stored TOTP seed accounts and computes RFC 6238 codes against the current time, with an
/// optional simulated clock shift.
/// </summary>
public interface IAuthenticatorCodes
{
    /// <summary>
    /// The configured names, in configuration order, with duplicates collapsed before the
    /// configuration is exposed. This is what can be given to <see cref="Current"/> or used to
    /// build a <c>CodePicker</c>.
    /// </summary>
    IReadOnlyList<string> Names { get; }

    /// <summary>
    /// The current code of the named account for the running process. A simulated lifecycle
    /// scope can add its own shift, but this interface does not expose one.
    /// </summary>
    /// <param name="name">A configured seed account name, matching case sensitively.</param>
    /// <returns>The six digit code and the whole seconds left in its 30 second step.</returns>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="name"/> is not one of the configured <see cref="Names"/>, so there is no
    /// seed for it and the fixed text lists the known names.
    /// </exception>
    Totp.AuthenticatorCode Current(string name);
}
