using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Integrations;
using BridaVan.Persistence;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Project context passed to the runner when resolving secrets, authenticators, and steps.
/// Immutable — create a new instance with <c>with</c> syntax to add metadata.
/// </summary>
public sealed record RunnerContext
{
    /// <summary>Project directory that contains <c>bridavan.json</c>.</summary>
    public required string ProjectRoot { get; init; }

    /// <summary>Working directory passed to the LLM agent loop.</summary>
    public required string AgentWorkspace { get; init; }

    /// <summary>Custom Python tools from <c>customTools</c> in <c>bridavan.json</c>.</summary>
    public CustomToolsConfig CustomTools { get; init; } = new();

    /// <summary>Resolved secret values keyed by section name.</summary>
    public IReadOnlyDictionary<string, string> Secrets { get; init; } = new Dictionary<string, string>();

    /// <summary>Resolved TOTP codes keyed by section name (case-insensitive).</summary>
    public IReadOnlyDictionary<string, string> Authenticators { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Capability report for the account's cloud models. Defaults to
    /// <see cref="ModelAccess.Unknown"/>.
    /// </summary>
    public ModelAccess ModelAccess { get; init; } = ModelAccess.Unknown;

    /// <summary>
    /// Resolved <c>integrations</c> block from <c>bridavan.json</c>, or
    /// <see cref="IntegrationsContext.Empty"/> when the block is absent.
    /// </summary>
    public IntegrationsContext Integrations { get; init; } = IntegrationsContext.Empty;

    /// <summary>
    /// Latest device information text, or an empty string when none has been captured yet.
    /// </summary>
    public string DeviceInformation { get; init; } = "";

    /// <summary>
    /// Notices currently attached to the device, captured alongside <see cref="DeviceInformation"/>.
    /// Empty when the device has no notices or no device information has been captured yet.
    /// </summary>
    public IReadOnlyList<string> DeviceNotices { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Directory where test <c>.yaml</c> files are stored.
    /// Derived from <c>testsPath</c> in <c>bridavan.json</c> (default: <c>tests</c>).
    /// An absolute <c>testsPath</c> is used as-is by <see cref="Path.Combine(string, string)"/>.
    /// </summary>
    public string TestsDir
    {
        // Resolved on first read and cached, so bridavan.json is read at most once per instance. A
        // with copy carries the cached value, so a copy with a different ProjectRoot keeps the old
        // directory once it has been read.
        get => _testsDir ??= Path.Combine(ProjectRoot, ReadConfiguredTestsPath(ProjectRoot));
        // An explicit init value takes precedence and the config file is never read.
        init => _testsDir = value;
    }

    private string? _testsDir;

    /// <summary>Reads the optional <c>testsPath</c> field from <c>bridavan.json</c>, defaulting to <c>tests</c>.</summary>
    private static string ReadConfiguredTestsPath(string projectRoot)
    {
        var configPath = Path.Combine(projectRoot, "bridavan.json");
        try
        {
            if (!File.Exists(configPath))
                return "tests";

            // JsonDocument rents pooled buffers, so it must be disposed.
            using var doc = JsonDocument.Parse(SharedFile.ReadAllText(configPath));
            // A non-object root, a missing key, a non-string value or an empty string all fall
            // back to the default; for example "testsPath": 5 or "" gives "tests".
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("testsPath", out var testsPath) &&
                testsPath.ValueKind == JsonValueKind.String &&
                testsPath.GetString() is { Length: > 0 } configured)
            {
                // A relative value is joined under ProjectRoot, so "e2e/specs" gives
                // ProjectRoot/e2e/specs.
                return configured;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Fall through to the default.
        }
        return "tests";
    }

    /// <summary>Directory where YAML procedure files are stored.</summary>
    public string ProceduresDir => Path.Combine(ProjectRoot, "procedures");

    /// <summary>Directory where YAML plan files are stored.</summary>
    public string PlansDir => Path.Combine(ProjectRoot, "plans");

    /// <summary>Generated Python custom tool bridge directory.</summary>
    public string CustomToolsDir => Path.Combine(ProjectRoot, "utils", "custom_tools");
}
