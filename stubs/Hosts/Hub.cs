// Stand-in for the BridaVan hub (BridaVan:WorkspaceEndpoint and BridaVan:InferenceEndpoint / BRIDAVAN_INFERENCE_ENDPOINT):
// one workspace the sign-in stand-in's user belongs to, its access tokens (018 WorkspaceMembershipsClient,
// AccessTokensClient), and the hosted inference path /api/v1/workspaces/{id}/proxy/{anthropic|openai}/… handed on to the
// model stand-in (the one started with it, else STUB_MODEL_URL). Its own workspace and access token (BRIDAVAN_WORKSPACE_ID / BRIDAVAN_TOKEN) are printed
// at start: STUB_WORKSPACE_ID, STUB_WORKSPACE_NAME and STUB_TOKEN set them.
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BridaVan.Stubs.Hosts;

public sealed class Hub(string modelUrl)
{
    public static Guid WorkspaceId => Guid.TryParse(Environment.GetEnvironmentVariable("STUB_WORKSPACE_ID"), out var id) ? id : Guid.Parse("7b3e0a52-5a1d-4c6e-9f00-000000000001");
    public static string WorkspaceName => Environment.GetEnvironmentVariable("STUB_WORKSPACE_NAME") is { Length: > 0 } n ? n : "Stub workspace";
    public static string Token => Environment.GetEnvironmentVariable("STUB_TOKEN") is { Length: > 0 } t ? t : "bvt_stub_0123456789abcdef";

    private sealed record TokenRow(Guid Id, string Name, DateTimeOffset? ExpiresAt, string Secret, string? SubjectId, Guid? Workspace);

    private readonly ConcurrentDictionary<Guid, TokenRow> _tokens = new();
    private readonly HttpClient _forward = new();

    public void Map(WebApplication app)
    {
        var log = app.Logger;
        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
            Authorized(context.HttpContext.Request) ? await next(context) : Results.Json(new { message = "unauthorized" }, statusCode: 401));

        object Workspace() => new { id = WorkspaceId, name = WorkspaceName };
        object Membership(string userId) => new { id = Guid.Parse("7b3e0a52-5a1d-4c6e-9f00-0000000000aa"), userId, workspaceId = WorkspaceId, workspace = Workspace() };

        api.MapGet("/workspace-memberships", (HttpRequest r) =>
        {
            var users = r.Query["user_id"].Select(u => u!).DefaultIfEmpty(SignIn.Subject).ToList();
            var inWorkspace = r.Query["workspace_id"].Count == 0 || r.Query["workspace_id"].Contains(WorkspaceId.ToString());
            var rows = inWorkspace ? users.Select(Membership).ToList() : [];
            return Results.Json(new { data = rows, count = rows.Count });
        });
        api.MapPost("/workspace-memberships", (MembershipBody b) => Results.Json(new { membership = Membership(b.userId ?? SignIn.Subject) }));
        api.MapDelete("/workspace-memberships/{id:guid}", (Guid id) => Results.NoContent());

        api.MapPost("/access-tokens", (TokenBody b) =>
        {
            var row = Add(b.name, b.expiresAt, b.subjectId, null);
            return Results.Json(new { token = new { id = row.Id, subjectId = row.SubjectId, name = row.Name, expiresAt = row.ExpiresAt }, tokenString = row.Secret });
        });
        api.MapGet("/access-tokens", (int? skip, int? limit, string? subject_id) => Results.Json(new
        {
            data = _tokens.Values.Where(t => t.Workspace is null && (subject_id is null || t.SubjectId == subject_id))
                .Skip(skip ?? 0).Take(limit ?? 100).Select(t => new { id = t.Id, subjectId = t.SubjectId, name = t.Name, expiresAt = t.ExpiresAt }),
        }));
        api.MapDelete("/access-tokens/{id:guid}", (Guid id) => _tokens.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
        api.MapPost("/access-tokens/lookup", (TokenBody b) => Lookup(b.token, null));

        var workspace = api.MapGroup("/workspaces/{workspaceId:guid}").AddEndpointFilter(async (context, next) =>
            Guid.TryParse(context.HttpContext.Request.RouteValues["workspaceId"]?.ToString(), out var id) && id == WorkspaceId
                ? await next(context) : Results.Json(new { message = "no such workspace" }, statusCode: 404));
        workspace.MapPost("/access-tokens", (TokenBody b) =>
        {
            var row = Add(b.name, b.expiresAt, null, WorkspaceId);
            return Results.Json(new { privateToken = new { id = row.Id, name = row.Name, expiresAt = row.ExpiresAt }, tokenString = row.Secret });
        });
        workspace.MapGet("/access-tokens", () => Results.Json(_tokens.Values.Where(t => t.Workspace == WorkspaceId).Select(t => new { id = t.Id, name = t.Name, expiresAt = t.ExpiresAt })));
        workspace.MapDelete("/access-tokens/{id:guid}", (Guid id) => _tokens.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
        workspace.MapPost("/access-tokens/lookup", (TokenBody b) => Lookup(b.token, WorkspaceId));

        // Hosted inference: the request is handed on as it came to the model stand-in, without the proxy prefix.
        workspace.Map("/proxy/{kind}/{**rest}", async (HttpContext context, string kind, string rest) =>
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), new Uri(new Uri(modelUrl), rest + context.Request.QueryString));
            if (context.Request.ContentLength is > 0 || context.Request.Headers.TransferEncoding.Count > 0)
            {
                request.Content = new StreamContent(context.Request.Body);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType ?? "application/json");
            }
            log.LogInformation("hub: inference {Kind}/{Rest} handed on to {Model}", kind, rest, modelUrl);
            HttpResponseMessage response;
            try { response = await _forward.SendAsync(request, context.RequestAborted); }
            catch (HttpRequestException e)
            {
                context.Response.StatusCode = 502;
                await context.Response.WriteAsJsonAsync(new { error = new { type = "api_error", message = $"the model server {modelUrl} could not be reached: {e.Message}" } });
                return;
            }
            using var _ = response;
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = response.Content.Headers.ContentType?.ToString() ?? "application/json";
            await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
        });
    }

    private TokenRow Add(string? name, DateTimeOffset? expiresAt, string? subjectId, Guid? workspace)
    {
        var row = new TokenRow(Guid.NewGuid(), name ?? "", expiresAt, "bvt_" + Guid.NewGuid().ToString("N"), subjectId, workspace);
        _tokens[row.Id] = row;
        return row;
    }

    private IResult Lookup(string? secret, Guid? workspace) =>
        _tokens.Values.FirstOrDefault(t => t.Secret == secret && (workspace is null || t.Workspace == workspace)) is { } row
            ? Results.Json(new { accessTokenId = row.Id })
            : Results.Json(new { message = "unknown token" }, statusCode: 404);

    /// <summary>The hub's own token or one it minted (Bearer or Basic), or a sign-in JWT as Bearer.</summary>
    private bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var secret = header.StartsWith("Bearer ") ? header[7..]
            : header.StartsWith("Basic ") ? TryDecode(header[6..]) : null;
        return secret is { Length: > 0 } && (secret == Token || _tokens.Values.Any(t => t.Secret == secret)
            || header.StartsWith("Bearer ") && secret.Split('.').Length == 3);
    }

    private static string? TryDecode(string base64)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
        catch (FormatException) { return null; }
    }

    public sealed record MembershipBody(string? userId, Guid? workspaceId);
    public sealed record TokenBody(string? name, DateTimeOffset? expiresAt, string? subjectId, string? token);
}
