using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.CustomTools.Migration;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Extending;

namespace BridaVan.Operations.Run.Engine.CustomTools;
using System.Reflection.Metadata;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Tools;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Operations;

public static partial class RoslynScriptLoader
{
    // In-process caches
    // - _cache:           content-hash → compiled assembly
    // - _packageAssemblies: assembly name → physical DLL path (for cross-file type sharing AND the
    //                       AssemblyLoadContext.Resolving subscription, installed once below)
    // - _nativeLibraries:   native library name → physical binary path (for the
    //                       AssemblyLoadContext.ResolvingUnmanagedDll subscription, installed once below) —
    //                       the same two-mechanism approach as managed resolution, one level down
    private static readonly ConcurrentDictionary<string, Assembly> _cache = new();
    private static readonly ConcurrentDictionary<string, string> _packageAssemblies = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> _nativeLibraries = new(StringComparer.OrdinalIgnoreCase);

    // Global usings injected into every synthetic compilation unit, so shipped tool files
    // work unchanged.
    private static readonly SyntaxTree GlobalUsings = CSharpSyntaxTree.ParseText(@"global using System;
global using System.Collections.Generic;
global using System.Diagnostics;
global using System.IO;
global using System.Linq;
global using System.Net.Http;
global using System.Net.Http.Headers;
global using System.Text;
global using System.Text.Json.Nodes;
global using System.Text.RegularExpressions;
global using System.Threading;
global using System.Threading.Tasks;
global using BridaVan.Tools;
global using BridaVan.Tools.Computer;
global using BridaVan.Tools.Android;
global using BridaVan.Tools.Ios;
global using BridaVan.Tools.Web;
// ImageData is the SDK's image currency and the only way to hand an
// image back: ToolResult.FromTextAndImage takes one. Without this,
// every screenshot-returning tool needs its own using for a type it
// cannot avoid.
global using BridaVan.Imaging;
// The SDK root namespace, for AutomationError: the only way a tool can
// abort the run outright rather than hand the agent a failed ToolResult.
// Without this a tool that reports an unrecoverable infrastructure failure
// does not compile, which the tester only discovers at generate time.
global using BridaVan;
// The run's surface and the four drivers a tool may take (design 0050).
global using BridaVan.Surface;
global using BridaVan.Devices.Drivers.AgentOS;
global using BridaVan.Devices.Drivers.Playwright;
global using BridaVan.Devices.Drivers.Adb;
global using BridaVan.Devices.Drivers.Idb;
global using BridaVan.Operations.Run.Engine.Tools;
global using BridaVan.Operations.Run.Engine.Configuration;", path: "<global-usings>");

    /// <summary>
    /// The using directives that <see cref="GlobalUsings"/> injects into every compiled
    /// custom tool, as the bare namespace names compilation is configured with.
    /// </summary>
    public static IReadOnlyList<string> GlobalUsingNamespaces { get; } = GlobalUsings.ToString()
        .Split('\n')
        .Select(line => line.Trim())
        .Where(line => line.StartsWith("global using ", StringComparison.Ordinal))
        .Select(line => line["global using ".Length..].TrimEnd(';'))
        .ToList();

    // Lazily built on first use.
    private static readonly Lazy<IReadOnlyList<MetadataReference>> _references =
        new(BuildReferences, LazyThreadSafetyMode.PublicationOnly);

    // What a JSON value can be read as: `GetValue<string?>()` is accepted, `GetValue<string[]>()`
    // rejected.
    private static readonly HashSet<SpecialType> JsonReadableSpecialTypes = new()
    {
        SpecialType.System_String, SpecialType.System_Boolean, SpecialType.System_Char, SpecialType.System_Byte,
        SpecialType.System_SByte, SpecialType.System_Int16, SpecialType.System_UInt16, SpecialType.System_Int32,
        SpecialType.System_UInt32, SpecialType.System_Int64, SpecialType.System_UInt64, SpecialType.System_Single,
        SpecialType.System_Double, SpecialType.System_Decimal, SpecialType.System_DateTime, SpecialType.System_Object,
    };

    private static readonly HashSet<string> JsonReadableTypeNames = new()
    {
        "System.DateTimeOffset",
        "System.Guid",
        // The unconverted value itself.
        "System.Text.Json.JsonElement",
    };

    public const string NoLoadableToolError = "The file defines no public Tool subclass with a parameterless or device constructor, so a run would not load it. Declare `public sealed class <Name>Tool : Tool` with a public `()`, `(ISurface)`, `(ComputerTarget)`, `(WebTarget)`, `(AndroidTarget)` or `(IosTarget)` constructor.";

    /// <summary>
    /// Framework assemblies loaded by name when the host is bundled, so that they can be
    /// referenced from their in-memory images.
    /// </summary>
    private static readonly string[] BundledFacadeAssemblies =
    {
        "mscorlib", "netstandard",
        "System", "System.Core", "System.Runtime", "System.Runtime.Extensions",
        "System.Runtime.InteropServices", "System.Runtime.Numerics",
        "System.Collections", "System.Collections.Concurrent", "System.Collections.Immutable",
        "System.Collections.NonGeneric", "System.Collections.Specialized",
        "System.ComponentModel", "System.ComponentModel.Primitives", "System.ComponentModel.TypeConverter",
        "System.Console", "System.Data.Common", "System.Diagnostics.DiagnosticSource", "System.Diagnostics.Process",
        "System.IO.Compression", "System.IO.Compression.ZipFile", "System.IO.FileSystem",
        "System.IO.FileSystem.Watcher", "System.IO.MemoryMappedFiles", "System.IO.Pipes",
        "System.Linq", "System.Linq.Expressions", "System.Memory",
        "System.Net.Http", "System.Net.Http.Json", "System.Net.NetworkInformation",
        "System.Net.Primitives", "System.Net.Security", "System.Net.Sockets",
        "System.Net.WebSockets", "System.Net.WebSockets.Client", "System.ObjectModel",
        "System.Security.Cryptography", "System.Text.Encoding.Extensions", "System.Text.Encodings.Web",
        "System.Text.Json", "System.Text.RegularExpressions",
        "System.Threading", "System.Threading.Channels", "System.Threading.Tasks",
        "System.Threading.Tasks.Parallel", "System.Web.HttpUtility",
        "System.Xml.Linq", "System.Xml.ReaderWriter", "System.Xml.XDocument"
    };

    private static readonly string[] NativeExtensions = { ".dll", ".dylib", ".so" };

    /// <summary>
    /// A static constructor runs once per process, so each resolver below is subscribed exactly
    /// once, however many loads run.
    /// </summary>
    static RoslynScriptLoader()
    {
        // Load native libraries declared by packages from the directory that contains them
        // rather than by a process-wide search path that can only follow the launch directory.
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
            _nativeLibraries.TryGetValue(NativeKey(name), out var path) && File.Exists(path)
                ? NativeLibrary.Load(path)
                : IntPtr.Zero;

        // Resolving fires only after default probing fails, so package assemblies are served from
        // their registered paths and never shadow an assembly the host already resolves. Returning
        // null leaves the failure to the runtime.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            name.Name is { } assemblyName &&
            _packageAssemblies.TryGetValue(assemblyName, out var path) &&
            File.Exists(path)
                ? context.LoadFromAssemblyPath(path)
                : null;
    }

    /// <remarks>
    /// The name a native library is looked up by: the file name without a `.so.` version tail,
    /// extension, numeric version suffix or `lib` prefix.
    /// </remarks>
    internal static string NativeKey(string name)
    {
        // Worked examples: "libfoo.so.1.2" is cut at ".so." to "libfoo" and then returns "foo".
        // "foo.1.dylib" loses its extension to "foo.1" and then its version to "foo". A bare "lib"
        // is kept as it is.
        var key = name;
        var tag = key.IndexOf(".so.", StringComparison.OrdinalIgnoreCase);
        // The check is > 0 rather than >= 0, so a name that begins with ".so." is left whole.
        if (tag > 0)
            key = key[..tag];

        var extension = NativeExtensions.FirstOrDefault(
            extension => key.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
        if (extension is not null)
            key = key[..^extension.Length];

        // This strips only trailing ".digits" groups, so "foo.1.2" becomes "foo" but "foo2" is
        // left unchanged.
        key = VersionSuffix().Replace(key, "");
        return key.StartsWith("lib", StringComparison.OrdinalIgnoreCase) &&
               key.Length > "lib".Length
            ? key["lib".Length..]
            : key;
    }

    private static string Describe(Exception ex) => $"{ex.GetType().Name}: {ex.Message}";

    /// <summary>
    /// An error annotation surfaced to the user.
    /// </summary>
    private static void ReportProblem(ExtendingNotices notices, string title, string body) =>
        notices.AddError($"{title}\n{body}");

    /// <summary>
    /// An informational annotation surfaced to the user without failing the run.
    /// </summary>
    private static void ReportWarning(ExtendingNotices notices, string title, string body) =>
        notices.AddNotice($"{title}\n{body}");

    /// <summary>
    /// Surfaces <paramref name="title"/> as an error annotation and aborts the run. The
    /// thrown <see cref="ToolLoadException"/> unwinds the caller's load loop unchanged: a
    /// corrupt or missing tool file still fails the run loudly rather than silently loading
    /// with the tool absent.
    /// </summary>
    private static void Abort(ExtendingNotices notices, string title, string body)
    {
        ReportProblem(notices, title, body);
        // Always throws, so callers may treat code after Abort as unreachable.
        throw new ToolLoadException($"{title}\n{body}");
    }

    /// <summary>
    /// The entry assembly's version, folded into the compile cache key.
    /// </summary>
    private static string AppVersion => (Assembly.GetEntryAssembly()
        ?? typeof(RoslynScriptLoader).Assembly).GetName().Version?.ToString() ?? "0";

    /// <summary>
    /// Loads the custom tools in the project's tool directory for a single device context.
    /// </summary>
    public static async Task<IReadOnlyList<Tool>> LoadAsync(
        ExtendingContext context,
        ExtendingNotices notices,
        ScriptDeviceContext deviceContext = default,
        RunCapabilities? capabilities = null,
        CancellationToken cancellationToken = default)
    {
        // A single context gives a single partition, so result[0] always exists.
        var result = await LoadPerTargetAsync(
            context, notices, [deviceContext], capabilities, cancellationToken).ConfigureAwait(false);
        return result[0];
    }

    /// <summary>
    /// Same load, one tool list per device context. Each partition collects only
    /// tools constructible for its own device.
    /// </summary>
    public static async Task<IReadOnlyList<IReadOnlyList<Tool>>> LoadPerTargetAsync(
        ExtendingContext context,
        ExtendingNotices notices,
        IReadOnlyList<ScriptDeviceContext> deviceContexts,
        RunCapabilities? capabilities = null,
        CancellationToken cancellationToken = default)
    {
        // There is one list per device context, by index, and it is returned even when the
        // directory is missing or empty.
        var tools = deviceContexts.Select(_ => new List<Tool>()).ToList();
        var toolsDir = context.CustomToolsDir;
        if (!Directory.Exists(toolsDir)) return tools;
        capabilities ??= RunCapabilities.None;

        var scriptPaths = ScriptPaths(toolsDir, notices);
        // Null means the listing failed and a warning has already been reported.
        if (scriptPaths is null || scriptPaths.Count == 0) return tools;

        var sources = new List<(string FileName, string Source)>();
        var directiveRequests = new List<(PackageDirective Directive, string FileName)>();
        ReadSources(scriptPaths, notices, sources, directiveRequests);

        // Every file's directives are resolved together before any file is compiled.
        var resolution = await ResolvePackagesAsync(directiveRequests, context, notices, cancellationToken).ConfigureAwait(false);

        // Registration happens before compilation, so the Resolving handler can already find these
        // assemblies when a compiled tool is constructed.
        var packageReferences = RegisterPackageAssemblies(resolution);

        // The resolved packages and the app version are part of the cache key.
        var cacheKeySuffix =
            $"|packages:{string.Join(";", resolution.ResolvedPackages)}" +
            $"|app:{AppVersion}";

        // Extraction shares the per-context lists, so ExtractTools writes straight into the
        // partitions this method returns.
        var collected = new Extraction(tools, [], [], []);

        // Sequential, so tools, problems and skips accumulate in a deterministic order. The
        // cache keys on content hash, so nothing is recompiled when files are unchanged.
        foreach (var (fileName, source) in sources)
        {
            // Abort throws on a compile error, so one failing file stops the whole load and the
            // later files are never compiled.
            var assembly = CompiledAssembly(fileName, source, cacheKeySuffix, packageReferences, notices);
            ExtractTools(assembly, fileName, collected, deviceContexts, capabilities);
        }

        // The check runs only after every file, so a single abort lists every driver-taking tool.
        if (collected.OnDrivers.Count > 0)
        {
            // A tool that takes a driver cannot run, so the whole load is refused.
            Abort(notices, "A custom tool takes a driver", string.Join("\n", collected.OnDrivers));
        }

        // This is flattened across partitions, so a tool built for several devices appears more
        // than once. The list is only used for the empty check.
        ReportLoadOutcome(notices, toolsDir, [.. tools.SelectMany(perTarget => perTarget)], collected.Problems, collected.Skipped);
        return tools;
    }

    private static List<string>? ScriptPaths(string toolsDir, ExtendingNotices notices)
    {
        try
        {
            // Ordinal, so the order is the same on every host.
            return Directory.GetFiles(toolsDir, "*.cs")
                .Order(StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failing to list the directory is a warning, not an abort: the run continues with
            // built-in tools only.
            ReportWarning(notices, "Couldn't load custom tools", $"From {toolsDir}:\n{Describe(ex)}");
            return null;
        }
    }

    private static void ReadSources(
        List<string> scriptPaths,
        ExtendingNotices notices,
        List<(string FileName, string Source)> sources,
        List<(PackageDirective Directive, string FileName)> directiveRequests)
    {
        var directiveErrors = new List<string>();
        foreach (var scriptPath in scriptPaths)
        {
            var fileName = Path.GetFileName(scriptPath);
            string source;
            try
            {
                source = File.ReadAllText(scriptPath, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable tool file fails the run rather than silently losing the tool.
                Abort(notices, "Couldn't read a custom tool", $"{fileName}: {Describe(ex)}");
                // Abort always throws. This return only satisfies definite assignment of source.
                return;
            }

            sources.Add((fileName, source));
            // Directives are parsed from the raw source. They are stripped only at compile time,
            // so the hash and the cache key still cover them.
            var directiveScan = PackageDirectiveParser.Parse(source);
            directiveRequests.AddRange(directiveScan.Directives.Select(d => (d, fileName)));
            directiveErrors.AddRange(directiveScan.Errors.Select(e => $"{fileName}: {e}"));
        }

        // Directive errors from all files are gathered first, so one abort reports every invalid
        // directive.
        if (directiveErrors.Count > 0)
            Abort(notices, "Invalid #:package directive in custom tools", string.Join("\n", directiveErrors));
    }

    private static async Task<PackageResolution> ResolvePackagesAsync(
        List<(PackageDirective Directive, string FileName)> directiveRequests,
        ExtendingContext context,
        ExtendingNotices notices,
        CancellationToken cancellationToken)
    {
        PackageResolution resolution;
        try
        {
            resolution = await ScriptPackageResolver.ResolveAsync(
                directiveRequests, context.ProjectRoot, cancellationToken, context.NugetTimeoutMs).ConfigureAwait(false);
        }
        catch (ToolLoadException ex)
        {
            ReportProblem(notices, "Custom tool dependencies couldn't be resolved — run aborted", ex.Message);
            // The exception is rethrown after reporting, so the user sees the annotation and the
            // run still aborts.
            throw;
        }

        foreach (var warning in resolution.Warnings)
            ReportWarning(notices, "Custom tool package notice", warning);

        return resolution;
    }

    private static List<MetadataReference> RegisterPackageAssemblies(PackageResolution resolution)
    {
        // Paths missing on disk are dropped from both the registry and the references.
        var existingAssemblies = resolution.AssemblyPaths.Where(File.Exists).ToList();

        foreach (var assemblyPath in existingAssemblies)
            _packageAssemblies[Path.GetFileNameWithoutExtension(assemblyPath)] = assemblyPath;

        foreach (var nativePath in resolution.NativeLibraryPaths.Where(File.Exists))
            _nativeLibraries[NativeKey(Path.GetFileName(nativePath))] = nativePath;

        return existingAssemblies
            .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
            .ToList();
    }

    private static Assembly CompiledAssembly(
        string fileName,
        string source,
        string cacheKeySuffix,
        List<MetadataReference> packageReferences,
        ExtendingNotices notices)
    {
        // The key covers source, resolved packages and app version. The same file compiled with
        // different packages or a newer app gets a new key and is recompiled.
        var key = ComputeHash(source + cacheKeySuffix);
        if (_cache.TryGetValue(key, out var cached)) return cached;

        // A non-empty error list aborts, so the assembly is non-null from here on.
        var (assembly, errors) = Compile(PackageDirectiveParser.StripDirectives(source), fileName, packageReferences);
        if (errors.Count > 0)
            Abort(notices, "A custom tool didn't compile — run aborted",
                $"{fileName}:\n  {string.Join("\n  ", errors)}");

        _cache[key] = assembly!;
        return assembly!;
    }

    private static void ReportLoadOutcome(
        ExtendingNotices notices,
        string toolsDir,
        List<Tool> tools,
        List<string> problems,
        List<string> skipped)
    {
        if (problems.Count > 0)
            ReportWarning(
                notices, "Some custom tools didn't load", $"From {toolsDir}:\n{string.Join("\n", problems)}");

        if (skipped.Count > 0)
            ReportWarning(notices,
                "Custom tools skipped — device not available for this run",
                $"From {toolsDir}:\n{string.Join("\n", skipped)}\n" +
                $"These tools will be active when the project is run against the matching device type.");

        // This is reached only after .cs files were found, so "none define a tool" is accurate
        // when all three lists are empty.
        if (tools.Count == 0 && problems.Count == 0 && skipped.Count == 0)
            ReportWarning(
                notices,
                "No custom tools found",
                $"{toolsDir} contains .cs files but none define a public Tool subclass with a parameterless or device constructor. The agent will run with the built-in tools only.");
    }

    /// <summary>
    /// Dry-runs the compile pipeline — package resolution, compilation and <c>Emit</c> — for a
    /// single source without loading or caching anything, and returns its diagnostic lines
    /// instead of an assembly. Empty when the file would load.
    /// </summary>
    public static async Task<IReadOnlyList<string>> CompileErrorsAsync(
        string source,
        string? projectRoot,
        CancellationToken cancellationToken = default)
    {
        var scan = PackageDirectiveParser.Parse(source);
        // Directive syntax errors are returned before any network resolution is attempted.
        if (scan.Errors.Count > 0) return scan.Errors.ToArray();

        // No directives means no package references to resolve and no project root needed.
        IReadOnlyList<MetadataReference> packageReferences = Array.Empty<MetadataReference>();
        if (scan.Directives.Count > 0)
        {
            try
            {
                var resolution = await ScriptPackageResolver.ResolveAsync(
                    scan.Directives.Select(d => (d, "generated.cs")).ToList(), projectRoot, cancellationToken, 120000).ConfigureAwait(false);
                // A directive for a package the app always provides is rejected here. At load time
                // only a warning would result, but generated code should not carry such a
                // directive.
                var notGuaranteed = resolution.AppProvidedDirectives
                    .Where(CustomToolDependencies.IsAlwaysAvailable)
                    .Select(AppProvidedDirectiveError)
                    .ToArray();
                // These errors are returned before compiling, so a bad directive is reported even
                // when the code would compile.
                if (notGuaranteed.Length > 0) return notGuaranteed;
                packageReferences = resolution.AssemblyPaths
                    .Where(File.Exists)
                    .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
                    .ToList();
            }
            catch (ToolLoadException ex)
            {
                return [ex.Message];
            }
        }

        // Emits into a memory stream and never registers anything in the shared caches.
        var compilation = CreateCompilation(PackageDirectiveParser.StripDirectives(source), "generated.cs",
            [.. _references.Value, .. packageReferences]);
        using var output = new MemoryStream();
        var result = compilation.Emit(output, cancellationToken: cancellationToken);
        // Compiler errors come first. The semantic checks below run only on code that emitted
        // successfully.
        if (!result.Success) return ErrorLines(result.Diagnostics);

        // Reads of JSON values as types they can never be read as.
        var driversOnPages = JsonReadErrors(compilation);
        if (driversOnPages is { Count: > 0 }) return driversOnPages;

        // Driver-taking tools are reported before the no-tool check, because such a file would be
        // refused outright, not skipped.
        var foreignDrivers = ToolsOnDrivers(compilation);
        if (foreignDrivers is { Count: > 0 }) return foreignDrivers;

        // A file that compiles but declares no loadable tool would not be loaded by a run.
        return DeclaresLoadableTool(compilation)
            ? []
            : [NoLoadableToolError];
    }

    private static List<string> JsonReadErrors(CSharpCompilation compilation)
    {
        var errors = new List<string>();
        // The shared global-usings tree is excluded by reference, so only the user's file is
        // scanned.
        foreach (var tree in compilation.SyntaxTrees.Where(t => t != GlobalUsings))
        {
            var model = compilation.GetSemanticModel(tree);
            foreach (var call in tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                // This skips calls that are not JSON value reads, type arguments still open, and
                // types that JSON can yield.
                if (JsonRead(model.GetSymbolInfo(call).Symbol) is not ({ } method, { } requested) || IsJsonReadable(requested))
                    continue;

                // Roslyn lines are zero-based, so + 1 gives the line an editor shows.
                var line = call.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                errors.Add($"{line}: {method.Name}<{requested.ToDisplayString()}>() can never read a JSON value — it throws " +
                           $"on every call. Read input with GetValue<string>(), GetValue<int>(), GetValue<long>(), " +
                           $"GetValue<double>() or GetValue<bool>() (nullable forms work too), and convert afterwards.");
            }
        }
        return errors;
    }

    private static (IMethodSymbol Method, ITypeSymbol Type)? JsonRead(ISymbol? symbol)
    {
        // GetValue<T>() and TryGetValue<T>() on System.Text.Json.Nodes types, with a type argument
        // that is known at compile time.
        ITypeSymbol? requested = null;
        // Any GetValue or TryGetValue with one type argument is a candidate. The namespace check
        // below narrows it to System.Text.Json.Nodes members.
        if (symbol is IMethodSymbol { Name: "GetValue" or "TryGetValue", TypeArguments.Length: 1 } candidate)
            requested = candidate.TypeArguments[0];

        return requested is not null &&
               symbol!.ContainingNamespace?.ToDisplayString() == "System.Text.Json.Nodes" &&
               !ContainsTypeParameter(requested)
            ? ((IMethodSymbol)symbol, requested) as (IMethodSymbol, ITypeSymbol)?
            : null;
    }

    // A type argument that is still a type parameter is unknown until it is instantiated, so it
    // is left alone rather than guessed at.
    private static bool ContainsTypeParameter(ITypeSymbol type) => type switch
    {
        ITypeParameterSymbol => true,
        INamedTypeSymbol named => named.TypeArguments.Any(ContainsTypeParameter),
        IArrayTypeSymbol array => ContainsTypeParameter(array.ElementType),
        _ => false,
    };

    /// <summary>
    /// Nullable&lt;T&gt; is unwrapped first, so int? is readable because int is. A nullable
    /// reference such as string? keeps SpecialType String.
    /// </summary>
    private static bool IsJsonReadable(ITypeSymbol type) =>
        type is INamedTypeSymbol { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T } nullable ? IsJsonReadable(nullable.TypeArguments[0]) :
        JsonReadableSpecialTypes.Contains(type.SpecialType) || JsonReadableTypeNames.Contains(type.ToDisplayString());

    /// <summary>
    /// The error for a <c>#:package</c> directive naming a package the app already provides.
    /// </summary>
    public static string AppProvidedDirectiveError(string packageId) =>
        $"`#:package {packageId}` is already available in the app — remove the directive and use it directly (a declared version would be ignored: the tool always runs on the app's copy).";

    /// <summary>
    /// One message per compiled tool whose public constructors take a driver.
    /// </summary>
    private static List<string> ToolsOnDrivers(CSharpCompilation compilation)
    {
        // With no Tool type in the references there is nothing to check, and the result is empty.
        var tool = compilation.GetTypeByMetadataName(typeof(Tool).FullName!);
        return tool is null
            ? []
            : [.. ExportedClasses(compilation.Assembly.GlobalNamespace)
                .Where(type => !type.IsAbstract && DerivesFrom(type, tool))
                .SelectMany(type => type.InstanceConstructors
                    .Where(ctor => ctor.DeclaredAccessibility == Accessibility.Public)
                    .SelectMany(ctor => ctor.Parameters)
                    .Where(parameter => DriverConstructor.Replacements.ContainsKey(parameter.Type.Name))
                    .Take(1)
                    .Select(parameter => DriverConstructor.Message(type.Name, parameter.Type.Name)))];
    }

    /// <summary>
    /// Whether the compilation declares a tool that a run would load.
    /// </summary>
    private static bool DeclaresLoadableTool(CSharpCompilation compilation) => LoadableTools(compilation).Any();

    private static IEnumerable<(INamedTypeSymbol Type, IReadOnlyList<IMethodSymbol> Constructors)> LoadableTools(CSharpCompilation compilation)
    {
        // The same constructors the loader constructs against.
        var tool = compilation.GetTypeByMetadataName(typeof(Tool).FullName!);
        if (tool is null) yield break;
        // Device types not found in this compilation are dropped, so their constructors never
        // count as loadable.
        var devices = ToolConstructor.DeviceParameterTypes
            .Select(type => compilation.GetTypeByMetadataName(type.FullName!))
            .OfType<INamedTypeSymbol>()
            .ToList();
        foreach (var type in ExportedClasses(compilation.Assembly.GlobalNamespace))
        {
            // Only concrete types deriving from Tool through their base chain qualify. Tool itself
            // is not counted, since the walk starts at BaseType.
            if (type.IsAbstract || !DerivesFrom(type, tool)) continue;
            var constructors = LoadableConstructors(type, devices);
            // A type is yielded only if at least one constructor is one the loader can call.
            if (constructors.Count > 0) yield return (type, constructors);
        }
    }

    /// <summary>
    /// The public constructors the device-aware load can call: parameterless, or taking a
    /// single device parameter.
    /// </summary>
    private static List<IMethodSymbol> LoadableConstructors(
        INamedTypeSymbol type,
        List<INamedTypeSymbol> devices) =>
        [.. type.InstanceConstructors.Where(ctor =>
            ctor.DeclaredAccessibility == Accessibility.Public &&
            (ctor.Parameters.Length == 0 ||
             (ctor.Parameters.Length == 1 &&
              devices.Exists(d => SymbolEqualityComparer.Default.Equals(d, ctor.Parameters[0].Type)))))];

    private static IEnumerable<INamedTypeSymbol> ExportedClasses(INamespaceOrTypeSymbol container)
    {
        foreach (var member in container.GetMembers())
        {
            // Namespaces are searched recursively. Nested types are reached only through public
            // containers.
            if (member is INamespaceSymbol ns)
                foreach (var type in ExportedClasses(ns)) yield return type;
            else if (member is INamedTypeSymbol { DeclaredAccessibility: Accessibility.Public } named)
            {
                // Generic classes are not yielded, but their public nested types are still
                // searched.
                if (named is { TypeKind: TypeKind.Class, IsGenericType: false }) yield return named;
                foreach (var type in ExportedClasses(named)) yield return type;
            }
        }
    }

    private static bool DerivesFrom(INamedTypeSymbol type, INamedTypeSymbol baseType)
    {
        // Base types are compared with SymbolEqualityComparer, so a same-named Tool from another
        // assembly does not match.
        for (var current = type.BaseType; current is not null; current = current.BaseType)
            if (SymbolEqualityComparer.Default.Equals(current, baseType)) return true;
        return false;
    }

    /// <remarks>
    /// Compiles one tool file in process against the runtime references plus the package
    /// references its directives resolved to. Returns the loaded assembly on success, or the
    /// compile errors.
    ///
    /// <para>The package references go into this compilation only, not the shared
    /// <c>_references</c> set: files in the same directory may declare conflicting
    /// <c>#:package</c> directives.</para>
    /// </remarks>
    private static (Assembly? Assembly, List<string> Errors) Compile(string source, string fileName, IReadOnlyList<MetadataReference> packageReferences) =>
        CompileWithReferences(source, fileName, [.. _references.Value, .. packageReferences]);

    internal static (Assembly? Assembly, List<string> Errors) CompileWithReferences(
        string source, string fileName, IReadOnlyList<MetadataReference> references)
    {
        var compilation = CreateCompilation(source, fileName, references);
        using var ms = new MemoryStream();
        var result = compilation.Emit(ms);
        // Errors are returned instead of loading, so a failed compile never loads anything.
        if (!result.Success) return (null, ErrorLines(result.Diagnostics));
        ms.Seek(0, SeekOrigin.Begin);
        // Each successful compile loads a new assembly that stays loaded for the process. The
        // cache above keeps unchanged files from loading twice.
        return (Assembly.Load(ms.ToArray()), []);
    }

    private static CSharpCompilation CreateCompilation(
        string source, string fileName, IReadOnlyList<MetadataReference> references)
    {
        var syntaxTree = CSharpSyntaxTree.ParseText(source, path: fileName);
        // A Guid suffix gives every compilation a distinct assembly name, so recompiling the same
        // file never collides with a loaded copy.
        return CSharpCompilation.Create(
            $"{Path.GetFileNameWithoutExtension(fileName)}_{Guid.NewGuid():N}",
            [GlobalUsings, syntaxTree],
            references,
            new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: OptimizationLevel.Release,
                nullableContextOptions: NullableContextOptions.Enable));
    }

    private static List<string> ErrorLines(IEnumerable<Diagnostic> diagnostics) =>
        diagnostics
            .Where(d => d.Severity == DiagnosticSeverity.Error)
            .Select(d => $"{d.Location.GetLineSpan().StartLinePosition.Line + 1}: {RemovedDeviceLayer.Explain(d) ?? RenamedApi.Explain(d) ?? d.GetMessage()}")
            .ToList();

    /// <summary>
    /// Builds the reference set tools compile against: the trusted platform assemblies from
    /// disk, or, in a bundled host where those have no files, the loaded assemblies' in-memory
    /// images; then the bundled libraries and the app's own tool assembly.
    /// </summary>
    private static IReadOnlyList<MetadataReference> BuildReferences() => BuildReferences(forceInMemory: false);

    internal static IReadOnlyList<MetadataReference> BuildReferences(bool forceInMemory)
    {
        var refs = new List<MetadataReference>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Without a trusted-platform list this is empty, and only the in-memory path can add
        // framework references.
        var trusted = (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string)?
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries) ?? [];

        if (!forceInMemory)
            AddTrustedFromDisk(refs, seen, trusted);

        // In a bundled host the trusted paths have no files, so the disk pass adds little and the
        // loaded images fill the gap.
        if (forceInMemory || IsBundledHost())
            AddBundledInMemory(refs, seen, trusted, forceInMemory);

        // The bundled libraries and the app's tool types are referenced through their marker types.
        foreach (var type in CustomToolDependencies.Bundled.SelectMany(library => library.Markers))
            AddAssembly(refs, seen, type, forceInMemory);
        // This is added last, and skipped if an assembly of that name was already referenced.
        AddAssembly(refs, seen, typeof(IConfigurableTool), forceInMemory);

        return refs;
    }

    private static void AddTrustedFromDisk(
        List<MetadataReference> refs, HashSet<string> seen, string[] trusted)
    {
        foreach (var path in trusted)
        {
            if (!File.Exists(path)) continue;
            // The first path seen for an assembly name wins. Later duplicates are ignored.
            if (!seen.Add(Path.GetFileNameWithoutExtension(path))) continue;
            refs.Add(MetadataReference.CreateFromFile(path));
        }
    }

    private static void AddBundledInMemory(
        List<MetadataReference> refs, HashSet<string> seen, string[] trusted, bool forceInMemory)
    {
        // Names already referenced from disk are not reloaded.
        foreach (var name in trusted.Select(Path.GetFileNameWithoutExtension).Concat(BundledFacadeAssemblies))
        {
            if (string.IsNullOrEmpty(name) || seen.Contains(name)) continue;
            try
            {
                // Loaded by name so that the loop below finds it among the loaded assemblies.
                Assembly.Load(new AssemblyName(name));
            }
            catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
            {
                // An optional assembly may be absent.
            }
        }

        // Every loaded assembly becomes a reference, from its file or its in-memory image.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = assembly.GetName().Name;
            // Names are marked seen only when a reference was actually created, so a later source
            // can still supply one.
            if (string.IsNullOrEmpty(name) || seen.Contains(name)) continue;
            var reference = TryCreateReference(assembly, forceInMemory);
            if (reference is not null)
            {
                refs.Add(reference);
                seen.Add(name);
            }
        }
    }

    /// <summary>
    /// In a single-file bundle the core library has no file location, so this Location is empty.
    /// </summary>
    private static bool IsBundledHost() => string.IsNullOrEmpty(typeof(object).Assembly.Location);

    private sealed record Extraction(List<List<Tool>> Tools, List<string> Problems, List<string> Skipped, List<string> OnDrivers);

    private static void ExtractTools(Assembly assembly, string fileName, Extraction found, IReadOnlyList<ScriptDeviceContext> deviceContexts, RunCapabilities capabilities)
    {
        Type[]? exported = ExportedTypes(assembly, fileName, found.Problems);
        if (exported is null) return;

        foreach (var type in exported)
        {
            // Concrete Tool subclasses only. Other exported types in the file are ignored without
            // a notice.
            if (type.IsAbstract || !typeof(Tool).IsAssignableFrom(type)) continue;
            if (DriverConstructor.Explain(type) is { } onDrivers)
            {
                // Collected rather than instantiated: constructing a driver-taking tool would
                // start the devices the run refuses to drive.
                found.OnDrivers.Add($"{fileName}: {onDrivers}");
                continue;
            }
            AddTool(type, fileName, found, deviceContexts, capabilities);
        }
    }

    private static Type[]? ExportedTypes(Assembly assembly, string fileName, List<string> problems)
    {
        try
        {
            return assembly.GetExportedTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // This shows the first loader exception, which usually names the missing dependency,
            // rather than the generic wrapper message.
            var inner = ex.LoaderExceptions.FirstOrDefault(e => e is not null)?.Message ?? ex.Message;
            problems.Add($"{fileName}: {ex.GetType().Name}: {inner}");
            return null;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            problems.Add($"{fileName}: {Describe(ex)}");
            return null;
        }
    }

    private static void AddTool(Type type, string fileName, Extraction found, IReadOnlyList<ScriptDeviceContext> deviceContexts, RunCapabilities capabilities)
    {
        try
        {
            var runs = false;
            for (var i = 0; i < deviceContexts.Count; i++)
            {
                // Null means the type cannot be built for this context. That is not an error.
                var tool = ToolConstructor.TryConstruct(type, deviceContexts[i], capabilities: capabilities);
                if (tool is null) continue;
                found.Tools[i].Add(tool);
                runs = true;
            }
            // A skip is recorded only when no context accepted the type, and only if a reason can
            // be given.
            if (!runs && ToolConstructor.DescribeSkippedReason(type, deviceContexts) is { } reason)
                found.Skipped.Add(reason);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Constructors invoked by reflection wrap their exception, so the inner one carries
            // the tool's actual message.
            var cause = ex is TargetInvocationException t ? t.InnerException ?? ex : ex;
            found.Problems.Add($"{fileName}: {type.Name}() failed: {cause.Message}");
        }
    }

    /// <remarks>
    /// Adds a reference to the marker type's assembly unless one of that name is already present.
    /// </remarks>
    private static void AddAssembly(List<MetadataReference> refs, HashSet<string> seen, Type markerType, bool forceInMemory)
    {
        var assembly = markerType.Assembly;
        var name = assembly.GetName().Name;
        if (string.IsNullOrEmpty(name) || seen.Contains(name)) return;

        var reference = TryCreateReference(assembly, forceInMemory);
        if (reference is null) return;

        refs.Add(reference);
        seen.Add(name);
    }

    private static MetadataReference? TryCreateReference(Assembly assembly, bool forceInMemory)
    {
        // Dynamic assemblies have neither a file nor raw metadata to reference.
        if (assembly.IsDynamic) return null; // no metadata to reference at all

        if (!forceInMemory)
        {
            var location = assembly.Location;
            // A location that no longer exists falls through to the in-memory image.
            if (!string.IsNullOrEmpty(location) && File.Exists(location))
                return MetadataReference.CreateFromFile(location);
        }

        return TryCreateInMemoryReference(assembly);
    }

    /// <remarks>
    /// A reference over an assembly's raw in-memory metadata, for assemblies that have no
    /// file on disk.
    /// </remarks>
    private static unsafe MetadataReference? TryCreateInMemoryReference(Assembly assembly)
    {
        // This returns null when the runtime exposes no raw metadata for the assembly, and the
        // caller then skips it.
        if (!assembly.TryGetRawMetadata(out byte* pe, out int length)) return null;

        var metadata = AssemblyMetadata.Create(ModuleMetadata.CreateFromMetadata((IntPtr)pe, length));
        var name = assembly.GetName().Name!;
        return metadata.GetReference(display: name);
    }

    private static string ComputeHash(string content) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    [GeneratedRegex(@"(\.\d+)+$")]
    private static partial Regex VersionSuffix();

    /// <summary>
    /// The tool names the loadable tools of <paramref name="source"/> pass to the
    /// <see cref="Tool"/> base constructor, where they are constants or constants forwarded
    /// through intermediate base constructors.
    /// </summary>
    public static IReadOnlyList<string> ToolNames(string source)
    {
        // This compiles against runtime references only, without package references, so names are
        // still found when package types fail to bind.
        var compilation = CreateCompilation(PackageDirectiveParser.StripDirectives(source), "tool.cs", _references.Value);
        var found = new List<string>();
        foreach (var (_, constructors) in LoadableTools(compilation))
            foreach (var ctor in constructors)
            {
                // Each constructor starts with no known parameters, at depth 0.
                var name = NameFrom(compilation, ctor, new(SymbolEqualityComparer.Default), 0);
                // Empty or unresolved names are dropped, and duplicates across constructors are
                // listed once.
                if (name is { Length: > 0 } && !found.Contains(name))
                    found.Add(name);
            }
        return found;
    }

    private const int MaxBaseChainDepth = 8;
    private const string ToolNameParameter = "name";

    private static string? NameFrom(CSharpCompilation compilation, IMethodSymbol ctor, Dictionary<IParameterSymbol, string> known, int depth)
    {
        // The depth bound stops the walk after 8 intermediate bases, and a constructor with no
        // base call ends it.
        if (depth > MaxBaseChainDepth || BaseCall(compilation, ctor) is not { } call)
            return null;

        // The Tool base constructor itself: its name argument is the tool name.
        if (call.TargetMethod.ContainingType.ToDisplayString() == typeof(Tool).FullName)
        {
            var arg = call.Arguments.FirstOrDefault(a => a.Parameter?.Name == ToolNameParameter);
            // The name argument is found by parameter name, so named and positional arguments both
            // match.
            return arg is null ? null : Evaluate(arg.Value, known);
        }

        // An intermediate base: forward the arguments that evaluate to strings, by parameter.
        var forwarded = new Dictionary<IParameterSymbol, string>(SymbolEqualityComparer.Default);
        foreach (var argument in call.Arguments)
            if (argument.Parameter is { } parameter && Evaluate(argument.Value, known) is { } value)
                forwarded[parameter.OriginalDefinition] = value;

        // Only string-valued arguments are forwarded. A name built at run time yields null.
        return NameFrom(compilation, call.TargetMethod.OriginalDefinition, forwarded, depth + 1);
    }

    /// <summary>
    /// The base-constructor call of <c>ctor</c>: its constructor initializer, or the
    /// primary-constructor base type of its declaration.
    /// </summary>
    private static IInvocationOperation? BaseCall(CSharpCompilation compilation, IMethodSymbol ctor)
    {
        foreach (var reference in ctor.DeclaringSyntaxReferences)
        {
            var node = reference.GetSyntax();
            SyntaxNode? initializer = node switch
            {
                ConstructorDeclarationSyntax { Initializer: { } declared } => declared,
                TypeDeclarationSyntax { BaseList.Types: var types } =>
                    types.OfType<PrimaryConstructorBaseTypeSyntax>().FirstOrDefault(),
                _ => null,
            };
            // Only the first declaration that has a base call is used. A constructor with no
            // explicit initializer returns null.
            if (initializer is not null &&
                compilation.GetSemanticModel(node.SyntaxTree).GetOperation(initializer) is IInvocationOperation call)
                return call;
        }
        return null;
    }

    private static string? Evaluate(IOperation value, Dictionary<IParameterSymbol, string> known)
    {
        // Implicit and explicit conversions are peeled off, so a converted constant still
        // evaluates.
        while (value is IConversionOperation conversion)
            value = conversion.Operand;
        if (value.ConstantValue.HasValue && value.ConstantValue.Value is string literal)
            return literal;
        // A parameter reference evaluates only when the derived constructor forwarded a constant
        // for it.
        return value is IParameterReferenceOperation reference && known.TryGetValue(reference.Parameter.OriginalDefinition, out var forwarded)
            ? forwarded
            : null;
    }
}
