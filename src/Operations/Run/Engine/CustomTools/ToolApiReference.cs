using System.Globalization;
using System.Reflection;
using System.Text;
using BridaVan.Tools;
using BridaVan.Operations.Run.Engine.Tools;

namespace BridaVan.Operations.Run.Engine.CustomTools;

/// <summary>
/// The SDK API a custom tool is written against, rendered for whoever writes one.
///
/// <b>Read through reflection from the loaded SDK assemblies</b>, so the reference always shows
/// the members this runtime provides rather than a second copy of the API that could drift.
/// </summary>
public static class ToolApiReference
{
    /// <summary>The API rendered, for a file to be read into an agent's context.</summary>
    public static string Render() => _rendered.Value;

    /// <summary>
    /// Everything a tool is written against: the contract a tool is called through, what it
    /// returns, the surfaces and targets it acts on, and the secrets it may ask for. The SDK types
    /// their signatures name are rendered after them.
    /// </summary>
    private static readonly Type[] Roots =
    [
        typeof(Tool),
        typeof(ToolResult),
        typeof(BridaVan.Imaging.ImageData),
        typeof(BridaVan.AutomationError),
        typeof(BridaVan.Surface.ISurface),
        typeof(BridaVan.Surface.ITarget),
        typeof(BridaVan.Surface.Capability),
        typeof(BridaVan.Devices.Drivers.AgentOS.ComputerTarget),
        typeof(BridaVan.Devices.Drivers.Playwright.WebTarget),
        typeof(BridaVan.Devices.Drivers.Adb.AndroidTarget),
        typeof(BridaVan.Devices.Drivers.Idb.IosTarget),
        typeof(ISecretsConsumer)
    ];

    /// <summary>
    /// PublicationOnly lets racing threads each build the text and keeps the first result; a
    /// throwing Build is retried on the next call rather than cached.
    /// </summary>
    private static readonly Lazy<string> _rendered = new(Build, LazyThreadSafetyMode.PublicationOnly);

    private static string Build()
    {
        var text = new StringBuilder();
        // Seeded with the roots so a root named in another root's signature is not rendered a
        // second time.
        var rendered = new HashSet<Type>(Roots);

        // The SDK types the roots' signatures name are collected while the roots render.
        var referenced = new List<Type>();

        // Only the roots pass the list, so collection is one level deep: types named by referenced
        // types are not rendered unless a root also names them.
        foreach (var root in Roots) RenderType(text, root, referenced);

        // Each collected type that is not a root is rendered once after them.
        foreach (var type in referenced.Where(rendered.Add).ToList()) RenderType(text, type, null);

        // Every type ends with a blank line; trimming drops the last one.
        return text.ToString().TrimEnd();
    }

    private static void RenderType(StringBuilder text, Type type, List<Type>? referenced)
    {
        text.Append("// ").Append(type.Namespace).AppendLine();
        // Kind and name share one line, e.g. "sealed class ToolResult : Tool".
        text.Append(Kind(type)).Append(' ').Append(Name(type));

        var baseTypes = Bases(type);
        if (baseTypes.Count > 0) text.Append(" : ").Append(string.Join(", ", baseTypes.Select(Name)));

        text.AppendLine().AppendLine("{");

        if (type.IsEnum)
        {
            text.Append("    ").AppendLine(string.Join(", ", Enum.GetNames(type)));
        }
        else
        {
            foreach (var (line, types) in Members(type))
            {
                // A property line already ends in "}" from its accessors and takes no semicolon;
                // every other member line does.
                text.Append("    ").Append(line).AppendLine(line.EndsWith('}') ? "" : ";");

                // Null for non-roots, which stops collection from growing the list being rendered.
                if (referenced != null) foreach (var named in types) Collect(named, referenced);
            }
        }


        text.AppendLine("}").AppendLine();
    }

    private static string Kind(Type type)
    {
        if (type.IsEnum) return "enum";
        if (type.IsInterface) return "interface";
        // Checked after IsEnum because an enum is also a value type, and before IsAbstract because
        // an interface is abstract too.
        if (type.IsValueType) return "struct";
        if (type.IsAbstract) return "abstract class";
        return type.IsSealed ? "sealed class" : "class";
    }

    /// <summary>
    /// The base class and the SDK interfaces a type implements directly.
    /// The types every object is, and the compiler's synthetic bases, are no part of them.
    /// </summary>
    private static List<Type> Bases(Type type)
    {
        var result = new List<Type>();

        var parent = type.BaseType;
        // Enum and ValueType are the implicit bases of enums and structs, so listing them would
        // add nothing.
        if (parent != null && parent != typeof(object) && parent != typeof(ValueType) &&
            parent != typeof(Enum))
            result.Add(parent);

        // What an inherited type provides is the same declaration, so it is not listed again.
        var inherited = type.GetInterfaces().SelectMany(i => i.GetInterfaces()).ToHashSet();
        // Interfaces the base class already implements are implied by the base listed above.
        if (type.BaseType != null) inherited.UnionWith(type.BaseType.GetInterfaces());

        result.AddRange(
            type.GetInterfaces()
                .Where(i => !inherited.Contains(i) && IsSdkType(i)));

        return result;
    }

    /// <summary>The constructor that copies its own type rather than taking one to build from.</summary>
    private static bool IsCopyConstructor(ConstructorInfo ctor, Type type)
    {
        var parameters = ctor.GetParameters();
        // Matches exactly one parameter of the declaring type, as a record's synthesized copy
        // constructor has.
        return parameters is [{ } only] && only.ParameterType == type;
    }

    private static IEnumerable<MemberLine> Members(Type type) =>
        Constructors(type).Concat(Properties(type)).Concat(Methods(type));

    /// <summary>
    /// The public and protected constructors, fewest parameters first, without a copy constructor.
    /// </summary>
    private static IEnumerable<MemberLine> Constructors(Type type) =>
        type.GetTypeInfo().DeclaredConstructors
            .Where(c => !c.IsStatic && IsVisibleToSubclass(c) && !IsCopyConstructor(c, type))
            .OrderBy(c => c.GetParameters().Length)
            .Select(c =>
            {
                // Only public and protected constructors get here, so anything not public is
                // written protected.
                var line = (c.IsPublic ? "public " : "protected ") + Name(type) + "(" + Parameters(c) + ")";
                var referenced = new List<Type>();
                referenced.AddRange(c.GetParameters().Select(p => p.ParameterType));
                return new MemberLine(line, referenced);
            });

    private static IEnumerable<MemberLine> Properties(Type type) =>
        type.GetTypeInfo().DeclaredProperties
            .Where(p => p.GetMethod is { IsPublic: true })
            .OrderBy(p => p.Name)
            .Select(p => new MemberLine((p.GetMethod!.IsStatic ? "static " : "") + Name(p.PropertyType) + " " + p.Name
                                                                           + " " +
                                                                           (p.SetMethod?.IsPublic == true
                                                                               ? "{ get; set; }"
                                                                               : "{ get; }"),
                [p.PropertyType]));

    /// <summary>
    /// Declared here, so not inherited rather than re-declared in every derived interface.
    /// </summary>
    private static IEnumerable<MemberLine> Methods(Type type) =>
        type.GetTypeInfo().DeclaredMethods
            .Where(m => IsVisibleToSubclass(m) && !m.IsSpecialName && !Plumbing.Contains(m.Name))
            .Where(m => m.IsPublic || m.IsAbstract || m.IsVirtual)
            .OrderBy(m => m.Name)
            .ThenBy(m => m.GetParameters().Length)
            .Select(m =>
            {
                // Example: "abstract Task<ToolResult> Run<T>(T input, int retries = 3)".
                var line = $"{(m.IsPublic ? "" : "protected ")}{Modifier(m, type)}{Name(m.ReturnType)} {m.Name}{GenericParameters(m)}({Parameters(m)})";
                var referenced = new List<Type> {m.ReturnType};
                referenced.AddRange(m.GetParameters().Select(p => p.ParameterType));
                return new MemberLine(line, referenced);
            });

    /// <summary>
    /// Members of an interface carry no modifier, and a method that cannot be overridden any
    /// further is not written <c>virtual</c>.
    /// </summary>
    private static string Modifier(MethodInfo method, Type type) =>
        method.IsStatic ? "static "
        : type.IsInterface ? ""
        : method.IsAbstract ? "abstract "
        : method is {IsVirtual: true, IsFinal: false} ? "virtual "
        : "";

    private static string GenericParameters(MethodInfo method) =>
        !method.IsGenericMethodDefinition ? ""
        : "<" + string.Join(", ", method.GetGenericArguments().Select(a => a.Name)) + ">";

    private static string Parameters(MethodBase method) => string.Join(", ",
        method.GetParameters().Select(p => Name(p.ParameterType) + " " + p.Name + DefaultValue(p)));

    /// <summary>The default value of an optional parameter, as C# spells it.</summary>
    private static string DefaultValue(ParameterInfo p) =>
        !p.HasDefaultValue ? ""
        : " = " + (p.DefaultValue switch
        {
            null => p.ParameterType.IsValueType && Nullable.GetUnderlyingType(p.ParameterType) == null
                ? "default"
                : "null",
            string text => "\"" + text + "\"",
            bool value => value ? "true" : "false",
            Enum value => $"{Name(value.GetType())}.{value}",
            var value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "default"
        });

    /// <summary>
    /// Collects the SDK types a signature names, looking through references, arrays, pointers
    /// and generic arguments.
    /// </summary>
    private static void Collect(Type type, List<Type> referenced)
    {
        if (type.IsByRef || type.IsArray || type.IsPointer)
        {
            var element = type.GetElementType();
            if (element != null) Collect(element, referenced);
        }
        else if (type.IsGenericType)
        {
            foreach (var argument in type.GetGenericArguments())
                Collect(argument, referenced);
        }
        else if (!type.IsGenericParameter && IsSdkType(type) && !referenced.Contains(type))
        {
            referenced.Add(type);
        }
    }

    private static bool IsSdkType(Type type) =>
        type.Namespace?.StartsWith("BridaVan", StringComparison.Ordinal) == true && type.IsPublic;

    private static string Name(Type type)
    {
        // A ref, out or in parameter is shown by its element type; the modifier itself is not
        // written.
        if (type.IsByRef) return Name(type.GetElementType()!);

        if (Aliases.TryGetValue(type, out var alias)) return alias;

        // Checked before the generic branch, since Nullable<int> is generic and would otherwise
        // print as "Nullable<int>".
        if (Nullable.GetUnderlyingType(type) is { } underlying) return Name(underlying) + "?";

        if (type.IsArray) return Name(type.GetElementType()!) + "[]";

        // Non-generic nested types print only their own name, without the enclosing type.
        if (!type.IsGenericType) return type.Name;

        var name = type.Name;
        // Generic CLR names carry an arity suffix, e.g. "List`1", which is cut before the
        // arguments are appended.
        var parameter = name.IndexOf('`');
        var bare = parameter < 0 ? name : name[..parameter];
        return bare + "<" + string.Join(", ", type.GetGenericArguments().Select(Name)) + ">";
    }

    /// <summary>
    /// Methods every object or record carries, which are left out of the reference.
    /// </summary>
    private static readonly HashSet<string> Plumbing = ["Equals", "GetHashCode", "ToString", "Deconstruct", "<Clone>$", "PrintMembers", "ToDefinition"];

    /// <summary>
    /// Public and protected members, the ones a tool or its subclass can reach.
    /// </summary>
    private static bool IsVisibleToSubclass(MethodBase method) => method.IsPublic || method.IsFamily;

    /// <summary>Spelled rather than qualified: a rendering nothing has to compile against is a declaration, not source.</summary>
    private static readonly Dictionary<Type, string> Aliases = new()
    {
        [typeof(void)] = "void",
        [typeof(object)] = "object",
        [typeof(string)] = "string",
        [typeof(bool)] = "bool",
        [typeof(byte)] = "byte",
        [typeof(int)] = "int",
        [typeof(long)] = "long",
        [typeof(double)] = "double",
        [typeof(float)] = "float",
        [typeof(decimal)] = "decimal",
        [typeof(uint)] = "uint",
        [typeof(ulong)] = "ulong",
        [typeof(short)] = "short"
    };

    /// <summary>
    /// A rendered member and the types its signature names, kept for collecting referenced SDK
    /// types.
    /// </summary>
    private sealed record MemberLine(string Line, IReadOnlyList<Type> Types);
}
