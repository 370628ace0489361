using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using BridaVan.Devices.Drivers;
using BridaVan.Surface;
using BridaVan.Tools;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Base for every iOS <see cref="Capability"/>: narrows the context to <see cref="IosScreen"/>,
/// and provides the button-enum / keycode-parsing shared by several capabilities — see
/// <see cref="IosButtonTapCapability"/> and <see cref="IosKeyTapCapability"/>.
/// </summary>
internal abstract class IosCapability : ScreenCapability<IosScreen>
{
    /// <summary>
    /// The input schema is optional; capabilities passing null expose no input schema here.
    /// </summary>
    protected IosCapability(string name, string description, JsonObject? inputSchema = null)
        : base(name, description, inputSchema)
    {
    }

    /// <summary>JSON array of every <see cref="IosButton"/> name, upper-cased.</summary>
    internal static JsonArray IosButtonsEnum()
        => [.. Enum.GetNames<IosButton>().Select(name => (JsonNode)name.ToUpperInvariant())];

    /// <summary>
    /// Reads the keycode as an unsigned integer, falling back to reading it as a signed one.
    /// </summary>
    internal static ulong GetKeycode(JsonNode node)
    {
        // Values that fit an unsigned 64-bit integer are taken directly.
        if (node.AsValue().TryGetValue<ulong>(out var value))
        {
            return value;
        }

        // Otherwise the value is read as a 32-bit int and cast, so a negative number such as -1
        // wraps to 18446744073709551615; a value that fits neither type makes GetValue throw.
        return (ulong)node.GetValue<int>();
    }
}

/// <summary>Port of <c>IosScreenshotTool</c>.</summary>
internal sealed class IosScreenshotCapability : IosCapability
{
    public IosScreenshotCapability()
        : base(
            name: "screenshot_tool",
            description: "Takes a screenshot of the iOS simulator screen. Use it to check the current state of the device before and after an action.")
    {
        // Marked cacheable because it reads state rather than changing the device.
        IsCacheable = true;
    }

    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var screenshot = await screen.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        return ToolResult.FromTextAndImage("Screenshot was taken.", screenshot);
    }
}

/// <summary>Port of <c>IosTapTool</c>.</summary>
internal sealed partial class IosTapCapability : IosCapability
{
    private const int DefaultRepeatDelayMs = 50;

    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var x = input["x"]!.GetValue<int>();
        var y = input["y"]!.GetValue<int>();
        // Repeat defaults to a single tap and the inter-tap delay to 50 ms when the fields are
        // absent.
        var repeat = input["repeat"]?.GetValue<int>() ?? 1;
        var repeatDelayInMs = input["repeat_delay_in_ms"]?.GetValue<int>() ?? DefaultRepeatDelayMs;

        // Zero is accepted: only negative delays are rejected, despite the message saying
        // positive.
        if (repeatDelayInMs < 0)
        {
            throw new ArgumentException($"Delay between taps must be a positive integer. Got {repeatDelayInMs}.");
        }

        // Repeat must be at least one, so at least one tap is always sent.
        if (repeat < 1)
        {
            throw new ArgumentException($"Number of taps must be a positive integer. Got {repeat}.");
        }

        for (var i = 0; i < repeat; i++)
        {
            // Each tap is followed by the delay, including the last, so repeat=3 with 50 ms takes
            // at least 150 ms of waiting.
            await screen.TapAsync(x, y, cancellationToken).ConfigureAwait(false);
            await System.Threading.Tasks.Task.Delay(repeatDelayInMs, cancellationToken).ConfigureAwait(false);
        }

        return $"Tapped at ({x}, {y})";
    }
}

/// <summary>Port of <c>IosSwipeTool</c>.</summary>
internal sealed partial class IosSwipeCapability : IosCapability
{
    private const int DefaultDurationMs = 1000;

    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var x1 = input["x1"]!.GetValue<int>();
        var y1 = input["y1"]!.GetValue<int>();
        var x2 = input["x2"]!.GetValue<int>();
        var y2 = input["y2"]!.GetValue<int>();
        // Duration defaults to 1000 ms when absent and is passed on without a range check.
        var durationMs = input["duration"]?.GetValue<int>() ?? DefaultDurationMs;

        await screen.SwipeAsync(x1, y1, x2, y2, durationMs, cancellationToken).ConfigureAwait(false);

        return $"Swiped from ({x1}, {y1}) to ({x2}, {y2})";
    }
}

/// <summary>Port of <c>IosTypeTool</c>.</summary>
internal sealed partial class IosTypeCapability : IosCapability
{
    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var text = input["text"]!.GetValue<string>();
        await screen.TypeAsync(text, cancellationToken).ConfigureAwait(false);
        return $"Typed: {text}";
    }
}

/// <summary>Port of <c>IosButtonTapTool</c>.</summary>
internal sealed partial class IosButtonTapCapability : IosCapability
{
    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var buttonName = input["button"]!.GetValue<string>();
        // Unknown names fail before any device call, so nothing is pressed on bad input.
        if (!TryParseButton(buttonName, out var button))
        {
            throw new ArgumentException($"Unknown iOS button '{buttonName}'.");
        }

        await screen.ButtonTapAsync(button, cancellationToken).ConfigureAwait(false);

        return $"Pressed button: {buttonName}";
    }

    // Underscores are ignored and the comparison is case-insensitive.
    private static bool TryParseButton(string name, out IosButton button)
    {
        // Removing underscores lets names like HOME_BUTTON match a HomeButton member, since the
        // comparison below ignores case; this also accepts the upper-cased names produced by
        // IosButtonsEnum.
        var compactName = name.Replace("_", "", StringComparison.Ordinal);
        // Members are wrapped as nullable so FirstOrDefault yields null on no match, instead of
        // the enum's default value, which is itself a valid button.
        var match = Enum.GetValues<IosButton>()
            .Where(candidate => string.Equals(candidate.ToString(), compactName, StringComparison.OrdinalIgnoreCase))
            .Select(candidate => (IosButton?)candidate)
            .FirstOrDefault();

        if (match is { } found)
        {
            button = found;
            return true;
        }

        // On failure the out value is the enum default and must not be used; callers rely on the
        // return value.
        button = default;
        return false;
    }
}

/// <summary>Port of <c>IosKeyTapTool</c>.</summary>
internal sealed partial class IosKeyTapCapability : IosCapability
{
    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var keycode = GetKeycode(input["keycode"]!);
        await screen.KeyTapAsync(keycode, cancellationToken).ConfigureAwait(false);
        return $"Tapped key {keycode}";
    }
}

/// <summary>Port of <c>IosKeySequenceTool</c>.</summary>
internal sealed partial class IosKeySequenceCapability : IosCapability
{
    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        // Every element goes through GetKeycode, so a single unreadable or null entry fails the
        // whole sequence before any key is sent.
        var keycodes = input["keycodes"]!.AsArray().Select(node => GetKeycode(node!)).ToList();

        await screen.KeySequenceAsync(keycodes, cancellationToken).ConfigureAwait(false);

        // The reply lists keycodes as parsed, so a wrapped negative shows as its unsigned value.
        return $"Tapped key sequence [{string.Join(", ", keycodes)}]";
    }
}

/// <summary>Port of <c>IosViewDescriptionTool</c>.</summary>
internal sealed class IosViewDescriptionCapability : IosCapability
{
    public IosViewDescriptionCapability()
        : base(
            name: "view_description_tool",
            description: "Returns the accessibility hierarchy of the current iOS screen as JSON. Use it to inspect the current view's elements, labels, and frames when a screenshot alone is ambiguous.")
    {
        // Cacheable because the hierarchy is only read, not changed.
        IsCacheable = true;
    }

    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
        => await screen.GetAccessibilityDescriptionAsync(cancellationToken).ConfigureAwait(false);
}

/// <summary>Port of <c>IosScreenSizeTool</c>.</summary>
internal sealed class IosScreenSizeCapability : IosCapability
{
    public IosScreenSizeCapability()
        : base(
            name: "screen_size_tool",
            description: "Returns the iOS simulator's screen size in pixels as (width, height).")
    {
        // Cacheable since the screen size is only read.
        IsCacheable = true;
    }

    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var (width, height) = await screen.GetScreenSizeAsync(cancellationToken).ConfigureAwait(false);
        return $"({width}, {height})";
    }
}

/// <summary>Port of <c>IosOpenUrlTool</c>.</summary>
internal sealed partial class IosOpenUrlCapability : IosCapability
{
    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var url = input["url"]!.GetValue<string>();
        await screen.OpenUrlAsync(url, cancellationToken).ConfigureAwait(false);
        return $"Opened URL: {url}";
    }
}

/// <summary>Port of <c>IosLaunchAppTool</c>.</summary>
internal sealed partial class IosLaunchAppCapability : IosCapability
{
    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var bundleId = input["bundle_id"]!.GetValue<string>();
        // Null is passed for the second argument, so apps are launched with no extra launch data
        // from this tool.
        await screen.LaunchAppAsync(bundleId, null, cancellationToken).ConfigureAwait(false);
        return $"Launched app: {bundleId}";
    }
}

/// <summary>Port of <c>IosTerminateAppTool</c>.</summary>
internal sealed partial class IosTerminateAppCapability : IosCapability
{
    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var bundleId = input["bundle_id"]!.GetValue<string>();
        await screen.TerminateAppAsync(bundleId, cancellationToken).ConfigureAwait(false);
        return $"Terminated app: {bundleId}";
    }
}

/// <summary>Port of <c>IosListAppsTool</c>.</summary>
internal sealed class IosListAppsCapability : IosCapability
{
    public IosListAppsCapability()
        : base(
            name: "list_apps_tool",
            description: "Lists the apps installed on the iOS simulator with their bundle ids and whether they are currently running.")
    {
        IsCacheable = true;
    }

    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        var apps = await screen.ListAppsAsync(cancellationToken).ConfigureAwait(false);
        // One line per app; ", running" is appended only for running apps, and an empty list gives
        // an empty string.
        return string.Join("\n", apps.Select(app => $"{app.BundleId} ({app.Name}, {app.InstallType}{(app.Running ? ", running" : "")})"));
    }
}

/// <summary>Port of <c>IosSetLocationTool</c>.</summary>
internal sealed partial class IosSetLocationCapability : IosCapability
{
    protected override async System.Threading.Tasks.ValueTask<ToolResult> InvokeAsync(IosScreen screen, JsonObject input, System.Threading.CancellationToken cancellationToken)
    {
        // Coordinates are forwarded without range checks on latitude or longitude.
        var latitude = input["latitude"]!.GetValue<double>();
        var longitude = input["longitude"]!.GetValue<double>();
        await screen.SetLocationAsync(latitude, longitude, cancellationToken).ConfigureAwait(false);
        return $"Set location to ({latitude}, {longitude})";
    }
}

/// <summary>The default iOS capability set: screen and app actions plus the exception tool.</summary>
internal static class IosCapabilities
{
    /// <summary>
    /// A new list of fresh capability instances is built on every call. The exception tool needs no
    /// screen, so it is wrapped as screenless for the iOS surface.
    /// </summary>
    public static IReadOnlyList<Capability> Default() =>
    [
        new IosScreenshotCapability(),
        new IosTapCapability(),
        new IosTypeCapability(),
        new IosSwipeCapability(),
        new IosButtonTapCapability(),
        new IosKeyTapCapability(),
        new IosKeySequenceCapability(),
        new IosViewDescriptionCapability(),
        new IosScreenSizeCapability(),
        new IosOpenUrlCapability(),
        new IosLaunchAppCapability(),
        new IosTerminateAppCapability(),
        new IosListAppsCapability(),
        new ScreenlessCapability<IosScreen>("exception_tool", static () => new BridaVan.Tools.Computer.ExceptionTool()),
    ];
}
