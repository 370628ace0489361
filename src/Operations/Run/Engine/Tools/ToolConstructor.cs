using System.Collections.Generic;
using BridaVan.Configuration;
using BridaVan.Devices.Drivers.Adb;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Drivers.Idb;
using BridaVan.Devices.Drivers.Playwright;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Surface;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Creates a <see cref="Tool"/> instance, matching the constructor to the device context.
/// </summary>
public static class ToolConstructor
{
    /// <summary>
    /// Constructs a tool, trying device-specific parameters before the universal (surface-level) one.
    /// Falls back to a parameterless constructor for tools that declare none.
    /// </summary>
    /// <param name="type">The tool type to construct.</param>
    /// <param name="deviceContext">The active device context for the test.</param>
    /// <param name="config">
    /// The tool's configured settings — literal values and <c>$(secret:NAME)</c> references. Its
    /// values reach the tool through <see cref="IConfigurableTool.Configure"/>.
    /// <see langword="null"/> means the tool has none.
    /// </param>
    /// <param name="capabilities">What the run makes available to a tool. Defaults to
    /// <see cref="RunCapabilities.None"/>, which is all most callers have at hand.</param>
    public static Tool? TryConstruct(
        Type type,
        ScriptDeviceContext deviceContext,
        IReadOnlyDictionary<string, string>? config = null,
        RunCapabilities? capabilities = null)
    {
        // A null here means the type has no usable constructor for this context: neither a target
        // the context holds nor a parameterless one.
        var tool = TryConstructCore(type, deviceContext);
        if (tool is null)
            return null;

        // Capabilities are handed over before Configure, so a tool's Configure runs with its
        // workspace, secrets, codes and email already in place.
        var available = capabilities ?? RunCapabilities.None;
        HandOverCapabilities(tool, available);
        // The same secret values handed to secret consumers resolve the $(secret:NAME) references,
        // so a tool sees one consistent set.
        Configure(tool, config, available.Secrets);
        return tool;
    }

    /// <summary>
    /// Hands the run's capabilities to the receivers that opted in — device capabilities are
    /// passed as constructor arguments, these are ambient.
    /// </summary>
    private static void HandOverCapabilities(Tool tool, RunCapabilities available)
    {
        // The four interfaces are independent; a tool implementing several receives each
        // capability in turn.
        if (tool is IRunWorkspaceConsumer workspaceConsumer)
        {
            // A run without a workspace keeps the receiver's own "not available" copy.
            if (available.RunWorkspace is not null)
                workspaceConsumer.UseRunWorkspace(available.RunWorkspace);
        }

        if (tool is ISecretsConsumer secretsConsumer)
            secretsConsumer.UseSecrets(available.Secrets);

        if (tool is IAuthenticatorCodesConsumer codesConsumer)
            codesConsumer.UseAuthenticatorCodes(available.AuthenticatorCodes);

        if (tool is IEmailIntegrationsConsumer emailConsumer)
            emailConsumer.UseEmailIntegrations(available.Email);
    }

    /// <summary>
    /// Hands a constructed tool its configured settings, resolving secret references against the
    /// run's stored values. A tool that declares no settings is not touched.
    /// </summary>
    private static void Configure(
        Tool tool,
        IReadOnlyDictionary<string, string>? config,
        IReadOnlyDictionary<string, string> secretValues)
    {
        if (tool is not IConfigurableTool configurable)
            return;

        // A tool with no configured settings still gets Configure, with an empty map, so it can
        // apply its defaults.
        configurable.Configure(SecretRef.ResolveAll(config ?? new Dictionary<string, string>(), secretValues));
    }

    private static Tool? TryConstructCore(Type type, ScriptDeviceContext deviceContext)
    {
        // Candidate order decides which constructor wins when a tool declares several: a
        // device-specific target beats ISurface. For a context holding only Android, a tool with
        // (AndroidTarget) and (ISurface) constructors gets the AndroidTarget one.
        foreach (var (parameterType, value) in Candidates(deviceContext))
        {
            // A target this context lacks is skipped, so a constructor needing it is never invoked
            // with null.
            if (value is null)
                continue;

            // Only single-parameter constructors are matched; a constructor taking two targets is
            // never chosen here.
            var constructor = type.GetConstructor([parameterType]);
            if (constructor is not null)
                return (Tool?)constructor.Invoke([value]);
        }

        // The parameterless fallback is reached only when no candidate matched, including when the
        // context holds no surface.
        return type.GetConstructor(Type.EmptyTypes) is not null
            ? (Tool?)Activator.CreateInstance(type)
            : null;
    }

    /// <summary>
    /// The constructor arguments the context can supply; targets absent from it are <see langword="null"/>.
    /// Constructor matching prefers device-specific parameters over the universal <see cref="ISurface"/>.
    /// </summary>
    private static (Type ParameterType, object? Value)[] Candidates(ScriptDeviceContext deviceContext) =>
    [
        (typeof(ComputerTarget), deviceContext.Computer),
        (typeof(WebTarget), deviceContext.Web),
        (typeof(AndroidTarget), deviceContext.Android),
        (typeof(IosTarget), deviceContext.Ios),
        (typeof(ISurface), deviceContext.Surface),
    ];

    /// <summary>
    /// Maps a tool type's constructor parameters to the devices it can operate on.
    /// Drives the per-target tools listing. A surface-only tool reports
    /// <see cref="ToolDevice.Universal"/>.
    /// </summary>
    public static IReadOnlyList<ToolDevice> RequiredDevicesOf(Type type)
    {
        var devices = new List<ToolDevice>();
        // A parameterless constructor counts as universal, since such a tool can be built in any
        // context.
        if (type.GetConstructor(Type.EmptyTypes) is not null
            || type.GetConstructor([typeof(ISurface)]) is not null)
            devices.Add(ToolDevice.Universal);
        if (type.GetConstructor([typeof(ComputerTarget)]) is not null)
            devices.Add(ToolDevice.Computer);
        if (type.GetConstructor([typeof(AndroidTarget)]) is not null)
            devices.Add(ToolDevice.Android);
        if (type.GetConstructor([typeof(IosTarget)]) is not null)
            devices.Add(ToolDevice.Ios);
        if (type.GetConstructor([typeof(WebTarget)]) is not null)
            devices.Add(ToolDevice.Web);
        return devices;
    }

    /// <summary>
    /// A per-target skip line for a constructor parameter set this target cannot satisfy, or
    /// <c>null</c> when it can. Drives the one-line diagnostic the per-target batch runner emits.
    /// </summary>
    public static string? DescribeSkippedReason(Type type, ScriptDeviceContext deviceContext)
    {
        var required = new List<string>();
        // A constructor the context can satisfy, or a parameterless one, lets TryConstruct build
        // the tool, so no skip line is produced.
        if (Candidates(deviceContext).Any(candidate =>
                candidate.Value is not null && type.GetConstructor([candidate.ParameterType]) is not null)
            || type.GetConstructor(Type.EmptyTypes) is not null)
            return null;
        // Only target constructors the context cannot satisfy are listed.
        if (type.GetConstructor([typeof(ComputerTarget)]) is not null && deviceContext.Computer is null)
            required.Add("computer (ComputerTarget)");
        if (type.GetConstructor([typeof(AndroidTarget)]) is not null && deviceContext.Android is null)
            required.Add("Android (AndroidTarget)");
        if (type.GetConstructor([typeof(IosTarget)]) is not null && deviceContext.Ios is null)
            required.Add("iOS (IosTarget)");
        if (type.GetConstructor([typeof(WebTarget)]) is not null && deviceContext.Web is null)
            required.Add("web (WebTarget)");
        // Example: a tool with AndroidTarget and IosTarget constructors in a web-only context
        // gives "  X: requires Android (AndroidTarget) or iOS (IosTarget) — skipped for this run".
        return required.Count == 0
            ? null
            : $"  {type.Name}: requires {string.Join(" or ", required)} — skipped for this run";
    }

    /// <summary>
    /// Skip reason for a tool lacking every matching device in a batch — its constructor needs a
    /// real target and none appeared this run. <c>null</c> unless no context has one.
    /// </summary>
    public static string? DescribeSkippedReason(Type type, IReadOnlyList<ScriptDeviceContext> deviceContexts) =>
        DescribeSkippedReason(type, new ScriptDeviceContext
        {
            Computer = deviceContexts.Select(static context => context.Computer)
                .FirstOrDefault(static target => target is not null),
            Web = deviceContexts.Select(static context => context.Web)
                .FirstOrDefault(static target => target is not null),
            Android = deviceContexts.Select(static context => context.Android)
                .FirstOrDefault(static target => target is not null),
            Ios = deviceContexts.Select(static context => context.Ios)
                .FirstOrDefault(static target => target is not null),
        });

    /// <summary>
    /// Constructor parameter types a tool can bind: the device-specific targets first, then the
    /// universal <see cref="ISurface"/> — the order in which <see cref="TryConstruct"/> tries them.
    /// </summary>
    public static IReadOnlyList<Type> DeviceParameterTypes { get; } =
    [
        typeof(ComputerTarget),
        typeof(WebTarget),
        typeof(AndroidTarget),
        typeof(IosTarget),
        typeof(ISurface),
    ];
}
