using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The specs each build understands, and how they cross the wire.
///
/// Nothing here names a concrete spec. The catalog is filled from an assembly — every concrete
/// <see cref="Spec"/> in it is read for its <see cref="SpecKindAttribute"/> — so the host's copy and the
/// agent's or the iOS device's copy are two scans of the same shape, and adding a spec is adding a
/// record: the catalog, the editor and both drivers all read past it.
///
/// Two places fill one: the declarations' own assembly names the manual specs, and an assembly that
/// owns more — Executions — is scanned in at the host's edge, so the declarations never learn it
/// exists (invariant 7).
/// </summary>
public sealed class SpecCatalog
{
    /// <summary>The member carrying the catalog's discriminator — a <c>provisioner</c>, a <c>kind</c> on its window.</summary>
    public const string ProvisionerDiscriminator = "provisioner";

    public const string KindDiscriminator = "kind";

    /// <summary>
    /// Type to kind and family; kept in step with _byKind by Add, which writes both or neither.
    /// </summary>
    private readonly Dictionary<Type, Entry> _byType = new();

    /// <summary>Filled with the declarations' own specs, already part of every build.</summary>
    public SpecCatalog()
    {
        // Every catalog starts with the declarations' own specs; a second Scan of this assembly
        // would throw on the first duplicate type.
        Scan(typeof(SpecCatalog).Assembly);
    }

    /// <summary>Fill from an assembly: every concrete <see cref="Spec"/> in it, read for its kind.</summary>
    /// <param name="assembly">An assembly whose specs join the catalog.</param>
    public SpecCatalog Scan(Assembly assembly) => Scan(assembly.GetTypes());

    /// <param name="types">An assembly's types — the host asks Executions' for its three specs.</param>
    public SpecCatalog Scan(IEnumerable<Type> types)
    {
        // Abstract records such as ClientSpec are skipped; only concrete specs need and get a
        // kind.
        foreach (var type in types.Where(t => !t.IsAbstract && typeof(Spec).IsAssignableFrom(t)))
        {
            var kind = type.GetCustomAttribute<SpecKindAttribute>()
                       ?? throw new InvalidOperationException(
                           $"{type.Name} is a Spec without a [SpecKind]. Every concrete spec says which kind it is.");
            Add(type, kind.Kind);
        }

        return this;
    }

    /// <summary>The kind a spec goes by — for the caller that hands a catalog instance a record.</summary>
    public string KindOf(Spec spec) =>
        _byType.TryGetValue(spec.GetType(), out var entry)
            ? entry.Kind
            : throw new InvalidOperationException(
                $"{spec.GetType().Name} is not in the catalog. Scan its assembly into the SpecCatalog the host builds.");

    /// <summary>The concrete type a kind names in one family, or <c>null</c> when this build knows none.</summary>
    public Type? Resolve(SpecFamily family, string kind) =>
        _byKind.TryGetValue((family, kind), out var type) ? type : null;

    /// <summary>
    /// Kinds are unique per family, not globally, so "kind" in Client and Driver may share a name.
    /// </summary>
    private readonly Dictionary<(SpecFamily, string), Type> _byKind = new();

    /// <summary>The concrete specs of one family — the host's catalog of window kinds, for the one that renders a panel per kind.</summary>
    public IReadOnlyList<Type> TypesOf(SpecFamily family) =>
        _byType.Where(p => p.Value.Family == family)
            .Select(p => p.Key)
            .OrderBy(t => t.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The one wire form both ends share: camelCase enums, absent members gone, and the provisioner/kind
    /// discriminator the declared property's type does not carry (it is <see cref="Spec"/>, abstract).
    /// Null members are absent — a spec's unset fields — not <c>null</c>.
    /// </summary>
    public JsonSerializerOptions CreateJsonOptions() => new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
            new FamilyConverter<ProvisionSpec>(this, SpecFamily.Provision, ProvisionerDiscriminator),
            new FamilyConverter<ClientSpec>(this, SpecFamily.Client, KindDiscriminator),
            new FamilyConverter<DriverSpec>(this, SpecFamily.Driver, KindDiscriminator),
        },
    };

    private void Add(Type type, string kind)
    {
        var family = FamilyOf(type);
        // The duplicate-type check runs before _byKind is touched, so a rescanned type throws
        // without registering anything.
        if (_byType.ContainsKey(type))
        {
            throw new InvalidOperationException($"{type.Name} is already in the catalog.");
        }

        // One name per kind, in one family. Two specs claiming "display" would resolve one of them
        // silently and render the other's window as the first one's — the catalog names which spec a
        // wire value means, and a name it names twice means nothing at all.
        if (!_byKind.TryAdd((family, kind), type))
        {
            throw new InvalidOperationException(
                $"{type.Name} claims the kind '{kind}', which already names {_byKind[(family, kind)].Name} in the {family} family.");
        }

        // Written last, after both checks pass, so a failed Add leaves neither map changed.
        _byType[type] = new Entry(family, kind);
    }

    private static SpecFamily FamilyOf(Type type)
    {
        // Checked in this order; a type deriving from more than one family base would take the
        // first that matches.
        if (typeof(ProvisionSpec).IsAssignableFrom(type))
        {
            return SpecFamily.Provision;
        }

        if (typeof(ClientSpec).IsAssignableFrom(type))
        {
            return SpecFamily.Client;
        }

        if (typeof(DriverSpec).IsAssignableFrom(type))
        {
            return SpecFamily.Driver;
        }

        throw new ArgumentException($"{type.Name} belongs to none of the three spec families.", nameof(type));
    }

    private sealed record Entry(SpecFamily Family, string Kind);

    /// <summary>
    /// A spec on the wire: a member named <c>provisioner</c> or <c>kind</c> says which concrete type the
    /// rest of the object is (the serialiser carries <c>$type</c> when asked; the declarations do not).
    /// </summary>
    private sealed class FamilyConverter<TFamily> : JsonConverter<TFamily>
        where TFamily : Spec
    {
        private readonly SpecCatalog _catalog;
        private readonly SpecFamily _family;
        private readonly string _discriminatorName;

        public FamilyConverter(SpecCatalog catalog, SpecFamily family, string discriminatorName)
        {
            _catalog = catalog;
            _family = family;
            _discriminatorName = discriminatorName;
        }

        public override bool CanConvert(Type typeToConvert) => typeof(TFamily).IsAssignableFrom(typeToConvert);

        public override TFamily? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // The whole value is buffered so the discriminator can be found wherever it sits among
            // the members.
            using var document = JsonDocument.ParseValue(ref reader);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Null)
            {
                // A JSON null yields a null spec instead of demanding a discriminator.
                return default;
            }

            if (!root.TryGetProperty(_discriminatorName, out var discriminator)
                || discriminator.GetString() is not { } kind)
            {
                throw new JsonException($"A {typeof(TFamily).Name} needs a \"{_discriminatorName}\" to say which kind it is.");
            }

            var concrete = _catalog.Resolve(_family, kind)
                           ?? throw new JsonException($"\"{_discriminatorName}\": \"{kind}\" names no {typeof(TFamily).Name} this build knows.");
            // A kind from the right family can still name a type the declared field cannot hold,
            // such as a sibling subtype.
            if (!typeToConvert.IsAssignableFrom(concrete))
            {
                throw new JsonException($"\"{kind}\" is a {concrete.Name}, not the {typeToConvert.Name} this field holds.");
            }

            // The family converters are stripped so deserialising the concrete type does not
            // re-enter this converter and recurse.
            var plainOptions = WithoutFamilies(options);
            return (TFamily?)root.Deserialize(concrete, plainOptions);
        }

        public override void Write(Utf8JsonWriter writer, TFamily value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // The discriminator is written first, ahead of the record's own members; KindOf throws
            // for a type not in the catalog.
            writer.WriteString(_discriminatorName, _catalog.KindOf(value));

            // The record's own members, under the same naming the rest of the spec uses, minus the
            // converters that put it here — or this writes itself all over again.
            using var document = JsonSerializer.SerializeToDocument(value, value.GetType(), WithoutFamilies(options));
            foreach (var member in document.RootElement.EnumerateObject())
            {
                member.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        private static JsonSerializerOptions WithoutFamilies(JsonSerializerOptions options)
        {
            var copy = new JsonSerializerOptions(options);
            // Removal runs backwards so RemoveAt does not shift indices still to be visited.
            for (var i = copy.Converters.Count - 1; i >= 0; i--)
            {
                var converterType = copy.Converters[i].GetType();
                if (converterType.IsGenericType
                    && converterType.GetGenericTypeDefinition() == typeof(FamilyConverter<>))
                {
                    copy.Converters.RemoveAt(i);
                }
            }

            return copy;
        }
    }
}
