using BridaVan.Devices.Declarations;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Run.Headless;

/// <summary>
/// Gives a headless run its workspace and device before the runner starts.
/// </summary>
internal static class HeadlessRunPreparation
{
    /// <summary>
    /// Exit code 3 marks a setup problem (missing root, target or plan, or an unresolved device); 4
    /// marks a plan that selects nothing. On success the options are changed in place for the
    /// runner.
    /// </summary>
    public static async Task<(Prepared? Prepared, int ExitCode)> PrepareAsync(
        RunArgs options,
        CliConsole console,
        TextReader input,
        CancellationToken cancellationToken)
    {
        // Checked before the context is built, since building it may create a new run workspace
        // under this root.
        if (!Directory.Exists(options.ProjectRoot))
        {
            console.Error($"Project root not found: {options.ProjectRoot}");
            return (null, 3);
        }

        var context = BuildContext(options);
        var target = ResolveTarget(options, context);

        // The target is checked before the plan, so a bad target is reported even when the plan is
        // also bad.
        if (ValidateTarget(target, console) is { } invalidTarget)
            return (null, invalidTarget);
        if (LoadPlan(options, context, console, out var planDevices) is { } invalidPlan)
            return (null, invalidPlan);

        var firstUse = await HeadlessDeviceResolver.ResolveAsync(
            options, planDevices, console, input, cancellationToken).ConfigureAwait(false);

        // A resolver that gives neither a device nor an exit code still ends the run as a setup
        // failure.
        if (firstUse.Device is not { } device)
            return (null, firstUse.ExitCode ?? 3);

        // These are written only after every check has passed, so a failed preparation leaves the
        // options as the caller gave them.
        options.SelectedDevice = device;
        options.DeviceProfiles = firstUse.Project;
        options.AgentWorkspace = context.AgentWorkspace;
        return (new Prepared(context, target, device), 0);
    }

    /// <summary>
    /// Where the runner is sent. A missing default folder is the common case in
    /// a fresh project and means "run everything", not an error.
    /// </summary>
    static string ResolveTarget(RunArgs options, RunnerContext context)
    {
        // A relative target is taken from the project root, not the working directory, so the
        // result is the same wherever the CLI is started.
        var target = Path.IsPathRooted(options.Target)
            ? options.Target
            : Path.Combine(options.ProjectRoot, options.Target);

        // Only the literal default "tests" falls back to the context's tests folder; a path the
        // user typed that does not exist is left as it is and then fails validation.
        return options.Target == "tests"
            && !Directory.Exists(target) && !File.Exists(target)
            && Directory.Exists(context.TestsDir)
                ? context.TestsDir
                : target;
    }

    /// <summary>
    /// Fails before there is anything to push or open. A target that does not
    /// exist cannot become a case, and a file of the wrong type would otherwise
    /// run nothing and report success.
    /// </summary>
    static int? ValidateTarget(string target, CliConsole console)
    {
        var isFile = File.Exists(target);

        if (!isFile && !Directory.Exists(target))
        {
            console.Error($"Target not found: {target}");
            return 3;
        }

        // Only files are checked for their extension; a directory is accepted and its tests are
        // found later.
        if (isFile && !TestTree.TestExtensions.Contains(Path.GetExtension(target)))
        {
            console.Error(
                $"Unsupported test file type: {Path.GetExtension(target)}. " +
                $"Supported: {string.Join(", ", TestTree.TestExtensions.OrderBy(e => e, StringComparer.Ordinal))}");
            return 3;
        }
        return null;
    }

    /// <summary>
    /// Loads a named plan and names its devices.
    /// </summary>
    static int? LoadPlan(
        RunArgs options,
        RunnerContext context,
        CliConsole console,
        out IReadOnlyList<string> devices)
    {
        // With no plan, the list is empty and the device is left to the resolver without plan
        // hints.
        devices = [];
        if (options.Plan is not { } name)
            return null;

        TestPlan plan;
        try
        {
            plan = TestPlan.LoadByStem(context.PlansDir, name);
        }
        catch (Exception ex) when (ex is FileNotFoundException or TestPlanException)
        {
            console.Error(ex.Message);
            return 3;
        }

        // Checked here, while the decision is still reversible: once the
        // device is running and the workspace exists, an empty expansion
        // would burn all of that and report a run that ran nothing.
        if (plan.Expand(options.ProjectRoot).TestFiles.Count == 0)
        {
            console.Error($"Test plan '{name}' selects no tests — nothing to run.");
            return 4;
        }
        devices = plan.Devices;
        return null;
    }

    internal sealed record Prepared(RunnerContext Context, string Target, Profile Device);

    /// <summary>
    /// Without an output folder, a new workspace is named from the current local time, so each call
    /// can give a different folder. Only the environment goes into the secrets here, not the
    /// desktop store.
    /// </summary>
    internal static RunnerContext BuildContext(RunArgs options) => new()
    {
        ProjectRoot = options.ProjectRoot,
        AgentWorkspace = options.Output ?? RunFolder.NewWorkspace(options.ProjectRoot, DateTimeOffset.Now),
        Secrets = HeadlessRunSecrets.Environment(),
        CustomTools = options.Configuration.Config.Get<CustomToolsConfig>(),
    };

    internal static CachingOverrides CachingOverridesFor(RunArgs options) => new(
        options.CacheEnabled,
        options.CacheDir,
        options.CacheSettings);
}
