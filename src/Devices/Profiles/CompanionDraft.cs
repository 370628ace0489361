using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Profiles;

// A companion client's draft. Its settings are the companion's own - host, port, camera label, resolutions, region.
// It edits a companion client in place, and builds from what it started from.
internal static class CompanionDraft
{
    public const string Model = "model";
    public const string CompanionHost = "companion_host";
    public const string CompanionPort = "companion_port";
    public const string CaptureLabel = "capture_label";
    public const string CaptureWidth = "capture_width";
    public const string CaptureHeight = "capture_height";
    public const string ViewportWidth = "viewport_width";
    public const string ViewportHeight = "viewport_height";
    public const string XMin = "xmin";
    public const string YMin = "ymin";
    public const string XMax = "xmax";
    public const string YMax = "ymax";

    public static IReadOnlyList<string> Names { get; } =
        [
            Model,
            ViewportWidth,
            ViewportHeight,
            CompanionHost,
            CompanionPort,
            CaptureLabel,
            CaptureWidth,
            CaptureHeight,
            XMin,
            XMax,
            YMin,
            YMax
        ];

    // The fallback used when no stored companion client is at hand. The label is the default capture camera's.
    private static readonly CompanionClientSpec New = new()
    {
        Model = "iphone-16",
        CaptureLabel = "USB Video: USB Video"
    };

    /// <summary>
    /// Unknown setting names are refused before any value is read, so a misspelt name fails the
    /// whole draft instead of being ignored.
    /// </summary>
    public static ProfileBuildResult Build(DeviceIdentity identity, IReadOnlyDictionary<string, string> values)
    {
        var settings = new DraftSettings(values, DeviceDraftKind.CompanionDevice, Names);
        if (settings.Error is { } unrecognized)
        {
            return ProfileBuildResult.Fail(unrecognized);
        }

        try
        {
            // A stored device whose client is not a companion client starts from the fallback. The
            // connect timeout always comes from the identity, never from the draft.
            var spec = Spec(settings, identity.StoredDevice?.Client as CompanionClientSpec ?? New) with
            {
                ConnectTimeoutMs = identity.ConnectTimeoutMs
            };
            return DeviceDrafts.Companion(identity, spec);
        }
        catch (FormatException exception)
        {
            return ProfileBuildResult.Fail(exception.Message);
        }
    }

    // The client's settings, in the order of Names.
    public static IEnumerable<DeviceSetting> SettingsOf(CompanionClientSpec spec) =>
        [
            new DeviceSetting(Model, spec.Model),
            new DeviceSetting(ViewportWidth, Number(spec.ScreenResolution.Width)),
            new DeviceSetting(ViewportHeight, Number(spec.ScreenResolution.Height)),
            new DeviceSetting(CompanionHost, spec.CompanionHost),
            new DeviceSetting(CompanionPort, Number(spec.CompanionPort)),
            new DeviceSetting(CaptureLabel, spec.CaptureLabel),
            new DeviceSetting(CaptureWidth, Number(spec.CaptureResolution.Width)),
            new DeviceSetting(CaptureHeight, Number(spec.CaptureResolution.Height)),
            new DeviceSetting(XMin, Number(spec.ScreenRegion?.XMin)),
            new DeviceSetting(XMax, Number(spec.ScreenRegion?.XMax)),
            new DeviceSetting(YMin, Number(spec.ScreenRegion?.YMin)),
            new DeviceSetting(YMax, Number(spec.ScreenRegion?.YMax))
        ];

    private static CompanionClientSpec Spec(DraftSettings settings, CompanionClientSpec start)
    {
        // A stored model id that is no longer known falls back to the platform's default model, so
        // the change check below compares against that.
        var current = CompanionDeviceModels.Find(start.Model)
            ?? CompanionDeviceModels.FallbackFor(start.Platform);
        var model = ModelOf(settings, current);
        var modelChanged = model.Id != current.Id;

        var capture = new PixelSize(
            settings.Number(CaptureWidth, start.CaptureResolution.Width),
            settings.Number(CaptureHeight, start.CaptureResolution.Height));
        // The viewport follows a newly picked model's own viewport when it has one, and the
        // draft's width and height still override it.
        var screen = (modelChanged ? model.Viewport : null) ?? start.ScreenResolution;
        screen = new PixelSize(
            settings.Number(ViewportWidth, screen.Width),
            settings.Number(ViewportHeight, screen.Height));

        // The default region is a function of the two sizes. An explicit one belongs to a pair of them.
        var followsSizes = modelChanged || capture != start.CaptureResolution ||
                           screen != start.ScreenResolution || start.ScreenRegion == null;
        var region = followsSizes ? CompanionClientSpec.DefaultRegion(capture, screen) : start.ScreenRegion;

        // Starting from the stored client keeps every property the draft does not name, including
        // the connect timeout set after.
        return start with
        {
            Platform = model.Platform,
            Model = model.Id,
            CompanionHost = settings.Text(CompanionHost, start.CompanionHost),
            CompanionPort = settings.Number(CompanionPort, start.CompanionPort),
            CaptureLabel = settings.Text(CaptureLabel, start.CaptureLabel),
            CaptureResolution = capture,
            ScreenResolution = screen,
            ScreenRegion = new PixelRegion(
                settings.Number(XMin, region.XMin),
                settings.Number(YMin, region.YMin),
                settings.Number(XMax, region.XMax),
                settings.Number(YMax, region.YMax))
        };
    }

    // A draft that names no model keeps the current one; one that names an unknown model is refused rather than
    // defaulted.
    private static CompanionDeviceModel ModelOf(DraftSettings settings, CompanionDeviceModel current)
    {
        // Text yields null both when the model is absent and when it is blank, so a blank model
        // also keeps the current one.
        var named = settings.Text(Model, null);
        if (named == null)
        {
            return current;
        }
        var found = CompanionDeviceModels.Find(named);
        if (found == null)
        {
            throw new FormatException(
                $"{Model} is one of {string.Join(", ", CompanionDeviceModels.All.Select(m => m.Id))}, not '{named}'.");
        }
        return found;
    }

    private static string? Number(int? value) => value?.ToString(CultureInfo.InvariantCulture);
}

// A draft's values, read by setting name without regard to case. A setting the draft does not give keeps what is
// stored.
internal sealed class DraftSettings
{
    public DraftSettings(IReadOnlyDictionary<string, string> values, DeviceDraftKind kind, IReadOnlyList<string> names)
    {
        _values = values ?? new Dictionary<string, string>();
        // Names are matched without regard to case, the same way Value reads them.
        var unrecognized = _values.Keys.Where(k => !names.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
        if (unrecognized.Count == 0)
        {
            return;
        }
        Error = names.Count == 0
            ? $"A device of the kind {DeviceDraftKinds.Name(kind)} takes no settings; " +
              $"'{string.Join("', '", unrecognized)}' is none of its fields."
            : $"A device of the kind {DeviceDraftKinds.Name(kind)} takes the settings {string.Join(", ", names)}, " +
              $"not '{string.Join("', '", unrecognized)}'.";
    }

    // Why some of the values name none of the settings, or null when every name is one of them.
    public string? Error { get; }

    public bool Has(string name) => Value(name) != null;

    public string? Text(string name, string? stored)
    {
        var value = Value(name);
        // Absent keeps the stored value; present but blank clears it to null; anything else is
        // trimmed.
        return value == null
            ? stored
            : string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// A required number cannot be cleared: a blank value throws with an empty text in the message.
    /// </summary>
    public int Number(string name, int stored) => Optional(name, stored) ?? throw Malformed(name, "");

    public int? Optional(string name, int? stored)
    {
        var value = Text(name, null);
        // Has is true for a blank value too, so blank reaches the null branch and clears an
        // optional number, while an absent one keeps the stored number.
        if (!Has(name))
        {
            return stored;
        }
        // Only invariant-culture integers parse; "1,024" or "12.5" throws.
        return value == null
            ? null
            : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                ? number
                : throw Malformed(name, value);
    }

    /// <summary>
    /// With duplicate keys differing only in case, the first in enumeration order wins.
    /// </summary>
    private string? Value(string name) =>
        _values.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    private static FormatException Malformed(string name, string value) =>
        new(name + " takes a whole number, not '" + value + "'.");

    private readonly IReadOnlyDictionary<string, string> _values;
}
