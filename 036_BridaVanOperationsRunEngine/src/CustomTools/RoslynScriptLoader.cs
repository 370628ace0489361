using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Tools;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Operations;
using Tool = BridaVan.Tools.Tool;

namespace BridaVan.Operations.Run.Engine.CustomTools;

/// <summary>
/// Loads the <c>.cs</c> files of a project's custom tools directory as agent tools at run time,
/// compiled in-process by Roslyn. Package directives in the files are resolved first. A file that
/// cannot be read or does not compile aborts the run; a tool that cannot be constructed is named in
/// a warning and left out, and a tool for another device type is reported as skipped.
/// The same compilation also checks a single source for the authoring path.
/// </summary>
public static partial class RoslynScriptLoader
{
    /// <summary>
    /// Returned by <see cref="CompileErrorsAsync" /> when the source compiles but declares no tool a
    /// run would load.
    /// </summary>
    public const string NoLoadableToolError =
        "The file defines no public Tool subclass with a parameterless or device constructor, " +
        "so a run would not load it. Declare `public sealed class <Name>Tool : Tool` with a " +
        "public `()`, `(IAgentOs)`, `(IWebAgentOs)`, `(IAndroidAgentOs)` or `(IIosAgentOs)` constructor.";

    /// <summary>
    /// Keyed by a hash of source and package set, so identical source is loaded only once per
    /// process instead of loading a fresh copy on every run.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Assembly> _cache = new();
    private static readonly ConcurrentDictionary<string, string> _packageAssemblies =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> _nativeLibraries =
        new(StringComparer.OrdinalIgnoreCase);

    static RoslynScriptLoader()
    {
        // The default context raises this only after its own probing fails. Returning IntPtr.Zero
        // leaves the load to fail as usual. The handler is registered once per process, so entries
        // from earlier runs stay registered, and a later library with the same key replaces the
        // earlier path.
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
            _nativeLibraries.TryGetValue(NativeKey(name), out var path) && File.Exists(path)
                ? NativeLibrary.Load(path)
                : IntPtr.Zero;
        // Matching is by simple name only, so a package assembly is served whatever version the
        // reference asks for. A path registered by an earlier run stays in the map until it is
        // overwritten.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            var simpleName = name.Name;
            return simpleName is not null &&
                   _packageAssemblies.TryGetValue(simpleName, out var path) && File.Exists(path)
                ? context.LoadFromAssemblyPath(path)
                : null;
        };
    }

    // The implicit usings every custom tool compiles with, parsed once and added as a second syntax
    // tree to each compilation.
    private static readonly SyntaxTree GlobalUsings = CSharpSyntaxTree.ParseText(
        "global using System;\n" +
        "global using System.Collections.Generic;\n" +
        "global using System.Diagnostics;\n" +
        "global using System.IO;\n" +
        "global using System.Linq;\n" +
        "global using System.Net.Http;\n" +
        "global using System.Net.Http.Headers;\n" +
        "global using System.Text;\n" +
        "global using System.Text.Json.Nodes;\n" +
        "global using System.Text.RegularExpressions;\n" +
        "global using System.Threading;\n" +
        "global using System.Threading.Tasks;\n" +
        "global using BridaVan.Tools;\n" +
        "global using BridaVan.Tools.Computer;\n" +
        "global using BridaVan.Tools.Android;\n" +
        "global using BridaVan.Tools.Ios;\n" +
        "global using BridaVan.Tools.Web;\n" +
        "// ImageData is the SDK's image currency and the only way to hand an\n" +
        "// image back: ToolResult.FromTextAndImage takes one. Without this,\n" +
        "// every screenshot-returning tool needs its own using for a type it\n" +
        "// cannot avoid.\n" +
        "global using BridaVan.Imaging;\n" +
        "// The SDK root namespace, for AutomationException: the only way a tool can\n" +
        "// abort the run outright rather than hand the agent a failed ToolResult.\n" +
        "// Without this a tool that reports an unrecoverable infrastructure failure\n" +
        "// does not compile, which the tester only discovers at generate time.\n" +
        "global using BridaVan;\n" +
        "global using BridaVan.Operations.Run.Engine.Tools;\n" +
        "global using BridaVan.Operations.Run.Engine.Configuration;",
        path: "<global-usings>");

    /// <summary>
    /// PublicationOnly lets simultaneous first callers each build a list; only one is kept and
    /// handed to everyone.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<MetadataReference>> _references =
        new(BuildReferences, LazyThreadSafetyMode.PublicationOnly);

    /// <summary>
    /// The namespaces of the implicit usings custom tools compile with, parsed from
    /// <see cref="GlobalUsings"/> so the list cannot drift from it.
    /// </summary>
    public static IReadOnlyList<string> GlobalUsingNamespaces { get; } =
        GlobalUsings.ToString()
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("global using ", StringComparison.Ordinal))
            .Select(line => line["global using ".Length..].TrimEnd(';'))
            .ToList();

    // The types a JSON node value can be read as with GetValue/TryGetValue; anything else throws at
    // run time.
    private static readonly HashSet<SpecialType> JsonReadableSpecialTypes =
    [
        SpecialType.System_String, SpecialType.System_Boolean,
        SpecialType.System_SByte, SpecialType.System_Byte,
        SpecialType.System_Int16, SpecialType.System_UInt16,
        SpecialType.System_Int32, SpecialType.System_UInt32,
        SpecialType.System_Int64, SpecialType.System_UInt64,
        SpecialType.System_Single, SpecialType.System_Double,
        SpecialType.System_Decimal, SpecialType.System_DateTime,
        SpecialType.System_Char, SpecialType.System_Object,
    ]; // Nullable<T> is classified by its type argument below.

    private static readonly HashSet<string> JsonReadableTypeNames =
    [
        // Readable types that have no SpecialType, matched by display name.
        "System.DateTimeOffset", "System.Guid", "System.Text.Json.JsonElement",
    ];

    /// <summary>
    /// Compiles every <c>.cs</c> file in the project's custom tools directory and returns the tools
    /// that can be constructed for the current device. Unreadable or non-compiling files and package
    /// problems abort the run; everything else is reported as a warning.
    /// </summary>
    public static async Task<IReadOnlyList<Tool>> LoadAsync(
        RunnerContext context,
        ConversationBuffer buffer,
        ScriptDeviceContext deviceContext = default,
        CancellationToken cancellationToken = default)
    {
        string toolsDir = context.CustomToolsDir;
        if (!Directory.Exists(toolsDir))
        {
            return [];
        }
        RunCapabilities capabilities = new()
        {
            Secrets = context.Secrets,
            Authenticators = context.Authenticators,
            Integrations = context.Integrations,
        };
        List<string>? scriptPaths = ScriptPaths(toolsDir, buffer);
        // A null list means the warning was already posted; a missing or empty folder returns no
        // tools without any notice.
        if (scriptPaths is null || scriptPaths.Count == 0)
        {
            return [];
        }

        List<(string FileName, string Source)> sources = [];
        List<(PackageDirective Directive, string FileName)> directiveRequests = [];
        // An unreadable file aborts at once. Directive errors are gathered across all files first,
        // so one abort names all of them.
        ReadSources(scriptPaths, buffer, sources, directiveRequests);

        // Packages must be resolved before anything compiles, because their assemblies become
        // compile references and load targets.
        PackageResolution resolution =
            await ResolvePackagesAsync(directiveRequests, context, buffer, cancellationToken).ConfigureAwait(false);
        List<MetadataReference> packageReferences = RegisterPackageAssemblies(resolution);
        // Resolved packages and the app version are part of every cache key. Adding a package or
        // upgrading the app therefore recompiles each file, even when its source is unchanged.
        string cacheKeySuffix =
            "|packages:" + string.Join(";", resolution.ResolvedPackages) + "|app:" + AppVersion;

        List<Tool> tools = [];
        List<string> problems = [];
        List<string> skipped = [];
        foreach ((string fileName, string source) in sources)
        {
            ExtractTools(
                CompiledAssembly(fileName, source, cacheKeySuffix, packageReferences, buffer),
                fileName,
                tools,
                problems,
                skipped,
                deviceContext,
                capabilities);
        }
        ReportLoadOutcome(buffer, toolsDir, tools, problems, skipped);
        return tools;
    }

    private static List<string>? ScriptPaths(string toolsDir, ConversationBuffer buffer)
    {
        try
        {
            // Ordinal order keeps compile order, tool order and problem lists identical on every
            // file system.
            return [.. Directory.GetFiles(toolsDir, "*.cs").Order(StringComparer.Ordinal)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportWarning(buffer, "Couldn't load custom tools", "From " + toolsDir + ":\n" + Describe(ex));
            return null;
        }
    }

    private static void ReadSources(
        List<string> scriptPaths,
        ConversationBuffer buffer,
        List<(string FileName, string Source)> sources,
        List<(PackageDirective Directive, string FileName)> directiveRequests)
    {
        List<string> directiveErrors = [];
        foreach (string scriptPath in scriptPaths)
        {
            string fileName = Path.GetFileName(scriptPath);
            string source;
            try
            {
                source = File.ReadAllText(scriptPath, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Abort(buffer, "Couldn't read a custom tool", fileName + ": " + Describe(ex));
                return;
            }
            sources.Add((fileName, source));
            PackageDirectiveScan scan = PackageDirectiveParser.Parse(source);
            directiveRequests.AddRange(scan.Directives.Select(d => (d, fileName)));
            directiveErrors.AddRange(scan.Errors.Select(e => $"{fileName}: {e}"));
        }
        if (directiveErrors.Count > 0)
        {
            Abort(
                buffer,
                "Invalid #:package directive in custom tools",
                string.Join("\n", directiveErrors));
        }
    }

    private static async Task<PackageResolution> ResolvePackagesAsync(
        List<(PackageDirective Directive, string FileName)> directiveRequests,
        RunnerContext context,
        ConversationBuffer buffer,
        CancellationToken cancellationToken)
    {
        PackageResolution resolution;
        try
        {
            resolution = await ScriptPackageResolver.ResolveAsync(
                directiveRequests,
                context.ProjectRoot,
                cancellationToken,
                context.CustomTools.NugetTimeoutMs
            ).ConfigureAwait(false);
        }
        catch (ToolLoadException ex)
        {
            ReportProblem(buffer, "Custom tool dependencies couldn't be resolved — run aborted", ex.Message);
            // Posted to the buffer first, then rethrown so the run stops.
            throw;
        }
        foreach (string warning in resolution.Warnings)
        {
            ReportWarning(buffer, "Custom tool package notice", warning);
        }
        return resolution;
    }

    private static List<MetadataReference> RegisterPackageAssemblies(PackageResolution resolution)
    {
        // Only files that exist are both registered for loading and used as references, so the two
        // sets cannot disagree.
        string[] existing = [.. resolution.AssemblyPaths.Where(File.Exists)];
        foreach (string assemblyPath in existing)
        {
            // Keyed by file name without extension, which is the simple name the Resolving handler
            // looks up. A later path with the same name replaces the earlier one.
            _packageAssemblies[Path.GetFileNameWithoutExtension(assemblyPath)] = assemblyPath;
        }
        foreach (string nativePath in resolution.NativeLibraryPaths.Where(File.Exists))
        {
            _nativeLibraries[NativeKey(Path.GetFileName(nativePath))] = nativePath;
        }
        return [.. existing.Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))];
    }

    private static Assembly CompiledAssembly(
        string fileName,
        string source,
        string cacheKeySuffix,
        List<MetadataReference> packageReferences,
        ConversationBuffer buffer)
    {
        // The directives are still in the hashed source, so changing only a directive line also
        // changes the key.
        string cacheKey = ComputeHash(source + cacheKeySuffix);
        if (_cache.TryGetValue(cacheKey, out Assembly? cached))
        {
            return cached;
        }

        (Assembly? assembly, List<string> errors) =
            Compile(PackageDirectiveParser.StripDirectives(source), fileName, packageReferences);
        if (errors.Count > 0)
        {
            Abort(
                buffer,
                "A custom tool didn't compile — run aborted",
                fileName + ":\n  " + string.Join("\n  ", errors));
        }
        // Abort always throws when there are errors, so the assembly is non-null here.
        _cache[cacheKey] = assembly!;
        return assembly!;
    }

    private static void ReportLoadOutcome(
        ConversationBuffer buffer,
        string toolsDir,
        List<Tool> tools,
        List<string> problems,
        List<string> skipped)
    {
        if (problems.Count > 0)
        {
            ReportWarning(
                buffer,
                "Some custom tools didn't load",
                "From " + toolsDir + ":\n" + string.Join("\n", problems));
        }
        if (skipped.Count > 0)
        {
            ReportWarning(
                buffer,
                "Custom tools skipped — device not available for this run",
                $"From {toolsDir}:\n{string.Join("\n", skipped)}\n" +
                "These tools will be active when the project is run against the matching device type.");
        }
        // Reached only when .cs files exist. If all three lists are empty, every file compiled but
        // none declared a constructible Tool.
        if (tools.Count == 0 && problems.Count == 0 && skipped.Count == 0)
        {
            ReportWarning(
                buffer,
                "No custom tools found",
                toolsDir + " contains .cs files but none define a public Tool subclass with a " +
                "parameterless or device constructor. The agent will run with the built-in tools only.");
        }
    }

    /// <summary>
    /// Problems with one script, compiled the way <see cref="LoadAsync"/> compiles it, packages and
    /// all: directive errors, package resolution errors, compile errors as <c>line: message</c>,
    /// JSON reads that cannot succeed, and a missing loadable tool. Empty means the script is fine.
    /// </summary>
    public static async Task<IReadOnlyList<string>> CompileErrorsAsync(
        string source,
        string? projectRoot,
        CancellationToken cancellationToken = default)
    {
        PackageDirectiveScan scan = PackageDirectiveParser.Parse(source);
        if (scan.Errors.Count > 0)
        {
            return [.. scan.Errors];
        }
        IReadOnlyList<PackageDirective> directives = scan.Directives;
        IReadOnlyList<MetadataReference> packageReferences = [];
        if (directives.Count > 0)
        {
            PackageResolution resolution;
            try
            {
                // This check uses a fixed 120000 ms timeout rather than the project's configured
                // NuGet timeout.
                resolution = await ScriptPackageResolver.ResolveAsync(
                    [.. directives.Select(d => (d, FileName: "generated.cs"))], projectRoot,
                    cancellationToken, 120000).ConfigureAwait(false);
            }
            catch (ToolLoadException ex)
            {
                return [ex.Message];
            }
            // Only the check rejects directives for packages the app always ships; a run does not
            // reject them.
            List<string> appProvided = [.. resolution.AppProvidedDirectives
                .Where(CustomToolDependencies.IsAlwaysAvailable)
                .Select(AppProvidedDirectiveError)];
            if (appProvided.Count > 0)
            {
                return appProvided;
            }
            // Package assemblies serve only as references here and are not registered with the
            // resolvers, because nothing is loaded.
            packageReferences =
                [.. resolution.AssemblyPaths.Where(File.Exists).Select(p => MetadataReference.CreateFromFile(p))];
        }
        string stripped = PackageDirectiveParser.StripDirectives(source);
        CSharpCompilation compilation = CreateCompilation(
            stripped, "generated.cs", [.. _references.Value, .. packageReferences]);
        using MemoryStream stream = new();
        // Emitted into a discarded stream. Nothing from the checked source is loaded into the
        // process.
        EmitResult result = compilation.Emit(stream, cancellationToken: cancellationToken);
        if (!result.Success)
        {
            return ErrorLines(result.Diagnostics);
        }
        // A file that compiles may still fail at run time or load no tool at all.
        List<string>? cacheErrors = JsonReadErrors(compilation);
        if (cacheErrors != null && cacheErrors.Count > 0)
        {
            return cacheErrors;
        }
        return DeclaresLoadableTool(compilation) ? [] : [NoLoadableToolError];
    }

    /// <summary>
    /// Calls to the <c>System.Text.Json.Nodes</c> <c>GetValue&lt;T&gt;</c> / <c>TryGetValue&lt;T&gt;</c>
    /// methods whose type argument a JSON value can never be read as, one <c>line: message</c> entry per
    /// call, in source order.
    /// </summary>
    private static List<string>? JsonReadErrors(CSharpCompilation compilation)
    {
        List<string> errors = [];
        // The global usings tree is the same instance in every compilation, so a reference
        // comparison is enough to skip it.
        foreach (SyntaxTree tree in compilation.SyntaxTrees.Where(t => t != GlobalUsings))
        {
            SemanticModel model = compilation.GetSemanticModel(tree);
            foreach (InvocationExpressionSyntax invocation in
                tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                // A null result does not match the positional pattern, so every call other than a
                // JSON read is skipped.
                if (JsonRead(model.GetSymbolInfo(invocation).Symbol) is not var (method, type))
                {
                    continue;
                }
                if (!IsJsonReadable(type))
                {
                    // 0-based (GetLineSpan().StartLinePosition.Line) + 1: source order, every line.
                    int line = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                    errors.Add(
                        $"{line}: {method.Name}<{type.ToDisplayString()}>() can never read a JSON value — it throws " +
                        "on every call. Read input with GetValue<string>(), GetValue<int>(), GetValue<long>(), " +
                        "GetValue<double>() or GetValue<bool>() (nullable forms work too), and convert afterwards.");
                }
            }
        }
        return errors;
    }

    /// <summary>
    /// The method and its type argument when <paramref name="symbol" /> is a <c>GetValue&lt;T&gt;</c> or
    /// <c>TryGetValue&lt;T&gt;</c> in <c>System.Text.Json.Nodes</c> with a concrete type argument; an
    /// argument that still contains a type parameter is skipped.
    /// </summary>
    private static (IMethodSymbol Method, ITypeSymbol Type)? JsonRead(ISymbol? symbol)
    {
        if (symbol is IMethodSymbol
            {
                Name: "GetValue" or "TryGetValue",
                TypeArguments: [{ } typeArgument],
            } method &&
            method.ContainingNamespace?.ToDisplayString() == "System.Text.Json.Nodes" &&
            !ContainsTypeParameter(typeArgument))
        {
            return (method, typeArgument);
        }
        return null;
    }

    private static bool ContainsTypeParameter(ITypeSymbol type) =>
        type switch
        {
            ITypeParameterSymbol => true,
            INamedTypeSymbol named => named.TypeArguments.Any(ContainsTypeParameter),
            IArrayTypeSymbol array => ContainsTypeParameter(array.ElementType),
            _ => false,
        };

    private static bool IsJsonReadable(ITypeSymbol type)
    {
        // Nullable<T> is readable exactly when T is.
        if (type is INamedTypeSymbol { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T } nullable)
        {
            // For example, GetValue<int?>() passes because int does, while GetValue<TimeSpan?>()
            // is reported.
            return IsJsonReadable(nullable.TypeArguments[0]);
        }
        return JsonReadableSpecialTypes.Contains(type.SpecialType) ||
               JsonReadableTypeNames.Contains(type.ToDisplayString());
    }

    public static string AppProvidedDirectiveError(string packageId) =>
        "`#:package " + packageId + "` is already available in the app — remove the directive and use " +
        "it directly (a declared version would be ignored: the tool always runs on the app's copy).";

    private static bool DeclaresLoadableTool(CSharpCompilation compilation) =>
        LoadableTools(compilation).Any();

    /// <summary>
    /// Every public, non-abstract <see cref="Tool" /> subclass in the compilation with at least one
    /// public constructor that is parameterless or takes exactly one known device type, together with
    /// those constructors.
    /// </summary>
    private static IEnumerable<(INamedTypeSymbol Tool, IReadOnlyList<IMethodSymbol> Constructors)>
        LoadableTools(CSharpCompilation compilation)
    {
        // Looked up by metadata name. If the references lack the Tool type, nothing counts as
        // loadable.
        INamedTypeSymbol? tool = compilation.GetTypeByMetadataName(typeof(Tool).FullName!);
        if (tool is null)
        {
            yield break;
        }
        // Device types missing from the references drop out, so their constructors do not qualify.
        List<INamedTypeSymbol> devices = [
            .. ToolConstructor.DeviceParameterTypes
                .Select(t => compilation.GetTypeByMetadataName(t.FullName!))
                .OfType<INamedTypeSymbol>(),
        ];
        foreach (INamedTypeSymbol type in ExportedClasses(compilation.Assembly.GlobalNamespace))
        {
            // DerivesFrom starts at the base type, so only subclasses count and indirect ones do
            // too.
            if (type.IsAbstract || !DerivesFrom(type, tool))
            {
                continue;
            }
            List<IMethodSymbol> constructors = LoadableConstructors(type, devices);
            if (constructors.Count > 0)
            {
                yield return (type, constructors);
            }
        }
    }

    private static List<IMethodSymbol> LoadableConstructors(
        INamedTypeSymbol type, List<INamedTypeSymbol> devices) =>
        [
            .. type.InstanceConstructors.Where(ctor =>
                ctor.DeclaredAccessibility == Accessibility.Public &&
                (ctor.Parameters.Length == 0
                 || (ctor.Parameters.Length == 1 &&
                     devices.Exists(d => SymbolEqualityComparer.Default.Equals(d, ctor.Parameters[0].Type)))))
        ];

    private static IEnumerable<INamedTypeSymbol> ExportedClasses(INamespaceOrTypeSymbol container)
    {
        // Public, non-generic classes in every namespace, including classes nested in public types.
        foreach (var member in container.GetMembers())
        {
            if (member is INamespaceSymbol ns)
            {
                foreach (var nested in ExportedClasses(ns))
                {
                    yield return nested;
                }
            }
            else if (member is INamedTypeSymbol named
                     && member.DeclaredAccessibility == Accessibility.Public)
            {
                // Generic classes are not returned, but classes nested inside a public generic
                // type are still visited. Types nested in non-public types are never reached.
                if (named is { TypeKind: TypeKind.Class, IsGenericType: false })
                {
                    yield return named;
                }
                foreach (var nested in ExportedClasses(named))
                {
                    yield return nested;
                }
            }
        }
    }

    private static bool DerivesFrom(INamedTypeSymbol type, INamedTypeSymbol baseType)
    {
        for (var current = type.BaseType; current is not null; current = current.BaseType)
        {
            if (SymbolEqualityComparer.Default.Equals(current, baseType))
            {
                return true;
            }
        }
        return false;
    }

    private static (Assembly? Assembly, List<string> Errors) Compile(
        string source,
        string fileName,
        IReadOnlyList<MetadataReference> packageReferences) =>
        CompileWithReferences(source, fileName, [.. _references.Value, .. packageReferences]);

    /// <summary>
    /// Single-file compilation against a given reference set: the loaded assembly, or the error lines
    /// when the compilation fails.
    /// </summary>
    internal static (Assembly? Assembly, List<string> Errors) CompileWithReferences(
        string source,
        string fileName,
        IReadOnlyList<MetadataReference> references)
    {
        CSharpCompilation compilation = CreateCompilation(source, fileName, references);
        using MemoryStream stream = new();
        EmitResult result = compilation.Emit(stream);
        if (!result.Success)
        {
            return (null, ErrorLines(result.Diagnostics));
        }
        stream.Seek(0, SeekOrigin.Begin);
        // Each successful call loads a new assembly into the process, and it stays there; the
        // cache in CompiledAssembly avoids repeating this.
        return (Assembly.Load(stream.ToArray()), []);
    }

    private static CSharpCompilation CreateCompilation(
        string source, string fileName, IReadOnlyList<MetadataReference> references)
    {
        SyntaxTree tree = CSharpSyntaxTree.ParseText(source, path: fileName);
        // A fresh GUID in the assembly name keeps two files with the same name, or two
        // compilations of one file, from clashing once both are loaded.
        return CSharpCompilation.Create(
            $"{Path.GetFileNameWithoutExtension(fileName)}_{Guid.NewGuid():N}",
            [GlobalUsings, tree],
            references,
            new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: OptimizationLevel.Release,
                nullableContextOptions: NullableContextOptions.Enable));
    }

    private static List<string> ErrorLines(IEnumerable<Diagnostic> diagnostics) =>
        [.. diagnostics
            .Where(d => d.Severity == DiagnosticSeverity.Error)
            .Select(d => $"{d.Location.GetLineSpan().StartLinePosition.Line + 1}: {d.GetMessage()}")];

    /// <summary>
    /// The references every custom tool compiles against: the trusted platform assemblies, the
    /// assemblies loaded in the process when running from a single-file bundle, the bundled libraries
    /// a custom tool may use, and the engine's own tool types.
    /// </summary>
    private static IReadOnlyList<MetadataReference> BuildReferences() => BuildReferences(forceInMemory: false);

    /// <summary>
    /// The seen set dedupes by simple name, case-insensitively, and the first reference wins. Disk
    /// references added earlier take precedence over in-memory ones.
    /// </summary>
    internal static IReadOnlyList<MetadataReference> BuildReferences(bool forceInMemory)
    {
        List<MetadataReference> refs = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        string[] trusted =
            (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string)?
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            ?? [];

        if (!forceInMemory)
        {
            AddTrustedFromDisk(refs, seen, trusted);
        }

        // In a single-file bundle the assemblies are not on disk, so references are made from the
        // metadata of the loaded assemblies instead.
        if (forceInMemory || IsBundledHost())
        {
            AddBundledInMemory(refs, seen, trusted, forceInMemory);
        }

        // Every bundled library a custom tool may use, from one table in CustomToolDependencies.
        foreach (CustomToolDependencies.BundledLibrary library in CustomToolDependencies.Bundled)
        {
            AddAssembly(refs, seen, library.Marker, forceInMemory);
        }

        // The engine's own tool types.
        AddAssembly(refs, seen, typeof(IConfigurableTool), forceInMemory);

        return refs;
    }

    private static void AddTrustedFromDisk(
        List<MetadataReference> refs, HashSet<string> seen, string[] trusted)
    {
        foreach (string path in trusted)
        {
            if (File.Exists(path) && seen.Add(Path.GetFileNameWithoutExtension(path)))
            {
                refs.Add((MetadataReference)MetadataReference.CreateFromFile(path));
            }
        }
    }

    private static readonly string[] BundledFacadeAssemblies =
    [
        "mscorlib", "netstandard", "System", "System.Core", "System.Runtime",
        "System.Runtime.Extensions", "System.Runtime.InteropServices", "System.Runtime.Numerics",
        "System.Collections", "System.Collections.Concurrent", "System.Collections.Immutable",
        "System.Collections.NonGeneric", "System.Collections.Specialized", "System.ComponentModel",
        "System.ComponentModel.Primitives", "System.ComponentModel.TypeConverter", "System.Console",
        "System.Data.Common", "System.Diagnostics.DiagnosticSource", "System.Diagnostics.Process",
        "System.IO.Compression", "System.IO.Compression.ZipFile", "System.IO.FileSystem",
        "System.IO.FileSystem.Watcher", "System.IO.MemoryMappedFiles", "System.IO.Pipes",
        "System.Linq", "System.Linq.Expressions", "System.Memory", "System.Net.Http",
        "System.Net.Http.Json", "System.Net.NetworkInformation", "System.Net.Primitives",
        "System.Net.Security", "System.Net.Sockets", "System.Net.WebSockets",
        "System.Net.WebSockets.Client", "System.ObjectModel", "System.Security.Cryptography",
        "System.Text.Encoding.Extensions", "System.Text.Encodings.Web", "System.Text.Json",
        "System.Text.RegularExpressions", "System.Threading", "System.Threading.Channels",
        "System.Threading.Tasks", "System.Threading.Tasks.Parallel", "System.Web.HttpUtility",
        "System.Xml.Linq", "System.Xml.ReaderWriter", "System.Xml.XDocument",
    ];

    private static void AddBundledInMemory(
        List<MetadataReference> refs, HashSet<string> seen, string[] trusted, bool forceInMemory)
    {
        // Load the platform assemblies and common facades first, so the loop below can reference them;
        // a name that cannot be loaded is skipped.
        var bundledFloor = trusted.Select(Path.GetFileNameWithoutExtension)
            .Concat(BundledFacadeAssemblies);
        foreach (string? simpleName in bundledFloor)
        {
            if (!string.IsNullOrEmpty(simpleName) && !seen.Contains(simpleName))
            {
                try
                {
                    // The load is only a side effect: it makes the assembly appear in
                    // GetAssemblies below, where the reference is actually created.
                    Assembly.Load(new AssemblyName(simpleName));
                }
                catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
                {
                }
            }
        }
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            string? name = assembly.GetName().Name;
            if (!string.IsNullOrEmpty(name) && !seen.Contains(name))
            {
                MetadataReference? reference = TryCreateReference(assembly, forceInMemory);
                if (reference is not null)
                {
                    refs.Add(reference);
                    // A name is marked seen only after a reference was made, so a later source can
                    // still supply it.
                    seen.Add(name);
                }
            }
        }
    }

    // A single-file bundle reports an empty Location for the framework's own assemblies.
    private static bool IsBundledHost() =>
        typeof(object).Assembly.Location.Length == 0;

    private static void ExtractTools(
        Assembly assembly,
        string fileName,
        List<Tool> tools,
        List<string> problems,
        List<string> skipped,
        ScriptDeviceContext deviceContext,
        RunCapabilities capabilities)
    {
        Type[]? exported = ExportedTypes(assembly, fileName, problems);
        if (exported is null)
        {
            return;
        }
        foreach (Type type in exported)
        {
            // Abstract classes are left out here as in LoadableTools. Non-public ones never
            // appear, because only exported types are listed.
            if (!type.IsAbstract && typeof(Tool).IsAssignableFrom(type))
            {
                AddTool(type, fileName, tools, problems, skipped, deviceContext, capabilities);
            }
        }
    }

    private static Type[]? ExportedTypes(Assembly assembly, string fileName, List<string> problems)
    {
        try
        {
            return assembly.GetExportedTypes();
        }
        catch (ReflectionTypeLoadException rtle)
        {
            // Name the inner failure, not the wrapper: the first loader exception carries the cause.
            string detail = rtle.LoaderExceptions.FirstOrDefault(e => e is not null)?.Message
                ?? rtle.Message;
            problems.Add($"{fileName}: {rtle.GetType().Name}: {detail}");
            return null;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            problems.Add(fileName + ": " + Describe(ex));
            return null;
        }
    }

    private static void AddTool(
        Type type,
        string fileName,
        List<Tool> tools,
        List<string> problems,
        List<string> skipped,
        ScriptDeviceContext deviceContext,
        RunCapabilities capabilities)
    {
        try
        {
            Tool? instance = ToolConstructor.TryConstruct(type, deviceContext, null, capabilities);
            // Null means the tool was not built for this device context. When no skip reason is
            // given, the tool disappears without a notice.
            if (instance is null)
            {
                // A device mismatch is reported as skipped, not as a problem.
                string? reason = ToolConstructor.DescribeSkippedReason(type, deviceContext);
                if (reason is not null)
                {
                    skipped.Add(reason);
                }
                return;
            }
            tools.Add(instance);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Constructors invoked through reflection come wrapped, so the message of the inner
            // exception is the one reported.
            Exception cause = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
            problems.Add($"{fileName}: {type.Name}() failed: {cause.Message}");
        }
    }

    /// <summary>
    /// Part of the compile-cache key, so an app upgrade recompiles every custom tool.
    /// </summary>
    private static string AppVersion =>
        (Assembly.GetEntryAssembly() ?? typeof(RoslynScriptLoader).Assembly)
            .GetName().Version?.ToString() ?? "0";

    private static void AddAssembly(
        List<MetadataReference> refs, HashSet<string> seen, Type markerType, bool forceInMemory)
    {
        Assembly assembly = markerType.Assembly;
        string? simpleName = assembly.GetName().Name;
        if (string.IsNullOrEmpty(simpleName) || seen.Contains(simpleName))
        {
            return;
        }
        MetadataReference? reference = TryCreateReference(assembly, forceInMemory);
        if (reference is not null)
        {
            refs.Add(reference);
            seen.Add(simpleName);
        }
    }

    private static MetadataReference? TryCreateReference(Assembly assembly, bool forceInMemory)
    {
        // A dynamic assembly has no file or raw metadata to reference.
        if (assembly.IsDynamic)
        {
            return null;
        }
        if (!forceInMemory)
        {
            string path = assembly.Location;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                return MetadataReference.CreateFromFile(path);
            }
        }
        // Also reached when the file is missing or Location is empty, as in a bundle.
        return TryCreateInMemoryReference(assembly);
    }

    private static unsafe MetadataReference? TryCreateInMemoryReference(Assembly assembly)
    {
        if (!System.Reflection.Metadata.AssemblyExtensions.TryGetRawMetadata(assembly, out byte* blob, out int length))
        {
            return null;
        }
        ModuleMetadata module = ModuleMetadata.CreateFromMetadata((nint)blob, length);
        AssemblyMetadata assemblyMetadata = AssemblyMetadata.Create(module);
        string? name = assembly.GetName().Name;
        return assemblyMetadata.GetReference(display: name);
    }

    private static string ComputeHash(string content)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        byte[] hash = System.Security.Cryptography.SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Maps a native library name (a file name or the name a P/Invoke asks for, e.g.
    /// <c>"libturbojpeg"</c>) to the key <see cref="RegisterPackageAssemblies"/> stores the library
    /// under: a <c>.so.</c> version tail, the extension, trailing numeric version parts and a
    /// <c>lib</c> prefix are dropped. Exposed for tests.
    /// </summary>
    internal static string NativeKey(string name)
    {
        // The key lets a P/Invoke name meet a package file name. For example, "libturbojpeg.so.0"
        // is cut to "libturbojpeg" here and loses its "lib" prefix at the end, so it becomes
        // "turbojpeg". That is the same key "turbojpeg.dll" and a request for "turbojpeg" produce.
        string key = name;
        int mid = key.IndexOf(".so.", StringComparison.OrdinalIgnoreCase);
        // Only a ".so." after the first character cuts the name, so a name starting with ".so." is
        // kept whole here.
        if (mid > 0)
        {
            key = key[..mid]; // libfoo.so.4.9 → libfoo
        }
        var extension = NativeExtensions.FirstOrDefault(
            e => key.EndsWith(e, StringComparison.OrdinalIgnoreCase));
        if (extension is not null)
        {
            key = key[..^extension.Length];
        }
        // Runs after the extension is removed, so "libfoo.1.2.dylib" first becomes "libfoo.1.2"
        // and then "libfoo".
        key = VersionSuffix().Replace(key, ""); // libturbojpeg.0.2.0 → libturbojpeg
        // A bare "lib" is kept as it is rather than shrinking to an empty key.
        return key.StartsWith("lib", StringComparison.OrdinalIgnoreCase) && key.Length > "lib".Length
            ? key["lib".Length..]
            : key;
    }

    private static readonly string[] NativeExtensions = [".dll", ".dylib", ".so"];

    [GeneratedRegex(@"(\.\d+)+$")]
    private static partial Regex VersionSuffix();

    // ── Logging & errors ─────────────────────────

    private static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message;

    // Title, then the body on the next line. A problem is posted as an error; a warning keeps the
    // run going.
    private static void ReportProblem(ConversationBuffer buffer, string title, string body) =>
        buffer.AddError(title + "\n" + body);

    private static void ReportWarning(ConversationBuffer buffer, string title, string body) =>
        buffer.AddNotice(title + "\n" + body);

    /// <summary>
    /// The exception carries the same title and body that were posted, so callers see the same text
    /// as the buffer.
    /// </summary>
    private static void Abort(ConversationBuffer buffer, string title, string body)
    {
        ReportProblem(buffer, title, body);
        throw new ToolLoadException(title + "\n" + body);
    }

    // ── Authoring + catalog enrichment (agents & the desktop app, never the run) ────────

    /// <summary>
    /// The name each loadable tool class passes to <see cref="Tool" />'s <c>name</c> parameter,
    /// followed through the chain of base constructor calls without running any code. Only constant
    /// strings and constructor parameters forwarded from a resolved call count; anything else yields
    /// no name for that constructor.
    /// </summary>
    public static IReadOnlyList<string> ToolNames(string source)
    {
        CSharpCompilation compilation = CreateCompilation(
            PackageDirectiveParser.StripDirectives(source), "tool.cs", [.. _references.Value]);
        List<string> names = [];
        // Only the compile references are used, with no package assemblies. Names are still
        // collected from whatever classes bind as loadable tools.
        foreach ((INamedTypeSymbol _, IReadOnlyList<IMethodSymbol> constructors) in LoadableTools(compilation))
        {
            foreach (var ctor in constructors)
            {
                string? name = NameFrom(compilation, ctor, new(SymbolEqualityComparer.Default), 0);
                // Keeps the first-seen order and drops duplicates when several constructors pass
                // the same name.
                if (!string.IsNullOrEmpty(name) && !names.Contains(name))
                {
                    names.Add(name);
                }
            }
        }
        return names;
    }

    private const int MaxBaseChainDepth = 8;
    private const string ToolNameParameter = "name";

    /// <summary>
    /// The value one constructor's base delegation finally passes as <see cref="Tool" />'s
    /// <c>name</c> argument, carrying evaluated arguments into the parameters of each intermediate
    /// constructor. <c>null</c> when there is no base call, the chain is too deep, or the argument
    /// cannot be evaluated.
    /// </summary>
    private static string? NameFrom(
        CSharpCompilation compilation,
        IMethodSymbol ctor,
        Dictionary<IParameterSymbol, string> known,
        int depth)
    {
        // The depth limit ends chains of base and this calls. It also ends a loop of constructors
        // that delegate to each other, which would otherwise recurse forever.
        if (depth > MaxBaseChainDepth || BaseCall(compilation, ctor) is not { } baseCall)
        {
            return null;
        }
        IMethodSymbol target = baseCall.TargetMethod;
        // The Tool constructor is recognised by display name. Only its "name" argument is
        // evaluated, whether passed by position or by name.
        if (target.ContainingType!.ToDisplayString() == typeof(Tool).FullName)
        {
            var argument = baseCall.Arguments.FirstOrDefault(a => a.Parameter?.Name == ToolNameParameter);
            return argument is null ? null : Evaluate(argument.Value, known);
        }
        // A fresh map per level means only values bound by the immediate caller are visible. For
        // example, class A() : Base("x") with Base(string n) : Tool(n) binds {n: "x"}, so the
        // result is "x".
        Dictionary<IParameterSymbol, string> bound = new(SymbolEqualityComparer.Default);
        foreach (var argument in baseCall.Arguments)
        {
            if (argument.Parameter is { } parameter &&
                Evaluate(argument.Value, known) is { } value)
            {
                // Original definitions are used so parameters of a generic base constructor match
                // the symbols seen one level down.
                bound[parameter.OriginalDefinition] = value;
            }
        }
        return NameFrom(compilation, target.OriginalDefinition, bound, depth + 1);
    }

    private static IInvocationOperation? BaseCall(CSharpCompilation compilation, IMethodSymbol ctor)
    {
        foreach (var reference in ctor.DeclaringSyntaxReferences)
        {
            SyntaxNode? node = reference.GetSyntax();
            // Both base(...) and this(...) initializers are followed, along with a base call on a
            // primary constructor.
            SyntaxNode? delegation = node is ConstructorDeclarationSyntax
            {
                Initializer: ConstructorInitializerSyntax initializer
            }
                ? initializer
                : node is TypeDeclarationSyntax typeDeclaration
                    ? typeDeclaration.BaseList?.Types.OfType<PrimaryConstructorBaseTypeSyntax>().FirstOrDefault() // primary-constructor base delegation (`: Base(…)`)
                    : null;
            if (delegation is not null &&
                compilation.GetSemanticModel(node!.SyntaxTree).GetOperation(delegation) is IInvocationOperation
                    operation)
            {
                return operation;
            }
        }
        return null;
    }

    // Looks through conversions; a constant string, or a parameter whose value is already known,
    // gives the result.
    private static string? Evaluate(IOperation value, Dictionary<IParameterSymbol, string> known)
    {
        // Implicit and explicit conversions are unwrapped. Any expression the compiler folds to a
        // constant string, such as a nameof or a concatenation of literals, counts.
        while (value is IConversionOperation conversion)
        {
            value = conversion.Operand;
        }
        if (value.ConstantValue.HasValue && value.ConstantValue.Value is string text)
        {
            return text;
        }
        return value is IParameterReferenceOperation { Parameter: { } definition } &&
               known.TryGetValue(definition.OriginalDefinition, out string? forwarded)
            ? forwarded
            : null;
    }
}
