using System.Diagnostics.CodeAnalysis;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// How to authenticate against a mail server. Only one scheme exists today,
/// but encoding it as a type (rather than flat fields on the server) leaves
/// room for others without restructuring the integrations.
/// </summary>
public abstract record MailServerAuth
{
    protected MailServerAuth()
    {
    }

    /// <summary>
    /// Copy constructor used by record `with` and by the derived copy. SetsRequiredMembers is
    /// needed because it fills Username.
    /// </summary>
    [SetsRequiredMembers]
    protected MailServerAuth(MailServerAuth original)
    {
        Username = original.Username;
    }

    /// <summary>
    /// The username used to log in. For both IMAP and SMTP this is normally
    /// the full mailbox address.
    /// </summary>
    public required string Username { get; init; }
}

/// <summary>
/// Username + password login. The password is a secret reference.
/// </summary>
public sealed record UsernamePasswordMailServerAuth : MailServerAuth
{
    /// <summary>
    /// Chains to the base copy for Username, then copies Password. It is private because the record
    /// is sealed.
    /// </summary>
    [SetsRequiredMembers]
    private UsernamePasswordMailServerAuth(UsernamePasswordMailServerAuth original)
        : base(original)
    {
        Password = original.Password;
    }

    /// <summary>
    /// Declaring the copy constructor removes the implicit parameterless one, so object
    /// initialisers need this one.
    /// </summary>
    public UsernamePasswordMailServerAuth()
    {
    }

    /// <summary>
    /// Reference to the secret holding the password.
    /// </summary>
    public required string Password { get; init; }
}
