namespace BridaVan.Shared.Secrets;

/// <summary>
/// A stored secret as shown to the user: its name and description, never its value. Pair a
/// <paramref name="Description"/> with every secret - it is how an agent knows what the secret is
/// for without ever seeing the value.
/// </summary>
/// <param name="AgentVisible">
/// Whether an AI assistant is allowed to read this secret's value at all. The name and
/// description are always visible to the assistant - those are how it knows the secret exists and
/// what it is for - but the value is withheld when this is <see langword="false"/>, so the
/// assistant works with the secret without ever learning it. Defaults to visible, which is how a
/// secret has always behaved: visibility is something the user opts into per secret, not granted
/// to all of them at once.
/// </param>
/// <param name="Kind">
/// Whether this is an ordinary <see cref="SecretKind.Value">value</see> (a password, an API key)
/// or a stored <see cref="SecretKind.Totp">TOTP setup key</see> from which codes are generated
/// on demand.
/// </param>
public sealed record SecretInfo(
    string Name,
    string Description,
    bool AgentVisible = true,
    SecretKind Kind = SecretKind.Value);
