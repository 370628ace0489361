using System.Globalization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Run;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Tools.Android;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Ios;

namespace BridaVan.Agent.Surface;

/// <summary>
///     Asks a runner about the device it is attached to, without a session:
///     its operating system and version, its model and its displays.
///     <para>
///         What could not be read is reported in the result's notices rather than failing the read.
///     </para>
/// </summary>
public static partial class DeviceFactsReader
{
    /// <summary>
    ///     How long a device is given to answer before the report continues without it.
    ///     <para>
    ///         A report is an inventory, so what could not be read is reported rather than blocked on.
    ///     </para>
    /// </summary>
    internal static readonly TimeSpan DefaultReadTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The getprop answers come back one per line, in this order. The line constants below depend
    /// on that order, so reordering the command means renumbering them. The wm size output is found
    /// by a pattern instead of by line.
    /// </summary>
    internal const string AndroidFactsCommand =
        @"getprop ro.product.manufacturer; getprop ro.product.model; getprop ro.build.version.release; getprop ro.build.characteristics; wm size";

    private const int ManufacturerLine = 0;
    private const int ModelLine = 1;
    private const int ReleaseLine = 2;
    private const int CharacteristicsLine = 3;
    private const string UnknownManufacturer = "unknown";
    private const int MaxReportedTextLength = 80;
    private const string AutomotiveCharacteristic = "automotive";
    private const string TabletCharacteristic = "tablet";
    private const string IpadModel = "iPad";
    private const int RegexTimeoutMs = 100;

    private static readonly string[] AppleModelPrefixes = ["iPhone", "iPad"];

    /// <summary>
    ///     What is known about the device ― or about every computer ― the runner attaches.
    ///     <para>
    ///         A device that cannot be reached, or that cannot say what it is, is left out of <see cref="Facts" />
    ///         rather than failing the read, and is named in <see cref="Notices" />.
    ///     </para>
    /// </summary>
    public sealed record Result(
        IReadOnlyDictionary<string, DeviceFacts> Facts,
        IReadOnlyList<string> Notices);

    /// <summary>
    ///     Asks each of <paramref name="members" /> for its OS, model and displays, at the <paramref name="surface" />
    ///     it is attached behind.
    ///     <para>
    ///         Members whose client is a companion are not read.
    ///     </para>
    /// </summary>
    public static Task<Result> ReadAsync(
        Profile profile,
        IReadOnlyList<DeviceProfile> members,
        RunnerSurface surface,
        CancellationToken cancellationToken)
        => ReadAsync(profile, members, surface, DefaultReadTimeout, cancellationToken);

    /// <summary>
    ///     <see cref="ReadAsync(Profile, IReadOnlyList{DeviceProfile}, RunnerSurface, CancellationToken)" />
    ///     with the timeout given explicitly, so how long a device is waited on is a property of the call
    ///     rather than of the process.
    /// </summary>
    internal static async Task<Result> ReadAsync(
        Profile profile,
        IReadOnlyList<DeviceProfile> members,
        RunnerSurface surface,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        IEnumerable<(DeviceProfile Device, Func<CancellationToken, Task<DeviceFacts>>? Read)> readers =
            Readers(profile, members, surface);

        // Every device is read at once, and each gets its own deadline, so one slow device does
        // not use up another's time. The null-forgiving operator holds because Readers only yields
        // pairs that have a read.
        DeviceRead[] reads = await Task.WhenAll(readers.Select(r => ReadOneAsync(r.Device, r.Read!, timeout, cancellationToken)))
            .ConfigureAwait(false);
        // A device that failed has no facts and is left out here. Its notice is kept below. Two
        // members with the same Id would make ToDictionary throw, so Ids must be unique across the
        // members read.
        Dictionary<string, DeviceFacts> facts = reads
            .Where(r => r.Facts is not null)
            .ToDictionary(r => r.Device.Id, r => r.Facts!, StringComparer.Ordinal);
        List<string> notices = [];
        notices.AddRange(reads.Select(r => r.Notice).OfType<string>());

        // Notices follow the order of the members, because Task.WhenAll keeps the order of its
        // inputs.
        return new Result(facts, [.. notices]);
    }

    private static IEnumerable<(DeviceProfile Device, Func<CancellationToken, Task<DeviceFacts>>? Read)> Readers(
        Profile profile,
        IReadOnlyList<DeviceProfile> members,
        RunnerSurface surface)
    {
        if (surface is MultiComputerRunnerSurface multi)
        {
            return ComputerReaders(members, multi);
        }

        // A profile that is itself a device wins over the member list. With neither, or with a
        // companion client, nothing is read and the result is empty.
        DeviceProfile? device = profile as DeviceProfile ?? members.FirstOrDefault();
        var read = device is not null && device.Client is not CompanionClientSpec
            ? SingleRead(surface)
            : null;
        return read is null ? [] : [(device!, read)];
    }

    private static IEnumerable<(DeviceProfile Device, Func<CancellationToken, Task<DeviceFacts>>? Read)> ComputerReaders(
        IReadOnlyList<DeviceProfile> members,
        MultiComputerRunnerSurface multi)
    {
        // Members and drivers are paired by position. Whichever list is longer has its extra
        // entries ignored, and no notice is written for them.
        for (var i = 0; i < Math.Min(members.Count, multi.Drivers.Count); i++)
        {
            if (members[i].Client is CompanionClientSpec)
            {
                continue;
            }

            var layer = multi.Drivers[i].DeviceLayer;
            if (layer is not null)
            {
                yield return (members[i], ct => ReadComputerAsync(layer, ct));
            }
        }
    }

    /// <summary>
    /// A surface of any other kind has no reader, and the device is skipped without a notice.
    /// </summary>
    private static Func<CancellationToken, Task<DeviceFacts>>? SingleRead(RunnerSurface surface)
        => surface switch
        {
            DesktopRunnerSurface desktop => ct => ReadComputerAsync(desktop.DeviceLayer, ct),
            AndroidRunnerSurface android => ct => ReadAndroidAsync(android.DeviceLayer, ct),
            IosRunnerSurface ios => ct => ReadIosAsync(ios.DeviceLayer, ct),
            _ => null
        };

    private static async Task<DeviceRead> ReadOneAsync(
        DeviceProfile device,
        Func<CancellationToken, Task<DeviceFacts>> read,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline is linked to the caller's token, so either one stops the read. The filter
        // below uses the caller's token on its own to tell them apart.
        limit.CancelAfter(timeout);
        try
        {
            return new DeviceRead(device, await read(limit.Token).ConfigureAwait(false), null);
        }
        catch (Exception e) when (!cancellationToken.IsCancellationRequested &&
                                  (limit.IsCancellationRequested || Boundary.Tolerates(e)))
        {
            // The deadline would otherwise be missing from the sentence entirely, so it is said when it is why.
            var reason = limit.IsCancellationRequested
                ? $"it did not answer within {timeout.TotalSeconds:0} seconds"
                : e.Message;
            return new DeviceRead(device, null, NoticeFor(device, reason));
        }
    }

    private static string NoticeFor(DeviceProfile device, string reason) =>
        $"Could not read what the device '{device.Name}' is ({reason}). " +
        "The agent runs without its operating system, model and displays.";

    internal static async Task<DeviceFacts> ReadComputerAsync(IAgentOs layer, CancellationToken cancellationToken)
    {
        // Displays are copied as the layer lists them. Only the display name passes through Blank,
        // and sizes are not checked.
        IReadOnlyList<DisplayInfo> displays = await layer.ListDisplaysAsync(cancellationToken).ConfigureAwait(false);
        return new DeviceFacts
        {
            Displays = [.. displays.Select(d =>
                new DisplayFact(d.Id, Blank(d.Name), d.Width, d.Height))]
        };
    }

    internal static async Task<DeviceFacts> ReadAndroidAsync(IAndroidAgentOs layer, CancellationToken cancellationToken) =>
        ParseAndroid(await layer.ShellAsync(AndroidFactsCommand, cancellationToken).ConfigureAwait(false));

    internal static DeviceFacts ParseAndroid(string output)
    {
        List<string> lines = output.ReplaceLineEndings("\n").Split('\n').Select(l => l.Trim()).ToList();
        // Output with fewer lines than expected gives null for the missing facts instead of
        // throwing.
        string? Line(int index) => index < lines.Count ? Blank(lines[index]) : null;

        var release = Line(ReleaseLine);
        return new DeviceFacts
        {
            Os = Platform.Android,
            OsName = release is null ? null : $"Android {release}",
            Model = AndroidModel(Line(ManufacturerLine), Line(ModelLine)),
            Screen = AndroidScreen(output),
            DeviceClass = AndroidDeviceClass(Line(CharacteristicsLine))
        };
    }

    /// <summary>
    ///     Puts the manufacturer, title-cased, in front of `ro.product.model`, unless the manufacturer is
    ///     unknown or the model already starts with it.
    /// </summary>
    private static string? AndroidModel(string? manufacturer, string? model)
    {
        if (model is null)
        {
            return null;
        }

        if (manufacturer is null || manufacturer.Equals(UnknownManufacturer, StringComparison.OrdinalIgnoreCase) ||
            model.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase))
        {
            return model;
        }

        // For example, manufacturer "samsung" and model "SM-G991B" give "Samsung SM-G991B".
        // Manufacturer "Google" with model "Google Pixel 7" stays "Google Pixel 7", because the
        // prefix check ignores case.
        return $"{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(manufacturer)} {model}";
    }

    /// <summary>
    ///     <c>wm size</c> names two sizes on a device whose size is overridden: the display's
    ///     real one and the one apps are shown. The override is what the agent drove, so it is preferred.
    /// </summary>
    private static ScreenSize? AndroidScreen(string output)
    {
        MatchCollection matches = WmSize().Matches(output);
        if (matches.Count == 0)
        {
            return null;
        }

        // Without an override line, the first match is used, which is normally the physical size.
        Match? size = matches.FirstOrDefault(m => m.Groups["kind"].Value == "Override") ?? matches[0];
        return new ScreenSize(
            int.Parse(size.Groups["width"].Value, CultureInfo.InvariantCulture),
            int.Parse(size.Groups["height"].Value, CultureInfo.InvariantCulture));
    }

    private static DeviceClass? AndroidDeviceClass(string? characteristics)
    {
        // A missing characteristics line splits into one empty value, so it matches nothing and
        // gives no class.
        var values = (characteristics ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
        // Automotive is checked first, so a device listing both "tablet" and "automotive" is
        // reported as automotive.
        if (values.Contains(AutomotiveCharacteristic, StringComparer.OrdinalIgnoreCase))
        {
            return DeviceClass.Automotive;
        }

        return values.Contains(TabletCharacteristic, StringComparer.OrdinalIgnoreCase) ? DeviceClass.Tablet : null;
    }

    // A target name that starts with a known Apple model prefix is taken as the model; an iPad is a tablet.
    internal static async Task<DeviceFacts> ReadIosAsync(IIosAgentOs layer, CancellationToken cancellationToken)
    {
        IosTargetInfo target = await layer.GetTargetInfoAsync(cancellationToken).ConfigureAwait(false);
        var version = Blank(target.OsVersion);
        var name = Blank(target.Name);

        // The prefix check is case-sensitive, so a name like "iphone sim" is not taken as a model
        // and is reported as the simulator name instead.
        var model = name is not null && AppleModelPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal))
            ? name
            : null;
        return new DeviceFacts
        {
            Os = Platform.Ios,
            OsName = version,
            Model = model,
            // A model answer is the marketing name; without one the simulator name stands in for it.
            SimulatorName = model is null ? name : null,
            Screen = target.ScreenWidth > 0 && target.ScreenHeight > 0
                ? new ScreenSize(target.ScreenWidth, target.ScreenHeight)
                : null,
            DeviceClass = model?.Contains(IpadModel, StringComparison.OrdinalIgnoreCase) == true
                ? DeviceClass.Tablet
                : null
        };
    }

    internal static string? Blank(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The facts go into a text report in which device names are prose. One name carrying a line break
        // is enough to break the report's layout, so control characters are read as spaces, and the whole
        // thing is bounded so a runner-supplied string cannot turn a line into a screenful.
        var joined = new string(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // A value made only of control characters and spaces becomes empty after the mapping and
        // is treated as absent.
        if (joined.Length == 0)
        {
            return null;
        }

        // A text longer than 80 characters keeps its first 80, trims trailing spaces and gains an
        // ellipsis. A 100-character name therefore becomes at most 81 characters.
        return joined.Length <= MaxReportedTextLength
            ? joined
            : joined[..MaxReportedTextLength].TrimEnd() + "…";
    }

    /// <summary>
    /// The match timeout bounds the time spent on device output. A timeout raises an exception
    /// inside the read, which is handled like any other failure of that device.
    /// </summary>
    [GeneratedRegex(@"(?<kind>Physical|Override) size:\s*(?<width>\d+)x(?<height>\d+)", RegexOptions.None, matchTimeoutMilliseconds: RegexTimeoutMs)]
    private static partial Regex WmSize();

    private sealed record DeviceRead(DeviceProfile Device, DeviceFacts? Facts, string? Notice);
}
