using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Operations.Run.Engine.Analytics;

namespace BridaVan.Analytics;

/// <summary>
/// The vocabulary: the one set of property names that may leave the process. Any other
/// key is stripped at the last boundary.
/// </summary>
internal static class AllowList
{
    /// <summary>The properties every event carries.</summary>
    public static readonly string[] SuperProperties =
    [
        "client",
        "app_version",
        "sdk_version",
        "os",
        "arch",
        "entitlement",
        "consent_version",
        "cli_mode",
        "build_channel",
    ];

    /// <summary>PostHog's own reserved properties.</summary>
    public static readonly string[] SdkProperties =
    [
        "$lib",
        "$lib_version",
        "$geoip_disable",
        "$groups",
        "$process_person_profile",
    ];

    public static IReadOnlySet<string> Keys { get; } = Build();

    private static HashSet<string> Build()
    {
        // user_id is added by Capture and belongs to no event type, so it is listed by hand.
        HashSet<string> keys = new(StringComparer.Ordinal) { "user_id" };
        keys.UnionWith(SuperProperties);
        keys.UnionWith(SdkProperties);

        // The rest is exactly what the typed vocabulary contains — reflected, so a new
        // event can never diverge from this list.
        foreach (var type in typeof(IDesktopEvent).Assembly.GetTypes()
                     .Where(t => typeof(IDesktopEvent).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false }))
        {
            // Uses the same snake-casing as Of, so keys built here match keys sent.
            keys.UnionWith(EventProperties.KeysOf(type));
        }

        return keys;
    }
}
