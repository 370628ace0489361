using System.Text.Json.Nodes;
using BridaVan.Operations.Run.Engine.Totp;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Lends the agent the current code of one of the project's authenticators (TOTP), for a sign-in with two-factor
/// authentication. The setup keys never leave the run; only the six-digit code does.
/// </summary>
[StoreTool(
    Id = "authenticator_code",
    Kind = ToolKind.Optional,
    Name = "Authenticator code",
    Icon = "key-round",
    Blurb = "Give the agent the current two-factor code.",
    Details = "Tests that sign in with two-factor authentication need the code an authenticator app would show. Add the "
        + "account's setup key (or scan its QR code) as an authenticator of the project, and the agent can ask for the "
        + "current code by the authenticator's name. The key itself is never shown to the agent.")]
public sealed class AuthenticatorCodeTool : Tool, IAuthenticatorCodesConsumer
{
    /// <summary>
    /// Null until the run hands over its authenticators. Until then the tool answers as if the
    /// project had none.
    /// </summary>
    private IAuthenticatorCodes? _codes;

    public AuthenticatorCodeTool() : base("authenticator_code", "Get the current code of a two-factor authenticator, by its name.",
        new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject { ["name"] = JsonSchema.String("The authenticator's name.") },
            ["required"] = new JsonArray("name"),
        })
    {
    }

    public void UseAuthenticatorCodes(IAuthenticatorCodes codes) => _codes = codes;

    public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var names = _codes?.Names ?? [];
        // A missing or non-string name becomes empty, and so gets the list of available names
        // back.
        var name = input["name"] is JsonValue value && value.TryGetValue(out string? text) ? text.Trim() : "";
        // Never reached with a null _codes, because the name list is then empty. A null from
        // Current counts as an unknown name.
        var code = names.Count == 0 || name.Length == 0 ? null : _codes!.Current(name);
        return ValueTask.FromResult(code is null
            ? ToolResult.Error(names.Count == 0
                ? "This project has no authenticators. Add one under Extending first."
                : $"No authenticator is named '{name}'. Available: {string.Join(", ", names)}.")
            : ToolResult.FromText($"{code.Code} (valid for {code.SecondsRemaining} more seconds)"));
    }
}
