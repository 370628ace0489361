// Stand-in for the licence server (018 LicenseServer, app setting BridaVan:LicenseEndpoint): it refuses every key.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BridaVan.Stubs.Hosts;

public static class Licence
{
    public static void Map(WebApplication app)
    {
        var log = app.Logger;
        app.MapPost("/api/v1/licenses/activate", () =>
        {
            log.LogInformation("licence: activation refused");
            return Results.Json(new { error = "license_refused", message = "This licence server stand-in accepts no key." }, statusCode: 403);
        });
        app.MapPost("/api/v1/licenses/deactivate", () => Results.NoContent());
    }
}
