using System.Reflection;
using System.Text.Json;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Operations.Run.Engine.Tools.Store;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// One tool that can be offered from the Store: its stable id (what <c>tools.cfg.json</c>
/// references), its position in a run, its card-face copy, the <paramref name="Devices"/> it
/// needs present in a run, the <paramref name="ConfigFields"/> an operator fills in to use it,
/// and the <paramref name="Type"/> that builds it.
/// </summary>
public sealed record ToolCatalogEntry(
	string Id,
	ToolKind Kind,
	string Name,
	string Icon,
	string Blurb,
	Type Type,
	IReadOnlyList<ToolConfigField> ConfigFields,
	IReadOnlyList<ToolDevice> Devices,
	string Details = "");

/// <summary>
/// The static catalogue of every tool offered from the Store — each in its own file
/// under <c>Operations/Run/Engine/Tools/</c> (or the nested <see cref="Store"/> factory directory).
///
/// The card-face copy (name, icon, blurb), config form (which settings a tool takes, with
/// labels, placeholders, and validation — mirroring <see cref="StoreToolConfigFieldAttribute"/>) and the
/// <see cref="ToolKind"/> that decides which flag wires it live on
/// each tool's own class — a <c>[StoreTool]</c> attribute beside its constructor. One assembly
/// scan collects the attributed tools with the entries for
/// <see cref="Default.BuiltinDefaultTools"/>' tools layered on — so the catalogue, the runner's
/// wiring and <c>tools.cfg.json</c>'s shape can't drift apart
/// when a built-in is added or retired.
/// </summary>
public static class ToolCatalog
{
	/// <summary>Every tool the Store bundles, in card order.</summary>
	public static IReadOnlyList<ToolCatalogEntry> Entries { get; } = ScanAssembly()
		.Concat(Default.BuiltinDefaultTools.Entries)
		.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
		.ToList();

	/// <summary>The catalogued tool for <paramref name="id"/> (<c>computer_screenshot</c>, …), or
	/// <see langword="null"/> when the id matches none.</summary>
	public static ToolCatalogEntry Find(string id)
		=> Entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));

	/// <summary>Every [StoreTool] class in <see cref="ToolCatalog"/>'s assembly, as one entry
	/// each. A new tool joins the catalogue — with its config form — just by carrying the
	/// attribute.</summary>
	private static IReadOnlyList<ToolCatalogEntry> ScanAssembly()
	{
		List<ToolCatalogEntry> entries = [];
		foreach (Type type in typeof(ToolCatalog).Assembly.GetTypes())
		{
			// Skips abstract types, types that don't derive from Tool, and types without
			// [StoreTool]. Only concrete, attributed tools become entries.
			if (type.IsAbstract
				|| !typeof(Tool).IsAssignableFrom(type)
				|| type.GetCustomAttribute<StoreToolAttribute>() is not { } attribute)
			{
				continue;
			}

			entries.Add(new ToolCatalogEntry(attribute.Id,
				attribute.Kind,
				attribute.Name,
				attribute.Icon,
				attribute.Blurb,
				type,
				BuildConfigFields(attribute.ConfigType),
				ToolConstructor.RequiredDevicesOf(type),
				attribute.Details));
		}
		// Sorted by name without regard to case, so this list is already in card order before the
		// built-ins are merged in.
		return entries.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>The config form a tool's <paramref name="configType"/> describes: one field per
	/// [StoreToolConfigField] property, with the bound default read from the class's own
	/// initializer — the form can't show a different value than an omitted key binds to.</summary>
	private static IReadOnlyList<ToolConfigField> BuildConfigFields(Type? configType)
	{
		// A tool with no ConfigType takes no settings, so its form is empty.
		if (configType is null)
		{
			return [];
		}

		// A fresh instance carries the property initializers, so the form's defaults are read from
		// it. An omitted key binds to that same value.
		object defaults = Activator.CreateInstance(configType)
			?? throw new InvalidOperationException($"Config type {configType.Name} needs a parameterless constructor.");
		List<ToolConfigField> fields = [];
		// GetProperties returns properties in no guaranteed order. Sorting by metadata token keeps
		// the form fields in declaration order.
		foreach (PropertyInfo property in configType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
			.OrderBy(p => p.MetadataToken))
		{
			if (property.GetCustomAttribute<StoreToolConfigFieldAttribute>() is not { } attribute)
			{
				continue;
			}
			// Both the field key and RequiredUnless are camelCased, so they name other fields the
			// way tools.cfg.json does. An empty RequiredUnless means no exemption. Int properties
			// are flagged as numeric. Enum properties offer their names lowercased as the choices.
			fields.Add(new ToolConfigField(KeyOf(property.Name),
				attribute.Label,
				attribute.Placeholder,
				attribute.Required,
				attribute.RequiredUnless.Length > 0 ? KeyOf(attribute.RequiredUnless) : "",
				DefaultOf(property.GetValue(defaults)),
				attribute.Kind,
				attribute.Hint,
				attribute.Group,
				attribute.Half,
				attribute.Advanced,
				property.PropertyType == typeof(int),
				attribute.Min,
				attribute.Max,
				property.PropertyType.IsEnum
					? Enum.GetNames(property.PropertyType).Select(n => n.ToLowerInvariant()).ToList()
					: null,
				attribute.DevicePath,
				attribute.ProjectRelative));
		}
		return fields;
	}

	/// <summary>The <c>tools.cfg.json</c> key for a config property — the serializer's own
	/// camelCase naming, so the form and the file can't spell a property two ways.</summary>
	private static string KeyOf(string propertyName) => JsonNamingPolicy.CamelCase.ConvertName(propertyName);

	/// <summary>The config form's initial value for a default: strings and numbers verbatim (empty
	/// → no default at all, so <see cref="ToolConfigField.RequiredUnless"/> semantics hold), enums
	/// the lowercase wire spelling they bind from.</summary>
	private static string? DefaultOf(object? value)
		=> value switch
		{
			string s => s.Length == 0 ? null : s,
			bool b => b ? "true" : "false",
			Enum e => e.ToString().ToLowerInvariant(),
			_ => value?.ToString(),
		};
}
