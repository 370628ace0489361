using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Run;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Services;
using BridaVan.Surface;
using BridaVan.Tools.Computer;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The one place that turns a connected target's own voice into the <see cref="DeviceFacts">account</see>
/// the agent is briefed with.
/// </summary>
/// <remarks>
/// <para>
/// The reads run once per device, against a device that is <b>already connected</b>. A device that does
/// not answer simply contributes no account of itself — it never fails the run.
/// </para>
/// </remarks>
public static partial class DeviceFactsReader
{
    /// <summary>
    /// One command for the facts a surface device has to be asked about. <c>getprop</c> answers for
    /// what the Android framework reports; <c>wm size</c> for what the panel currently is.
    /// </summary>
    internal const string AndroidFactsCommand =
        "getprop ro.product.manufacturer; "
        + "getprop ro.product.model; "
        + "getprop ro.build.version.release; "
        + "getprop ro.build.characteristics; "
        + "wm size";

    /// <summary>
    /// These indices must follow the order of the getprop calls in AndroidFactsCommand. Reordering
    /// the command without updating them shifts every field by one.
    /// </summary>
    private const int ManufacturerLine = 0;
    private const int ModelLine = 1;
    private const int ReleaseLine = 2;
    private const int CharacteristicsLine = 3;

    /// <summary>
    /// This is compared ignoring case, so "Unknown" and "UNKNOWN" are also dropped.
    /// </summary>
    private const string UnknownManufacturer = "unknown";

    /// <summary>
    /// The longest a device's own name of itself is allowed to be when it is written into a brief.
    /// </summary>
    /// <remarks>
    /// This is a <b>defence</b>, not a convenience: the customer controls what an Android device's
    /// <c>ro.product.model</c> is and what an iOS simulator is called, and what they choose must never
    /// become an unbounded (or instruction line-shaped) brief.
    /// </remarks>
    private const int MaxReportedTextLength = 80;

    private const string AutomotiveCharacteristic = "automotive";
    private const string TabletCharacteristic = "tablet";
    private const string IpadModel = "iPad";

    /// <summary>
    /// This caps how long the pattern may spend on device output. Exceeding it throws a
    /// RegexMatchTimeoutException from the match.
    /// </summary>
    private const int RegexTimeoutMs = 100;

    /// <summary>How long one device may take to answer before the run goes on without it.</summary>
    internal static readonly TimeSpan DefaultReadTimeout = TimeSpan.FromSeconds(10);

    private static readonly string[] AppleModelPrefixes = ["iPhone", "iPad"];

    /// <summary>Reads what each device of a <paramref name="connection">connected device profile</paramref> is, in parallel.</summary>
    public static Task<Result> ReadAsync(DeviceConnection connection, CancellationToken cancellationToken)
        => ReadAsync(
            Readers(connection.Profile, connection.Members, [.. connection.Drivers.Select(static driver => driver.Targets)]),
            DefaultReadTimeout,
            cancellationToken);

    /// <remarks>
    /// Who is listened to is the profile itself when it is a single device, and otherwise the
    /// connection's <paramref name="members"/>, paired with the drivers' targets by position. A device
    /// without a driver, or whose targets no reader knows, is left out rather than guessed at.
    /// </remarks>
    internal static IEnumerable<(DeviceProfile Device, Func<CancellationToken, Task<DeviceFacts>> Read)> Readers(
        Profile profile,
        IReadOnlyList<DeviceProfile> members,
        IReadOnlyList<IReadOnlyList<ITarget>> targets)
    {
        // A single-device profile is read as itself, and members are ignored even when they are
        // present.
        IReadOnlyList<DeviceProfile> devices = profile is DeviceProfile device ? [device] : members;

        // Devices and driver targets are paired by index. Whichever list is longer has its extra
        // entries dropped, so no device is read through another device's driver.
        for (var i = 0; i < Math.Min(devices.Count, targets.Count); i++)
        {
            // Companion runs on the client, not on the device: asking the device about the client
            // would brief the agent with a property of the wrong machine.
            if (devices[i].Client is CompanionClientSpec)
            {
                // The device is skipped entirely. It gets neither facts nor a notice.
                continue;
            }

            // The first target a reader is known for wins. Later targets of the same driver are
            // never asked. Select is lazy, so ReadOf stops at that first match.
            var read = targets[i].Select(ReadOf).FirstOrDefault(static read => read is not null);
            if (read is not null)
            {
                yield return (devices[i], read);
            }
        }
    }

    /// <summary>The driver that knows this target's device and how to ask it, or nothing to ask of it.</summary>
    private static Func<CancellationToken, Task<DeviceFacts>>? ReadOf(ITarget target) => target switch
    {
        Devices.Drivers.AgentOS.ComputerTarget computer => ct => ReadComputerAsync(computer.ListDisplaysAsync, ct),
        Devices.Drivers.Adb.AndroidTarget android => ct => ReadAndroidAsync(android.ShellAsync, ct),
        Devices.Drivers.Idb.IosTarget ios => ct => ReadIosAsync(ios.GetTargetInfoAsync, ct),
        _ => null,
    };

    /// <summary>One device's own reading: what it is, and the notice to write into the brief when nothing about it could be read.</summary>
    private sealed record DeviceRead(DeviceProfile Device, DeviceFacts? Facts, string? Notice);

    /// <remarks>
    /// Each device gets <b>its own</b> budget rather than the run one: a slow device would otherwise spend
    /// the time the others needed. Failing this budget and failing with an error the boundary tolerates
    /// are the <b>same outcome</b>: the device has no facts, and a notice says why.
    /// </remarks>
    internal static async Task<Result> ReadAsync(
        IEnumerable<(DeviceProfile Device, Func<CancellationToken, Task<DeviceFacts>> Read)> readers,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Every device is read at once. ReadOneAsync turns tolerated failures into notices, so one
        // silent device does not fault WhenAll. The results come back in reader order.
        var reads = await Task.WhenAll(readers.Select(reader =>
            ReadOneAsync(reader.Device, reader.Read, timeout, cancellationToken))).ConfigureAwait(false);

        // Device Ids must be distinct, because ToDictionary throws on a duplicate key. A device
        // that yielded no facts gets no entry at all rather than a null.
        var facts = reads
            .Where(read => read.Facts is not null)
            .ToDictionary(read => read.Device.Id, read => read.Facts!, StringComparer.Ordinal);

        // Notices keep reader order, and successful reads add none.
        return new Result(facts, [.. reads.Select(read => read.Notice).OfType<string>()]);
    }

    private static async Task<DeviceRead> ReadOneAsync(
        DeviceProfile device,
        Func<CancellationToken, Task<DeviceFacts>> read,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The linked source stops the read when the caller cancels or when this device's own
        // budget runs out, whichever comes first. Disposing it ends the pending CancelAfter timer.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);

        try
        {
            return new DeviceRead(device, await read(limit.Token).ConfigureAwait(false), null);
        }
        catch (Exception exception) when (
            !cancellationToken.IsCancellationRequested
            && (limit.IsCancellationRequested || Boundary.Tolerates(exception)))
        {
            // The reason is chosen by whether this device's budget ran out, not by the exception
            // type. A timeout may surface as any exception the driver throws once its token is
            // cancelled. With the 10-second default the notice reads "within 10 seconds".
            var reason = limit.IsCancellationRequested
                ? $"it did not answer within {timeout.TotalSeconds:0} seconds"
                : exception.Message;

            return new DeviceRead(device, null, NoticeFor(device, reason));
        }
    }

    /// <remarks>
    /// The notice tells the agent that the device exists and why nothing about what it is could be read.
    /// </remarks>
    private static string NoticeFor(DeviceProfile device, string reason) =>
        $"Could not read what the device '{device.Name}' is ({reason}). "
        + "The agent runs without its operating system, model and displays.";

    /// <summary>
    /// What a desktop (or any computer with a screen) is: the displays it has, and nothing that is not a
    /// property of it.
    /// </summary>
    /// <remarks>
    /// There is no one name to read for a desktop — it is whatever machine the agent happens to drive —
    /// so it goes unnamed rather than being given a label that would only ever be the driver's own.
    /// </remarks>
    internal static async Task<DeviceFacts> ReadComputerAsync(
        Func<CancellationToken, Task<IReadOnlyList<DisplayInfo>>> listDisplays,
        CancellationToken cancellationToken)
    {
        var displays = await listDisplays(cancellationToken).ConfigureAwait(false);

        return new DeviceFacts
        {
            Displays = [.. displays.Select(d => new DisplayFact(d.Id, Blank(d.Name), d.Width, d.Height))],
        };
    }

    /// <summary>
    /// What an Android surface is, from what its own framework reports.
    /// </summary>
    internal static async Task<DeviceFacts> ReadAndroidAsync(
        Func<string, CancellationToken, Task<string>> shell,
        CancellationToken cancellationToken)
    {
        return ParseAndroid(await shell(AndroidFactsCommand, cancellationToken).ConfigureAwait(false));
    }

    internal static DeviceFacts ParseAndroid(string output)
    {
        // ReplaceLineEndings lets "\r\n" from a shell split the same as "\n". A getprop with no
        // value prints an empty line, which keeps the later indices aligned; Blank then turns it
        // into null.
        var lines = output.ReplaceLineEndings("\n").Split('\n').Select(l => l.Trim()).ToList();

        // Output cut short yields null for the missing lines instead of an index error.
        string? Line(int index) => index < lines.Count ? Blank(lines[index]) : null;

        // The screen is matched across the whole output rather than at a fixed line, because wm
        // size may print one line or two.
        var screen = AndroidScreen(output);

        var release = Line(ReleaseLine);

        return new DeviceFacts
        {
            Os = Platform.Android,
            OsName = release is null ? null : $"Android {release}",
            Model = AndroidModel(Line(ManufacturerLine), Line(ModelLine)),
            Screen = screen,
            DeviceClass = AndroidDeviceClass(Line(CharacteristicsLine)),
        };
    }

    /// <summary>
    /// <c>ro.product.model</c> alone may miss which <b>maker</b> the hardware is. The manufacturer is put
    /// in front of it, <b>capitalised as a title</b>, unless it is unknown or the model already starts with it.
    /// </summary>
    private static string? AndroidModel(string? manufacturer, string? model)
    {
        if (model is null)
        {
            return null;
        }

        // Both the unknown check and the prefix check ignore case. Manufacturer "Google" with
        // model "google Pixel 7" is returned unchanged.
        if (manufacturer is null
            || manufacturer.Equals(UnknownManufacturer, StringComparison.OrdinalIgnoreCase)
            || model.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase))
        {
            return model;
        }

        // For manufacturer "google" and model "Pixel 7", the result is "Google Pixel 7".
        // ToTitleCase leaves an all-capitals word as it is, so "HTC" stays "HTC".
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(manufacturer) + " " + model;
    }

    /// <summary>
    /// A size that was <b>overridden</b> is the one the agent has to work against — it is the screen it is
    /// driving right now — so it wins over the panel's physical size.
    /// </summary>
    private static ScreenSize? AndroidScreen(string output)
    {
        var sizes = WmSize().Matches(output);
        if (sizes.Count == 0)
        {
            return null;
        }

        // For "Physical size: 1080x2400" followed by "Override size: 720x1600", the result is
        // 720x1600. With no override line, the first match is used.
        var size = sizes.FirstOrDefault(match => match.Groups["kind"].Value is "Override") ?? sizes[0];

        return new ScreenSize(
            int.Parse(size.Groups["width"].Value, CultureInfo.InvariantCulture),
            int.Parse(size.Groups["height"].Value, CultureInfo.InvariantCulture));
    }

    private static DeviceClass? AndroidDeviceClass(string? characteristics)
    {
        // A missing characteristics line splits into a single empty entry, which matches nothing
        // and so gives no device class.
        var features = (characteristics ?? "").Split(',', StringSplitOptions.TrimEntries);

        // Automotive is checked first: a head unit may report "tablet" as well.
        if (features.Contains(AutomotiveCharacteristic, StringComparer.OrdinalIgnoreCase))
        {
            return DeviceClass.Hmi;
        }

        return features.Contains(TabletCharacteristic, StringComparer.OrdinalIgnoreCase)
            ? DeviceClass.Tablet
            : null;
    }

    /// <summary>
    /// What an Apple surface is, from what its own toolchain reports — so an iPad is told from an iPhone
    /// by what the device says of itself.
    /// </summary>
    /// <remarks>
    /// A name that does not start with a known Apple model is shown to the agent as the
    /// <see cref="DeviceFacts.SimulatorName"/> instead of the model.
    /// </remarks>
    internal static async Task<DeviceFacts> ReadIosAsync(
        Func<CancellationToken, Task<global::BridaVan.Tools.Ios.IosTargetInfo>> info,
        CancellationToken cancellationToken)
    {
        var device = await info(cancellationToken).ConfigureAwait(false);
        var name = Blank(device.Name);
        // The prefix check is case-sensitive, so "iPhone 15 Pro" is a model while "iphone test" or
        // "My Sim" becomes the simulator name. A given name is always reported as exactly one of
        // the two, never both.
        var model = name is not null && AppleModelPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal)) ? name : null;

        return new DeviceFacts
        {
            Os = Platform.Ios,
            OsName = Blank(device.OsVersion),
            Model = model,
            SimulatorName = model is null ? name : null,
            Screen = device.ScreenWidth > 0 && device.ScreenHeight > 0
                ? new ScreenSize(device.ScreenWidth, device.ScreenHeight)
                : null,

            DeviceClass = model?.Contains(IpadModel, StringComparison.OrdinalIgnoreCase) is true
                ? DeviceClass.Tablet
                : null,
        };
    }

    /// <summary>
    /// What a device's own, unverified text is worth as <i>content the model is told</i>: nothing, when it
    /// is blank or carries no text at all.
    /// </summary>
    /// <remarks>
    /// Control characters are what make text <i>shaped like an instruction</i>: a newline is how a model
    /// is taught to treat the next words as its own. They are replaced by spaces, the rest is trimmed,
    /// and the result is held to a length that fits one honest line.
    /// </remarks>
    internal static string? Blank(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Every control character becomes a space, so "Pixel\n7" reads "Pixel 7". A value made
        // only of control characters passes the first check but trims to empty here.
        var text = new string(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        if (text.Length == 0)
        {
            return null;
        }

        // A 100-character name keeps its first 80 characters, loses any trailing spaces, and gains
        // "…". The result is therefore at most 81 characters.
        return text.Length <= MaxReportedTextLength
            ? text
            : text[..MaxReportedTextLength].TrimEnd() + "…";
    }

    /// <summary>
    /// What each connected device profile turned out to be, and the notices for those that said nothing.
    /// </summary>
    public sealed record Result(
        IReadOnlyDictionary<string, DeviceFacts> Facts,
        IReadOnlyList<string> Notices);

    /// <summary>
    /// <c>adb shell wm size</c> reports the panel's physical size, and an override when one is in effect.
    /// A version of <c>wm</c> that words it differently matches nothing, so the screen is reported as not
    /// known rather than as the wrong size.
    /// </summary>
    [GeneratedRegex(@"(?<kind>Physical|Override) size:\s*(?<width>\d+)x(?<height>\d+)", RegexOptions.None, RegexTimeoutMs)]
    private static partial Regex WmSize();
}
