using System.Globalization;
using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Operations.Run.Models;

namespace BridaVan.Operations.Run.Services;

/// <summary>
/// Presentation metadata for the tools the chat loop emits. Four pure tables:
///
/// * per tool name: an icon and a verb;
/// * per tool name: a target builder that turns the call's input into the
///   chip's one-line subject;
/// * per tool name: a header tag ("3 windows");
/// * per tool name: a past-tense output body ("Mouse button left was clicked
///   1 times.").
///
/// Unknown tools fall back to the catalog's presentation (icon, name), or to a
/// wrench with the last segment of the tool name; the chip then carries the
/// call's arguments as pills, the body is the raw result text and the header
/// a one-line snippet of it.
/// </summary>
public static class ToolMetadata
{
    private sealed record Meta(string Icon, string Verb);

    private const string KeyboardIcon = "keyboard";
    private const string MouseIcon = "mouse-pointer";
    private const string MonitorIcon = "monitor";

    // Tool names this class names explicitly.
    private const string Screenshot = "computer.screenshot";
    private const string SetActiveDisplay = "computer.set_active_display";
    private const string WindowSelect = "computer.window_select";
    private const string AddWindowAsVirtualDisplay = "computer.add_window_as_virtual_display";
    private const string ListProcessWindows = "system.list_process_windows";
    private const string GetProcessList = "system.get_process_list";

    private static readonly Dictionary<string, Meta> Table = new()
    {
        ["computer.key"] = new("keyboard", "Press"),
        ["computer.key_down"] = new("keyboard", "Hold"),
        ["computer.key_up"] = new("keyboard", "Release"),
        ["computer.type"] = new("keyboard", "Type"),
        ["computer.click"] = new("mouse-pointer", "Click"),
        ["computer.mouse_move"] = new("mouse-pointer", "Move mouse"),
        ["computer.mouse_down"] = new("mouse-pointer", "Mouse down"),
        ["computer.mouse_up"] = new("mouse-pointer", "Mouse up"),
        ["computer.drag"] = new("mouse-pointer", "Drag"),
        ["computer.scroll"] = new("mouse-pointer", "Scroll"),
        ["computer.get_mouse_position"] = new("crosshair", "Get mouse position"),
        ["computer.screenshot"] = new("camera", "Take screenshot"),
        ["computer.set_active_display"] = new("monitor", "Set active display"),
        ["computer.retrieve_active_display"] = new("monitor", "Get active display"),
        ["system.list_displays"] = new("monitor", "List displays"),
        ["computer.connect"] = new("plug", "Connect device"),
        ["computer.disconnect"] = new("unplug", "Disconnect device"),
        ["system.get_system_info"] = new("info", "Get system info"),
        ["computer.window_select"] = new("layers", "Focus window"),
        ["computer.add_window_as_virtual_display"] = new("monitor", "Add window as display"),
        ["system.list_process_windows"] = new("layers", "List windows"),
        ["system.get_process_list"] = new("list", "List processes"),
        ["agent.scratchpad_write"] = new("pencil-line", "Note to scratchpad"),
        ["agent.wait"] = new("timer", "Wait"),
        ["file.write"] = new("file-pen-line", "Write file"),
        ["file.read"] = new("file-text", "Read file"),
        ["file.list"] = new("folder-open", "List files"),
        ["computer.save_screenshot"] = new("camera", "Save screenshot"),
    };

    /// <summary>
    /// Icon, verb and an optional pill for a tool. A mouse_down/mouse_up with a
    /// non-left button grows a pill with the button's name so a "middle" isn't
    /// indistinguishable from a left click.
    /// </summary>
    public static (string Icon, string Verb, string? Target) Resolve(
        string name,
        IReadOnlyDictionary<string, object?> input)
    {
        if (!Table.TryGetValue(name, out var meta))
        {
            return Unlisted(name);
        }
        return (meta.Icon, meta.Verb, MouseButtonPill(name, input));
    }

    private static (string Icon, string Verb, string? Target) Unlisted(string name)
    {
        // Null is checked here although the parameter is non-nullable. Both the catalog lookup and
        // the split are guarded.
        var entry = name is null ? null : ToolCatalog.Find(name);
        if (entry is not null)
        {
            return (entry.Icon, entry.Name, null);
        }
        const string fallbackIcon = "wrench";
        // Split always returns at least one element, so the last segment is "screenshot" for
        // "computer.screenshot". "Run" is used only when the name is null.
        var verb = name?.Split('.').LastOrDefault() ?? "Run";
        return (fallbackIcon, verb, null);
    }

    private static string? MouseButtonPill(string name, IReadOnlyDictionary<string, object?> input)
    {
        if (name != "computer.mouse_down" && name != "computer.mouse_up") return null;
        if (!input.TryGetValue("button", out var button)) return null;
        // A non-string button value or "left" gives no pill, so only a named non-left button is
        // shown.
        return button is string s && s != "left" ? s : null;
    }

    // MARK: - Target builders

    /// <summary>
    /// The chip's one-line subject. "" when no builder is registered.
    /// </summary>
    public static string Target(string name, IReadOnlyDictionary<string, object?> input)
    {
        return Targets.TryGetValue(name, out var build) ? build(input) : "";
    }

    // computer.key of {key:"A", count:2} renders "A ×2"; bare {key:"A"} stays
    // "A".
    private static string KeyCombo(IReadOnlyDictionary<string, object?> input)
    {
        // "key" wins over "keys" when both are present.
        var key = Str(input, "key") ?? Str(input, "keys") ?? "";
        var modifiers = StrList(input, "modifier_keys");
        var count = Int(input, "count");
        var combo = modifiers is { Count: > 0 } ? string.Join("+", modifiers) + "+" + key : key;
        // Int returns "" when count is absent, so a missing count and a count of 1 both render the
        // bare combo. Modifiers join with "+": ["ctrl","shift"] with key "s" gives "ctrl+shift+s".
        return count is "1" or "" ? combo : combo + " ×" + count;
    }

    private static string KeyName(IReadOnlyDictionary<string, object?> input)
    {
        return Str(input, "key") ?? Str(input, "keys") ?? "";
    }

    /// <summary>
    /// With no "text" key the concatenation yields an empty quoted pair, "\"\"".
    /// </summary>
    private static string TypedText(IReadOnlyDictionary<string, object?> input) => "\"" + Str(input, "text") + "\"";

    // "left ×2" on a multi-click, plain "left" on a single click (omits the
    // default count-1).
    private static string ClickTarget(IReadOnlyDictionary<string, object?> input)
    {
            var button = Str(input, "mouse_button") ?? "left";
            var count = Int(input, "number_of_clicks");
            // Clicks {mouse_button:"right", number_of_clicks:3} render "right ×3".
            return count is "1" or "" ? button : button + " ×" + count;
        }

        private static string MouseButton(IReadOnlyDictionary<string, object?> input)
        {
            return Str(input, "mouse_button") ?? "left";
        }

        private static string MousePosition(IReadOnlyDictionary<string, object?> input)
        {
            return $"({Int(input, "x")}, {Int(input, "y")})";
        }

        private static string ScrollDelta(IReadOnlyDictionary<string, object?> input)
        {
            return "dx=" + Int(input, "dx") + ", dy=" + Int(input, "dy");
        }

        private static string DragTarget(IReadOnlyDictionary<string, object?> input)
        {
            var from = input.GetValueOrDefault("from") as IReadOnlyDictionary<string, object?>;
            var to = input.GetValueOrDefault("to") as IReadOnlyDictionary<string, object?>;
            // A missing or non-dictionary "from" or "to" passes null. Int then yields "", so the
            // output degrades to "(, ) → (, )" rather than throwing.
            return $"({Int(from, "x")}, {Int(from, "y")}) → ({Int(to, "x")}, {Int(to, "y")})";
        }

        private static string ScreenshotRegion(IReadOnlyDictionary<string, object?> input)
        {
            return Str(input, "region") ?? "full";
        }

        private static string DisplayIdTarget(IReadOnlyDictionary<string, object?> input)
        {
            return "display " + Int(input, "display_id");
        }

        private static string ProcessIdTarget(IReadOnlyDictionary<string, object?> input)
        {
            return "pid " + Int(input, "process_id");
        }

        private static string ExtendedFlag(IReadOnlyDictionary<string, object?> input)
        {
            // Only a boxed bool true counts. A string "true" leaves the target empty.
            return BoolTrue(input, "extended") ? "extended=true" : "";
        }

        // "\"buy milk\"" echoes what is being noted in the bar.
        private static string ScratchpadPreview(IReadOnlyDictionary<string, object?> input)
        {
            var content = Str(input, "content");
            if (string.IsNullOrEmpty(content)) return "";
            // Content is cut at 38 characters plus "…". A 50-character note shows its first 38.
            var preview = content.Length > 38 ? content.Substring(0, 38) + "…" : content;
            return "\"" + preview + "\"";
        }

        private static string FilePath(IReadOnlyDictionary<string, object?> input)
        {
            return Str(input, "path") ?? Str(input, "file_path") ?? Str(input, "filename") ?? "";
        }

        private static string DirectoryPath(IReadOnlyDictionary<string, object?> input)
        {
            return Str(input, "path") ?? Str(input, "directory") ?? Str(input, "dir") ?? "";
        }

        private static string WaitSeconds(IReadOnlyDictionary<string, object?> input)
        {
            // `seconds ?? duration ?? time` with an "s" suffix.
            var secs = Str(input, "seconds") ?? Str(input, "duration") ?? Str(input, "time");
            // A value of 2.5 renders "2.5s". A missing value gives "" rather than a bare "s".
            return string.IsNullOrEmpty(secs) ? "" : secs + "s";
        }

    private static readonly Dictionary<string, Func<IReadOnlyDictionary<string, object?>, string>> Targets = new(StringComparer.Ordinal)
    {
        ["computer.key"] = KeyCombo,
        ["computer.key_down"] = KeyName,
        ["computer.key_up"] = KeyName,
        ["computer.type"] = TypedText,
        ["computer.click"] = ClickTarget,
        ["computer.mouse_down"] = MouseButton,
        ["computer.mouse_up"] = MouseButton,
        ["computer.mouse_move"] = MousePosition,
        ["computer.scroll"] = ScrollDelta,
        ["computer.drag"] = DragTarget,
        ["computer.screenshot"] = ScreenshotRegion,
        ["computer.set_active_display"] = DisplayIdTarget,
        ["computer.window_select"] = WindowOrId,
        ["computer.add_window_as_virtual_display"] = WindowOrId,
        ["system.list_process_windows"] = ProcessIdTarget,
        ["system.get_process_list"] = ExtendedFlag,
        ["agent.scratchpad_write"] = ScratchpadPreview,
        ["agent.wait"] = WaitSeconds,
        ["file.write"] = FilePath,
        ["file.read"] = FilePath,
        ["file.list"] = DirectoryPath,
        ["computer.save_screenshot"] = FilePath,
    };

    // MARK: - Generic chip args

    /// <summary>
    /// The chip's generic input pills: every top-level input key, with its
    /// value — but only for tools WITHOUT a curated <c>Table</c> entry. A curated
    /// tool already folds its salient input into the one-line target, so re-listing
    /// it would duplicate; an unknown (MCP / plugin) tool has no target, yet the
    /// operator still needs to see the command it was handed — a shell line is
    /// otherwise unreadable — so each argument becomes a pill the bar truncates and
    /// hovers in full. Key order is the input's enumeration order.
    /// </summary>
    public static IReadOnlyList<ChipArg>? Args(string name, IReadOnlyDictionary<string, object?> input)
    {
        // The check is against Table, not Targets. A tool with an icon but no target builder still
        // gets no pills.
        if (Table.ContainsKey(name)) return null; // curated → target carries the salient data
        var list = new List<ChipArg>();
        foreach (var (key, raw) in input)
        {
            if (raw is null) continue;
            var text = ValueText(raw);
            // Null values, empty strings and empty lists ("[]") are dropped, so an empty argument
            // never becomes a blank pill.
            if (string.IsNullOrEmpty(text) || text == "[]") continue;
            // The pill shows 28 characters plus "…". The third field holds the full "key: value"
            // text for hover.
            list.Add(new ChipArg(key, Clip(text, 28), key + ": " + text));
        }
        // This returns null rather than an empty list when nothing survives, so "no pills" has one
        // representation.
        return list.Count > 0 ? list : null;
    }

    private static string ValueText(object value)
    {
        if (value is string s) return s;
        // Only sequences typed as IEnumerable<object?> are bracketed. Other values, including
        // dictionaries, go through Convert.ToString.
        if (value is IEnumerable<object?> seq)
            return "[" + string.Join(", ", seq.Select(v => v?.ToString() ?? "null")) + "]";
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    private static string Clip(string value, int max) => value.Length > max ? value[..max] + "…" : value;

    // MARK: - Header tags

    /// <summary>
    /// The chip header's small right-hand tag. Empty → the header shows only
    /// the chevron.
    /// </summary>
    public static string ResultSummary(string name, ToolOutput? output)
    {
        if (output is null) return "";
        // A failed result that carries an error shows the error's type in the header before any
        // per-tool summary. A failure without an error object still goes through the per-tool
        // builders, which mostly return "" when Ok isn't true.
        if (output.Ok == false && output.Error is not null) return output.Error.Type;
        // For unlisted tools the raw text becomes a header snippet only on success. A failed or
        // unknown-status result leaves the header empty.
        return Summaries.TryGetValue(name, out var build) ? build(output) : output.Ok == true ? OneLineSnippet(output.Text) : "";
    }

    private static string WindowCountSummary(ToolOutput o)
    {
        var n = o.Windows?.Count ?? 0;
        // Singular "window" is used only for exactly one, so 0 gives "0 windows".
        return $"{n} window{(n == 1 ? "" : "s")}";
    }

    private static string DisplayCountSummary(ToolOutput o)
    {
        return $"{o.Displays?.Count ?? 0} displays";
    }

    private static string ProcessCountSummary(ToolOutput o)
    {
        return $"{o.Processes?.Count ?? 0} procs";
    }

    private static string FocusedSummary(ToolOutput o) => o.Ok == true ? "focused" : "";

    /// <summary>
    /// This ignores Ok, so a failure without an error object renders "display " followed by
    /// whatever DisplayId holds.
    /// </summary>
    private static string VirtualDisplaySummary(ToolOutput o) => $"display {o.DisplayId}";

    private static string ActiveDisplaySummary(ToolOutput o) => o.Ok == true ? $"display {o.DisplayId}" : "";

    private static string ScreenshotSummary(ToolOutput o) => o.Ok == true ? ScreenshotDimensions(o) : "";

    private static readonly Dictionary<string, Func<ToolOutput, string>> Summaries = new(StringComparer.Ordinal)
    {
        ["system.list_process_windows"] = WindowCountSummary,
        ["system.list_displays"] = DisplayCountSummary,
        ["system.get_process_list"] = ProcessCountSummary,
        ["computer.window_select"] = FocusedSummary,
        ["computer.add_window_as_virtual_display"] = VirtualDisplaySummary,
        ["computer.set_active_display"] = ActiveDisplaySummary,
        ["computer.screenshot"] = ScreenshotSummary,
    };

    // MARK: - Output bodies

    /// <summary>
    /// The chip body's past-tense sentence. Empty → the chip stays header-only.
    /// A failed application-level result keeps the
    /// "Tool raised &lt;type&gt;: &lt;message&gt;" sentence.
    /// </summary>
    public static string OutputBody(string name, ToolOutput? output)
    {
        if (output is null) return "";
        if (output.Ok == false && output.Error is not null)
        {
            return "Tool raised " + output.Error.Type + ": " + output.Error.Message;
        }
        // An unlisted tool's body is the raw result text. A listed builder can return "", which
        // leaves the chip header-only.
        return Bodies.TryGetValue(name, out var build) ? build(output) : output.Text ?? "";
    }

    private static Func<ToolOutput, string> Const(string text) => _ => text;

    private static string WindowSelectBody(ToolOutput o)
    {
        return o.Ok == true ? $"Window with id {o.WindowId} in process {o.ProcessId} was set in focus." : "";
    }

    private static string VirtualDisplayBody(ToolOutput o)
    {
        return $"Window was added as a virtual display with display id {o.DisplayId}.";
    }

    private static string ActiveDisplayBody(ToolOutput o)
    {
        return o.Ok == true ? $"Active display set to {o.DisplayId}." : "";
    }

    private static string WindowsBody(ToolOutput o) => WindowsList(o.Windows);

    private static string DisplaysBody(ToolOutput o) => DisplaysList(o.Displays);

    private static string ProcessesBody(ToolOutput o) => ProcessesList(o.Processes);

    private static readonly Dictionary<string, Func<ToolOutput, string>> Bodies = new(StringComparer.Ordinal)
    {
        ["computer.screenshot"] = ScreenshotBody,
        ["computer.click"] = ClickBody,
        ["computer.mouse_move"] = Const("Mouse was moved to position."),
        ["computer.type"] = Const("Text was typed."),
        ["computer.key"] = Const("Key was tapped."),
        ["computer.window_select"] = WindowSelectBody,
        ["computer.add_window_as_virtual_display"] = VirtualDisplayBody,
        ["computer.set_active_display"] = ActiveDisplayBody,
        ["system.list_process_windows"] = WindowsBody,
        ["system.list_displays"] = DisplaysBody,
        ["system.get_process_list"] = ProcessesBody,
        ["agent.scratchpad_write"] = Const("Written to scratchpad."),
    };

    /// <summary>
    /// Whitespace collapsed to single spaces, capped to 70 characters plus an
    /// ellipsis — the text shown on a tool's chip right after its verb.
    /// </summary>
    private static string OneLineSnippet(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // The two-second timeout bounds the regex on very large tool output. Trimming runs after
        // collapsing, so leading and trailing runs vanish entirely.
        var line = Regex.Replace(text, @"\s+", " ", RegexOptions.None, TimeSpan.FromSeconds(2)).Trim();
        // A collapsed line of 100 characters is shown as its first 70 plus "…".
        return line.Length > 70 ? line[..70] + "…" : line;
    }

    // PNG signature (89 50 4E 47) + the whole fixed IHDR — UInt32 length, "IHDR",
    // UInt32 width, UInt32 height, then bit depth/colour type/compression/filter/
    // interlace. 24 bytes → 32 base64 chars, all that's needed to read the size.
    private const int HeaderBytes = 24;
    private const int HeaderChars = 32;
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47];

    // The captured PNG's actual pixel size: a bare header read, no image library.
    private static string ScreenshotDimensions(ToolOutput output)
    {
        var size = PngDimensions(FirstImage(output));
        // The header says "captured" when the first image is missing or not a readable PNG.
        return size is { } s ? $"{s.Width}×{s.Height}" : "captured";
    }

    // The expanded body: always a plain "…was taken." sentence. The size is the
    // screenshot PNG's actual pixel dimensions, suppressed when the PNG can't be
    // read.
    private static string ScreenshotBody(ToolOutput output)
    {
        var size = PngDimensions(FirstImage(output));
        return size is { } s
            ? $"Screenshot was taken ({s.Width}×{s.Height}). [image]"
            : "Screenshot was taken. [image]";
    }

    /// <summary>
    /// Only the first image is measured. Any later images do not affect the size shown.
    /// </summary>
    private static string? FirstImage(ToolOutput output) => output.Images is { Count: > 0 } images ? images[0] : null;

    /// <summary>
    /// The pixel size of a base64 PNG, read from its IHDR header — just the
    /// 24-byte fixed header is decoded, never the whole image. null when the
    /// string isn't a PNG or its size field is empty/zero.
    /// </summary>
    private static (int Width, int Height)? PngDimensions(string? base64)
    {
        var header = PngHeader(base64);
        if (header is null) return null;
        // IHDR stores width big-endian at bytes 16..19: length (0..3), "IHDR" (4..7), then width.
        // Bytes 00 00 07 80 give 1920. A top byte of 0x80 or more shifts into the sign bit, so the
        // width comes out negative and the check below turns it into null.
        var width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
        var height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
        // A zero or negative width or height yields null. The callers then fall back to "captured"
        // or to the sentence without a size.
        return width > 0 && height > 0 ? (width, height) : null;
    }

    private static byte[]? PngHeader(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        // A data URL such as "data:image/png;base64,…" carries a prefix before the first comma.
        // Stripping it lets both data URLs and bare base64 reach the decoder.
        var comma = base64.IndexOf(',');
        if (comma >= 0) base64 = base64.Substring(comma + 1);
        // Thirty-two base64 characters decode to exactly 24 bytes (32 / 4 × 3). Only this prefix
        // is decoded, so a truncated or malformed tail beyond it never throws.
        if (base64.Length < HeaderChars) return null;
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(base64.Substring(0, HeaderChars));
        }
        catch (FormatException)
        {
            return null;
        }
        // This guards the fixed index reads in PngDimensions. Padding inside the first 32
        // characters can decode to fewer than 24 bytes.
        if (bytes.Length < HeaderBytes) return null;
        return StartsWithPngSignature(bytes) ? bytes : null;
    }

    private static bool StartsWithPngSignature(byte[] header)
    {
        // Only the first four signature bytes are compared. This is enough to reject JPEG or other
        // payloads before the size fields are read.
        return header.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature);
    }

    private static string ClickBody(ToolOutput o)
    {
        var button = o.Button ?? "left";
        // The coordinates appear only when X is present. Y is printed as it stands, even if
        // absent.
        var at = o.X is { } x ? $"({x}, {o.Y})" : "";
        return "Mouse button " + button + " was clicked 1 times." + (at.Length > 0 ? " at " + at : "");
    }

    // MARK: - Rendered result lists

    private static string WindowsList(IReadOnlyList<WindowInfo>? ws)
    {
        // Null and empty both read "No windows found.". The display and process lists instead
        // print only their heading for null.
        if (ws is null or { Count: 0 }) return "No windows found.";
        var lines = ws.Select(w => $"  ID: {w.Id}  name: \"{w.Name}\"");
        return "Windows:\n" + string.Join("\n", lines);
    }

    private static string DisplaysList(IReadOnlyList<DisplayInfo>? ds)
    {
        if (ds is null) return "Displays:";
        // A display without a Size prints "×" with empty sides.
        var lines = ds.Select(d => $"  {d.Id}: {d.Name} {d.Size?.Width}×{d.Size?.Height}");
        return "Displays:\n" + string.Join("\n", lines);
    }

    private static string ProcessesList(IReadOnlyList<ProcessInfo>? ps)
    {
        if (ps is null) return "Processes:";
        var lines = ps.Select(p => $"  {p.Pid}  {p.Name}  {p.Cmd ?? ""}");
        return "Processes:\n" + string.Join("\n", lines);
    }

    // MARK: - Argument helpers

    /// <summary>
    /// Full <c>"name"</c> when a name was supplied (padding trimmed), else the id.
    /// </summary>
    private static string WindowOrId(IReadOnlyDictionary<string, object?> input)
    {
        var name = Str(input, "window_name");
        // A whitespace-only name still takes this branch and trims to "\"\"".
        if (!string.IsNullOrEmpty(name)) return "\"" + name.Trim() + "\"";
        return "window " + Int(input, "window_id");
    }

    private static string? Str(IReadOnlyDictionary<string, object?>? input, string key)
    {
        if (input is null) return null;
        if (!input.TryGetValue(key, out var v) || v is null) return null;
        // Any non-null value is stringified, so numbers are accepted wherever a string key is
        // read.
        return v.ToString();
    }

    private static IReadOnlyList<string>? StrList(IReadOnlyDictionary<string, object?> input, string key)
    {
        if (!input.TryGetValue(key, out var v) || v is null) return null;
        // Null elements are skipped. A scalar value gives null, so a single-string modifier_keys
        // produces no modifiers.
        return v is IEnumerable<object?> seq
            ? seq.Where(x => x is not null).Select(x => x!.ToString() ?? "").ToList()
            : null;
    }

    private static string Int(IReadOnlyDictionary<string, object?>? input, string key)
    {
        if (input is null) return "";
        if (!input.TryGetValue(key, out var v) || v is null) return "";
        // InvariantCulture keeps decimals as "2.5" regardless of the server locale, so coordinates
        // and ids render the same everywhere.
        return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    }

    private static bool BoolTrue(IReadOnlyDictionary<string, object?> input, string key)
    {
        return input.TryGetValue(key, out var v) && v is true;
    }
}
