using BridaVan.Desktop.Core.Cli;
using BridaVan.Desktop.Core.Mcp.Clients;
using BridaVan.Desktop.Core.Mcp.Files;
using BridaVan.Shared.Cli;
using BridaVan.Shared.IO;
using BridaVan.Shared.Mcp;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVan.Desktop.Core.Mcp;

/// <summary>
/// The clients BridaVan can register itself with.
/// </summary>
public sealed class BridaVanMcpClients : IBridaVanMcpClients
{
    /// <summary>
    /// The package folder name under LocalAppData that Claude's MSIX install reads its config from.
    /// </summary>
    private const string ClaudeMsixPackage = "Claude_pzs8sxrjxfjjc";
    private const string Claude = "Claude";
    private const string ClaudeConfig = "claude_desktop_config.json";
    /// <summary>
    /// Shared by the three command-line clients as the message shown after a change.
    /// </summary>
    private const string NewSession = "Start a new session to use it.";

    private readonly Action<string> _openLink;

    public BridaVanMcpClients(
        string? bundledCli,
        bool fromTemporaryLocation,
        string home,
        string? cliFolder = null,
        (string Roaming, string Local)? appData = null,
        Action<string>? openLink = null)
    {
        // Tests can pass their own opener; otherwise links go to the platform's default handler.
        _openLink = openLink ?? LinkOpener.Open;
        // A null bundled path leaves Entry null, and RepairAsync then does nothing.
        Entry = bundledCli is null ? null : new McpEntry(bundledCli);
        FromTemporaryLocation = fromTemporaryLocation;
        // Without an explicit appData pair, the current user's Roaming and Local folders are used,
        // so tests can redirect them.
        Clients = Build(
            home,
            cliFolder,
            appData ?? (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
    }

    /// <inheritdoc />
    public McpEntry? Entry { get; }

    /// <inheritdoc />
    public bool FromTemporaryLocation { get; }

    /// <inheritdoc />
    public IReadOnlyList<McpClient> Clients { get; }

    /// <summary>
    /// The clients of the copy running right now.
    /// </summary>
    public static BridaVanMcpClients ForThisProcess()
    {
        var cli = CliInstallation.ForThisProcess();

        // A copy running from a temporary location is flagged so that no registration points at a
        // path which may vanish.
        return new BridaVanMcpClients(
            cli.BundledCli,
            cli.State == CliPathState.Temporary,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<McpClient>> RepairAsync(CancellationToken cancellationToken = default)
    {
        var entry = Entry;
        // With no bundled command, or one in a temporary location, nothing is repaired and nothing
        // is reported.
        if (entry is null || FromTemporaryLocation)
        {
            return [];
        }

        // Only a client already holding BridaVan is invited; one that never had it stays untouched.
        var outdated = Clients.Where(c => c.StateFor(entry) == McpClientState.Outdated).ToList();

        // Silent repairs run one at a time, and a file or permission failure on one client leaves
        // the rest to go on.
        foreach (var client in outdated.Where(c => c.RepairsSilently))
        {
            try
            {
                await client.RepairAsync(entry, cancellationToken);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        // The clients that are not repaired silently are handed back to be repaired by the user.
        return [.. outdated.Where(c => !c.RepairsSilently)];
    }

    /// <summary>
    /// The order of this list is the order in which clients appear to callers of Clients.
    /// </summary>
    private List<McpClient> Build(string home, string? cliFolder, (string Roaming, string Local) appData)
    {
        ClientCli Cli(string tool)
        {
            // A given cliFolder replaces the usual candidate locations with a single path inside
            // that folder.
            IReadOnlyList<string> locations = cliFolder is null
                ? ClientLocations.Candidates(tool, home)
                : [InFolder(cliFolder, tool)];

            return new ClientCli(tool, locations);
        }

        // Copilot for Visual Studio repairs silently only on Windows; elsewhere it is handed back
        // to the user.
        return
        [
            new FileClient(
                "claude-desktop",
                "Claude",
                ClaudeDesktopFiles(home, appData),
                "Quit Claude completely and open it again to apply.",
                repairSilently: true),

            new CliClient(
                "claude-code",
                "Claude Code",
                Cli("claude"),
                new ClientCommands(
                    entry => ["mcp", "add", "--scope", "user", "bridavan", "--", entry.Command, ..McpEntry.Args],
                    ["mcp", "remove", "bridavan", "--scope", "user"]),
                new JsonMcpFile(Path.Combine(home, ".claude.json")),
                NewSession,
                fallback: false),

            new CursorClient(
                new JsonMcpFile(Path.Combine(home, ".cursor", "mcp.json")),
                _openLink),

            new FileClient(
                "copilot-vscode",
                "GitHub Copilot (VS Code)",
                [new JsonMcpFile(
                    Path.Combine(home, ".copilot", "mcp-config.json"),
                    shape: new Dictionary<string, JsonNode> { ["type"] = "stdio", ["tools"] = new JsonArray("*") })],
                "Open a new Copilot chat to use it.",
                repairSilently: true),

            new FileClient(
                "copilot-visual-studio",
                "GitHub Copilot (Visual Studio)",
                [new JsonMcpFile(
                    Path.Combine(home, ".mcp.json"),
                    "servers",
                    new Dictionary<string, JsonNode> { ["type"] = "stdio" })],
                "Visual Studio loads it on its own. Turn on BridaVan's tools in Copilot's tool list.",
                OperatingSystem.IsWindows()),

            new CliClient(
                "codex",
                "Codex",
                Cli("codex"),
                new ClientCommands(
                    entry => ["mcp", "add", "bridavan", "--", entry.Command, ..McpEntry.Args],
                    ["mcp", "remove", "bridavan"]),
                new TomlMcpFile(Path.Combine(home, ".codex", "config.toml")),
                NewSession,
                fallback: true),

            new CliClient(
                "gemini",
                "Gemini CLI",
                Cli("gemini"),
                new ClientCommands(
                    entry => ["mcp", "add", "-s", "user", "bridavan", entry.Command, ..McpEntry.Args],
                    ["mcp", "remove", "-s", "user", "bridavan"]),
                new JsonMcpFile(Path.Combine(home, ".gemini", "settings.json")),
                NewSession,
                fallback: true),
        ];
    }

    /// <summary>
    /// On Windows the tool is looked for as a .cmd script, for example "codex" becomes "codex.cmd".
    /// </summary>
    private static string InFolder(string folder, string tool)
        => Path.Combine(folder, OperatingSystem.IsWindows() ? tool + ".cmd" : tool);

    // On Windows, Claude may be a plain install or an MSIX package, each reading its config from
    // a different folder, so both are listed.
    private static List<IMcpFile> ClaudeDesktopFiles(string home, (string Roaming, string Local) appData)
    {
        // Off Windows, the config is taken from the macOS-style Application Support folder under
        // home.
        if (!OperatingSystem.IsWindows())
        {
            return [new JsonMcpFile(Path.Combine(home, "Library", "Application Support", Claude, ClaudeConfig))];
        }

        return
        [
            new JsonMcpFile(Path.Combine(appData.Roaming, Claude, ClaudeConfig)),

            new JsonMcpFile(Path.Combine(
                appData.Local, "Packages", ClaudeMsixPackage,
                "LocalCache", "Roaming", Claude, ClaudeConfig)),
        ];
    }
}
