using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;

namespace BridaVan.TestCenter.Components;

// A Google Cloud credential file: a service account key or a Google login.
public sealed record VertexKeyFile(string Json, string Account, string? ProjectId)
{
    private const string ServiceAccountType = "service_account";
    private const string AuthorizedUserType = "authorized_user";

    public string? FileName { get; init; }

    /// <summary>
    /// On success the original json text is kept whole, not the parsed form.
    /// </summary>
    public static bool TryRead(
        string json,
        [NotNullWhen(true)] out VertexKeyFile? key,
        [NotNullWhen(false)] out string? error)
    {
        key = null;

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Cloned because the document is disposed before root is used.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            error = "That file is not valid JSON — choose the key file you downloaded from Google Cloud.";
            return false;
        }

        // A non-object root such as an array or string falls through to the "no type" error.
        var type = root.ValueKind == JsonValueKind.Object ? Text(root, "type") : null;
        switch (type)
        {
            case ServiceAccountType:
                {
                    var account = Text(root, "client_email");
                    if (account is null)
                    {
                        error = "That service account key has no client_email — download a new key from Google Cloud.";
                        return false;
                    }

                    // project_id is optional; missing or empty values become null through Text.
                    key = new VertexKeyFile(json, account, Text(root, "project_id"));
                    break;
                }

            case AuthorizedUserType:
                // gcloud calls it a "quota project"; the settings store calls it what Vertex AI does.
                key = new VertexKeyFile(json, "your Google login", Text(root, "quota_project_id"));
                break;

            default:
                error = "That is not a service account key or Google login (" +
                        (type is null ? "it has no type" : $"its type is '{type}'") +
                        "). In the Google Cloud console, create a JSON key for a service account and choose that file.";
                return false;
        }

        error = null;
        return true;
    }

    // The key itself stays out of ToString.
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"{nameof(Account)} = {Account}, {nameof(ProjectId)} = {ProjectId}, {nameof(FileName)} = {FileName}");
        return true;
    }

    /// <summary>
    /// Returns null for a missing, non-string or empty value, so callers need only one null check.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String &&
        v.GetString() is { Length: > 0 } raw
            ? raw
            : null;
}
