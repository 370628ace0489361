using System.Diagnostics;
using System.Text.Json.Nodes;

using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// "Shell script" — the configured script as an agent-callable tool, one per entry.
/// <see cref="Expand"/> turns a configuration holding several scripts into several
/// catalog entries, each a fresh instance bound to one entry
/// (<see cref="Tools.IExpandingTool"/>) — so every script appears in the Store and
/// the builder's tool picker under its own name and description, and agents see it on
/// their tool list like any other tool. A lone script keeps this one instance,
/// taking its entry's name and description where the entry gives them.
/// </summary>
[StoreTool(
    Id = "shell_script",
    Kind = ToolKind.Optional,
    Name = "Shell script",
    Icon = "terminal",
    Blurb = "Run scripts you've written, by name.",
    Details = "Your escape hatch. Point this at shell or batch scripts you control and "
        + "describe what each does; the agent can then run them by name as part of a test "
        + "— resetting a database, starting a service, generating a fixture. Every script "
        + "becomes its own action with its own name and description. The agent can only "
        + "run the scripts you configured, not arbitrary commands, so the blast radius is "
        + "whatever your scripts do.",
    ConfigType = typeof(Config))]
public sealed class ShellScriptTool : Tool, IConfigurableTool, IExpandingTool
{
    /// <summary>
    /// These characters are rejected only for scripts run through "cmd /c", where the arguments
    /// become part of the command line.
    /// </summary>
    private static readonly char[] CmdMetacharacters = ['&', '|', '<', '>', '^', '%', '\r', '\n'];

    /// <summary>
    /// This stays null while several entries are configured. The expanded instances carry the
    /// entries, and invoking this one reports that no path is configured.
    /// </summary>
    private ShellScriptEntry? _entry;
    private IReadOnlyList<ShellScriptEntry> _entries = [];

    public ShellScriptTool() : base("shell_script", "Execute the configured shell script.", new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["args"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Arguments to forward to the script.",
            },
        },
        ["required"] = new JsonArray(),
    }) { }

    /// <summary>
    /// Chaining to the public constructor sets the argument schema first. Apply then overrides the
    /// name and description.
    /// </summary>
    private ShellScriptTool(ShellScriptEntry entry) : this() => Apply(entry);

    private void Apply(ShellScriptEntry entry)
    {
        _entry = entry;
        // An entry with no name keeps the default "shell_script" name.
        if (entry.Name.Length > 0)
        {
            Name = entry.Name;
        }
        if (!string.IsNullOrEmpty(entry.Description))
        {
            Description = entry.Description;
        }
    }

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        var configuration = StoreToolConfigBinder.Bind<Config>(config);

        _entries = ShellScriptEntries.Parse(configuration.Scripts);
        // The legacy single-script fields count only when Scripts yields no entries.
        if (_entries.Count == 0 && !string.IsNullOrWhiteSpace(configuration.ScriptPath))
        {
            _entries = [new ShellScriptEntry(
                configuration.ToolName.Trim(),
                configuration.ScriptPath.Trim(),
                configuration.Description.Trim())];
        }

        // With several entries, this instance stays unbound and Expand replaces it in the catalog.
        if (_entries.Count == 1)
        {
            Apply(_entries[0]);
        }
    }

    public IReadOnlyList<Tool> Expand() =>
        _entries.Count > 1
            ? [.. _entries.Select(entry => new ShellScriptTool(entry))]
            : [this];

    public override async ValueTask<ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        var path = _entry?.Path ?? "";
        if (string.IsNullOrWhiteSpace(path))
        {
            return ToolResult.Error("No script path configured for this tool.");
        }

        var args = input["args"]?.GetValue<string>() ?? "";

        // PowerShell is launched directly with -File, not through cmd, so .ps1 arguments skip this
        // check.
        if (OperatingSystem.IsWindows()
            && !path.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
            && args.IndexOfAny(CmdMetacharacters) >= 0)
        {
            return ToolResult.Error("The arguments contain characters the command shell would interpret (& | < > ^ % or line breaks); remove them.");
        }

        // The path is quoted so spaces survive. The arguments are appended raw and left for the
        // script's shell to split.
        var startInfo = OperatingSystem.IsWindows()
            ? path.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo(ExecutablePath.Resolve("powershell"), $"-NoProfile -ExecutionPolicy Bypass -File \"{path}\" {args}")
                : new ProcessStartInfo(ExecutablePath.Resolve("cmd"), $"/c \"{path}\" {args}")
            : new ProcessStartInfo(ExecutablePath.Resolve("bash"), $"\"{path}\" {args}");

        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;

        using var proc = Process.Start(startInfo)!;
        // Both streams are drained at once, before waiting for exit. That way a child that fills
        // one pipe cannot block while the other is being read.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = proc.StandardError.ReadToEndAsync(cancellationToken);
        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);
        await proc.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

        // With stdout "ok" and stderr "warn", the result is "ok\n[stderr]\nwarn".
        var result = string.IsNullOrWhiteSpace(stderr) ? stdout.Trim() : stdout.Trim() + "\n[stderr]\n" + stderr.Trim();
        return ToolResult.FromText(string.IsNullOrEmpty(result) ? "(no output)" : result);
    }

    // Scripts decides — one action per script — and overrides the legacy single-script
    // trio, which still deserializes for configurations saved before the upgrade.
    private sealed class Config
    {
        [StoreToolConfigField(Label = "Scripts", Required = true,
            Kind = StoreToolConfigFieldKind.ScriptList,
            Hint = "Each script becomes its own action the agent can call by name. "
                + "Scripts run on this machine (the one running the BridaVan app).")]
        public string Scripts { get; set; } = "";

        /// <summary>
        /// ToolName, ScriptPath and Description are the legacy trio. They are read only when
        /// Scripts is empty.
        /// </summary>
        public string ToolName { get; set; } = "";

        public string ScriptPath { get; set; } = "";

        public string Description { get; set; } = "";
    }
}
