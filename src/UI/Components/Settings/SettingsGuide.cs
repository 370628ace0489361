using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// This is the help text beside the settings page, chosen by Section. An unknown or empty Section
/// renders nothing.
/// </summary>
public class SettingsGuide: ComponentBase
{
    private const string AgentOsDocs = "https://docs.bridavan.com/docs/agentos";

    [Parameter]
    [EditorRequired]
    public string Section { get; set; } = "";

    /// <summary>
    /// MachineTab is read only when Section is "machine". A null or unrecognised value falls back
    /// to the Computer guide.
    /// </summary>
    [Parameter]
    public string? MachineTab { get; set; }

    /// <summary>
    /// The sequence numbers are unique across every case and the MachineTabGuide fragments. The
    /// diff tracks content by these numbers, so a new entry needs a fresh number rather than a
    /// reused one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        switch (Section)
        {
            case "account":
                __builder.AddMarkupContent(0, "<h3>What this is</h3>");
                __builder.AddMarkupContent(1, "<p>How you use BridaVan: signed in to the BridaVan Hub, where inference is billed to your workspace, or with a licence key that brings your own model.</p>");
                __builder.AddMarkupContent(2, "<p>Usage data is one choice per computer: whether BridaVan Desktop shares anonymous usage data with BridaVan. You can change it here at any time.</p>");
                __builder.AddMarkupContent(3, "<h3>When to change it</h3>");
                __builder.AddMarkupContent(4, "<p>When you switch between a Hub sign-in and a licence key, or want to stop or start sharing usage data. Log out ends the session here and in your browser.</p>");
                __builder.AddMarkupContent(5, "<a href=\"https://docs.bridavan.com\" target=\"_blank\" rel=\"noreferrer\">BridaVan documentation</a>");
                break;

            case "machine":
                // The tab-specific text is inserted as a nested fragment, so the shared footer
                // below appears after whichever tab guide is chosen.
                __builder.AddContent(6, MachineTabGuide());
                __builder.AddMarkupContent(7, "<p>These settings stay on this computer. They are not part of your project.</p>");
                // The constant is concatenated straight into the markup string without encoding.
                // It must not contain a double quote or angle bracket, or the markup breaks.
                __builder.AddMarkupContent(8, "<a href=\"" + AgentOsDocs + "\" target=\"_blank\" rel=\"noreferrer\">AgentOS documentation</a>");
                break;

            case "cli-mcp":
                __builder.AddMarkupContent(9, "<h3>The BridaVan CLI</h3>");
                // The per-OS sentences here are static text. Nothing in this component checks the
                // current platform.
                __builder.AddMarkupContent(10, "<p>The <code>bridavan</code> command runs your tests from a terminal or a CI pipeline. On Windows the installer puts it on PATH; on macOS this page links it for you.</p>");
                __builder.AddMarkupContent(11, "<h3>BridaVan MCP</h3>");
                __builder.AddMarkupContent(12, "<p>BridaVan MCP lets an AI agent, such as Claude Code, Cursor or Copilot, work with your BridaVan projects. The agent's client starts the <code>bridavan mcp</code> command, so the app does not have to be open.</p>");
                __builder.AddMarkupContent(13, "<h3>When to change it</h3>");
                __builder.AddMarkupContent(14, "<p>Turn BridaVan MCP on, then activate the clients you use. Turn it off to stop every client at once: their entries stay, and each call is refused.</p>");
                __builder.AddMarkupContent(15, "<p>BridaVan MCP is not the same as Extending → MCP Servers. There, your tests use other servers' tools. Here, other agents use BridaVan.</p>");
                break;

            case "network":
                __builder.AddMarkupContent(16, "<h3>What this is</h3>");
                __builder.AddMarkupContent(17, "<p>The proxy BridaVan Desktop uses to reach the internet: for sign-in, the workspaces API and AI models.</p>");
                __builder.AddMarkupContent(18, "<p>Connections to a device's AgentOS skip the proxy unless the device turns it on.</p>");
                __builder.AddMarkupContent(19, "<h3>When to change it</h3>");
                __builder.AddMarkupContent(20, "<p>When your network reaches the internet only through a proxy, for example a company network, and sign-in or runs fail to connect.</p>");
                __builder.AddMarkupContent(21, "<a href=\"https://docs.bridavan.com\" target=\"_blank\" rel=\"noreferrer\">BridaVan documentation</a>");
                break;

            case "ai":
                __builder.AddMarkupContent(22, "<h3>What this is</h3>");
                __builder.AddMarkupContent(23, "<p>Which model does the work. The Global Model is the one every feature uses unless it picks its own. The Testing Model runs your tests, and the Forge Model is what PromptForge and ToolForge use.</p>");
                __builder.AddMarkupContent(24, "<p>A project's own models, for reporting, In-Flight Guidance and Dreaming, are set under Extending.</p>");
                __builder.AddMarkupContent(25, "<h3>When to change it</h3>");
                __builder.AddMarkupContent(26, "<p>Pick a stronger model when tests or Forge results fall short, and a faster or cheaper one for routine runs.</p>");
                __builder.AddMarkupContent(27, "<a href=\"https://docs.bridavan.com\" target=\"_blank\" rel=\"noreferrer\">BridaVan documentation</a>");
                break;

            case "appearance":
                __builder.AddMarkupContent(28, "<h3>What this is</h3>");
                __builder.AddMarkupContent(29, "<p>Which edge the side panel sits on: the panel next to the menu with the file tree and the run list. The menu always stays on the left.</p>");
                __builder.AddMarkupContent(30, "<h3>When to change it</h3>");
                __builder.AddMarkupContent(31, "<p>When you prefer the panel on the other side. The choice applies at once and is kept for next time.</p>");
                break;

            case "version-control":
                __builder.AddMarkupContent(32, "<h3>What this is</h3>");
                __builder.AddMarkupContent(33, "<p>Whether the open project is under version control, and the format AI follows when it suggests a commit message.</p>");
                __builder.AddMarkupContent(34, "<h3>When to change it</h3>");
                __builder.AddMarkupContent(35, "<p>When your team writes commit messages in one convention: pick it, or choose Custom and write the rules yourself.</p>");
                __builder.AddMarkupContent(36, "<a href=\"https://docs.bridavan.com/docs/projects\" target=\"_blank\" rel=\"noreferrer\">Projects in the BridaVan documentation</a>");
                break;

            case "general":
                __builder.AddMarkupContent(37, "<h3>What this is</h3>");
                __builder.AddMarkupContent(38, "<p>BridaVan Desktop itself: which version this is and its updates, the run service, and the setup assistant.</p>");
                __builder.AddMarkupContent(39, "<h3>The run service</h3>");
                __builder.AddMarkupContent(40, "<p>The run service fires your triggers and runs their runs while BridaVan Desktop is closed. It runs as you, while you are signed in to this computer. Switch it on for one project at a time.</p>");
                __builder.AddMarkupContent(41, "<h3>When to use it</h3>");
                __builder.AddMarkupContent(42, "<p>Run the setup assistant again to walk the first-run setup once more, for example after a macOS upgrade took AgentOS's permissions away.</p>");
                __builder.AddMarkupContent(43, "<a href=\"https://docs.bridavan.com\" target=\"_blank\" rel=\"noreferrer\">BridaVan documentation</a>");
                break;

            case "about":
                __builder.AddMarkupContent(44, "<h3>What this is</h3>");
                __builder.AddMarkupContent(45, "<p>Where to read more about BridaVan, the web hub, and the privacy policy and terms.</p>");
                __builder.AddMarkupContent(46, "<a href=\"https://docs.bridavan.com\" target=\"_blank\" rel=\"noreferrer\">BridaVan documentation</a>");
                break;

            case "internal":
                __builder.AddMarkupContent(47, "<p>Remote VM provisioning (IDP) for BridaVan accounts. A key saved here lets remote VM devices be provisioned.</p>");
                break;
        }
    }

    /// <summary>
    /// Each arm returns a lambda instead of writing directly, so the content renders inside the
    /// parent's AddContent call. The sequence numbers 48–63 continue from the parent and do not
    /// collide with it.
    /// </summary>
    private RenderFragment MachineTabGuide() => MachineTab switch
    {
        "android" => guide =>
        {
            guide.AddMarkupContent(48, "<h3>Android</h3>");
            guide.AddMarkupContent(49, "<p>Every Android device is reached through adb, from Google's platform-tools. A phone needs nothing else.</p>");
            guide.AddMarkupContent(50, "<p>An emulator also needs the command-line tools, the emulator, a JDK and a system image. BridaVan downloads what is missing into the SDK folder.</p>");
            guide.AddMarkupContent(51, "<h3>When to change it</h3>");
            guide.AddMarkupContent(52, "<p>Only the JDK is a choice: the Java installed on this computer, or the one BridaVan downloads into the SDK folder. Re-check after you install something yourself.</p>");
        },

        "ios" => guide =>
        {
            guide.AddMarkupContent(53, "<h3>iOS</h3>");
            guide.AddMarkupContent(54, "<p>An iOS simulator needs Xcode and idb_companion on this Mac. You install both yourself; each row says what is missing and how to add it.</p>");
            // This text always shows on the iOS tab, even on a Mac. It is not conditioned on the
            // platform.
            guide.AddMarkupContent(55, "<p>On a computer that is not a Mac, iOS simulators are not supported.</p>");
        },

        "web" => guide =>
        {
            guide.AddMarkupContent(56, "<h3>Web</h3>");
            guide.AddMarkupContent(57, "<p>The browsers web tests run in, one per engine. BridaVan Desktop downloads each once and keeps it for every project on this computer.</p>");
            guide.AddMarkupContent(58, "<p>A first connect downloads its engine too, and waits for it.</p>");
        },

        _ => guide =>
        {
            guide.AddMarkupContent(59, "<h3>Computer</h3>");
            guide.AddMarkupContent(60, "<p>AgentOS, the BridaVan Remote Device Controller, lets the agent see and control this computer's screen, mouse and keyboard. Set up installs it.</p>");
            guide.AddMarkupContent(61, "<p>On a Mac, macOS must allow it to see the screen (Screen Recording) and to use the mouse and keyboard (Accessibility). macOS lists both under BridaVan Desktop, which starts AgentOS.</p>");
            guide.AddMarkupContent(62, "<h3>When to change it</h3>");
            guide.AddMarkupContent(63, "<p>Leave the controller path empty: BridaVan finds the controller by itself. Set a path only to use a controller installed somewhere else.</p>");
        },
    };
}
