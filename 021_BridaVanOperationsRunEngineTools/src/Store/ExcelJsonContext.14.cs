#pragma warning disable CS0162, CS0219, CS0618, CS0162, CS8619, CS8620, CS9091, CA1502, CA1507, CS8632
using System;
using System.Reflection;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

internal sealed partial class ExcelJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TableArgsPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Eleven slots: seven members declared on TableArgs, three (DryRun, SaveAs, Overwrite)
        // declared on WriteArgs, and Path declared on WorkbookArgs. The indexes must stay in step
        // with the write order in TableArgsSerializeHandler and the info0 to info10 blocks below.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[11];

        // Each block describes one property. DeclaringType names the type where the member is
        // declared, so the inherited members below point at WriteArgs or WorkbookArgs rather than
        // TableArgs.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs)obj).Sheet,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Sheet",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs).GetProperty("Sheet", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Required: deserializing a JSON object that has no Sheet member throws a JsonException
        // rather than leaving Sheet unset.
        properties[0].IsRequired = true;
        // Marked non-nullable in both directions. When the options respect nullable annotations,
        // writing a null Sheet or reading a JSON null for it throws.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs)obj).Range,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Range",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs).GetProperty("Range", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        // Range follows the same rules as Sheet: it must be present, and it is non-nullable under
        // nullable-annotation checking.
        properties[1].IsRequired = true;
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs)obj).Name,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        // Name is required like Sheet and Range. A missing member fails the read.
        properties[2].IsRequired = true;
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs)obj).HasHeader,
            Setter = static (obj, value) => ((global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs)obj).HasHeader = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "HasHeader",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs).GetProperty("HasHeader", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        // Not marked required. Style, ShowTotals, Delete and the WriteArgs options may all be left
        // out of the JSON.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs)obj).Style,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Style",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs).GetProperty("Style", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

        // Nullable bool: a JSON null or an absent member leaves ShowTotals null, which is
        // different from an explicit false.
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs)obj).ShowTotals,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ShowTotals",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs).GetProperty("ShowTotals", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info5);

        // When Delete is absent from the JSON, its constructor argument defaults to false.
        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs)obj).Delete,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Delete",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs).GetProperty("Delete", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

        var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            // DryRun, SaveAs and Overwrite come from WriteArgs. Every type that derives from
            // WriteArgs carries these same three members.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).DryRun,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DryRun",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("DryRun", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);

        var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).SaveAs,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SaveAs",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("SaveAs", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);

        var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).Overwrite,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Overwrite",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("Overwrite", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);

        var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            // Path is declared on WorkbookArgs and is the last member both written and read.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs),
            Converter = null,
            Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs)obj).Path,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Path",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs).GetProperty("Path", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<Type>(), modifiers: null),
        };

        properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info10);
        // Path is required and non-nullable like Sheet. An object without a workbook path is
        // rejected on read.
        properties[10].IsRequired = true;
        properties[10].IsGetNullable = false;
        properties[10].IsSetNullable = false;

        return properties;
    }

    /// <summary>
    /// Writes members in a fixed order using the precomputed PropName_ names. That order matches
    /// the index order in TableArgsPropInit.
    /// </summary>
    private void TableArgsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BridaVan.Operations.Run.Engine.Tools.Store.TableArgs value)
    {
        // A null TableArgs is written as a JSON null, not as an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // A null string passed to WriteString is written as a JSON null. So a null Style or SaveAs
        // still appears as a member with value null; it is not omitted.
        writer.WriteString(PropName_sheet, value.Sheet);
        writer.WriteString(PropName_range, value.Range);
        writer.WriteString(PropName_name, value.Name);
        // HasHeader is written as a plain boolean, so false is always emitted.
        writer.WriteBoolean(PropName_has_header, value.HasHeader);
        writer.WriteString(PropName_style, value.Style);
        // The name is written first because the value goes through a separate serializer call.
        // Using the NullableBoolean contract lets a null ShowTotals come out as null and a set
        // value as true or false.
        writer.WritePropertyName(PropName_show_totals);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.ShowTotals, NullableBoolean);
        writer.WriteBoolean(PropName_delete, value.Delete);
        writer.WriteBoolean(PropName_dry_run, value.DryRun);
        writer.WriteString(PropName_save_as, value.SaveAs);
        writer.WriteBoolean(PropName_overwrite, value.Overwrite);
        // Path is written last, after the inherited write options, which matches index 10 above.
        writer.WriteString(PropName_path, value.Path);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Ten parameters at positions 0 to 9, with HasHeader left out. Positions must match the args
    /// indexes the creator reads. IsMemberInitializer means each value is applied through an object
    /// initializer, not a real constructor parameter.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TableArgsCtorParamInit()
    {
        return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // IsNullable here must agree with IsSetNullable in TableArgsPropInit. Sheet,
                // Range, Name and Path are false; Style, ShowTotals and SaveAs are true.
                Name = "Sheet",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Range",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Style",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ShowTotals",
                ParameterType = typeof(bool?),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Delete",
                ParameterType = typeof(bool),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DryRun",
                ParameterType = typeof(bool),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SaveAs",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Overwrite",
                ParameterType = typeof(bool),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.Transform> Transform
    {
        // Lazily cached. Two threads racing here may each fetch the contract, but both get it from
        // the same options, so keeping either result is harmless.
        get => _Transform ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.Transform>)Options.GetTypeInfo(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.Transform));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.Transform> Create_Transform(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered on the options for Transform takes precedence. The snake-case
        // converter below is used only when none is found.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::BridaVan.Operations.Run.Engine.Tools.Store.Transform>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.Transform> jsonTypeInfo))
        {
            // Transform values are written and read as snake-case names through SnakeCaseEnum, not
            // as numbers. For example, a member named FillDown would be written as "fill_down".
            // Renaming an enum member therefore changes the JSON text clients must send.
            global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.Transform), new SnakeCaseEnum<global::BridaVan.Operations.Run.Engine.Tools.Store.Transform>(), options, isElementOrPropertyType: true);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.Transform>(options, converter);
        }

        // Records this context as the resolver that produced the contract, so the options treat it
        // as belonging to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.TransformRangeArgs> TransformRangeArgs
    {
        // Cached the same way as Transform, through Options.GetTypeInfo.
        get => _TransformRangeArgs ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.TransformRangeArgs>)Options.GetTypeInfo(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TransformRangeArgs));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.TransformRangeArgs> Create_TransformRangeArgs(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered on the options for TransformRangeArgs replaces this whole object
        // contract.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::BridaVan.Operations.Run.Engine.Tools.Store.TransformRangeArgs>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.TransformRangeArgs> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BridaVan.Operations.Run.Engine.Tools.Store.TransformRangeArgs>
            {
                // There is no parameterless creator, so reading always goes through the
                // initializer-based creator below.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::BridaVan.Operations.Run.Engine.Tools.Store.TransformRangeArgs
                {
                    // The args indexes are the parameter positions from
                    // TransformRangeArgsCtorParamInit: Sheet 0, Range 1, Operation 2, Columns 3,
                    // DryRun 4, SaveAs 5, Overwrite 6, Path 7. Reordering one side without the
                    // other produces wrong assignments or an invalid cast. Operation is unboxed
                    // straight to Transform, and Columns may be null when absent.
                    Sheet = (string)args[0],
                    Range = (string)args[1],
                    Operation = (global::BridaVan.Operations.Run.Engine.Tools.Store.Transform)args[2],
                    Columns = (global::System.Collections.Generic.IReadOnlyList<string>?)args[3],
                    DryRun = (bool)args[4],
                    SaveAs = (string?)args[5],
                    Overwrite = (bool)args[6],
                    Path = (string)args[7],
                },
                PropertyMetadataInitializer = _ => TransformRangeArgsPropInit(options),
                ConstructorParameterMetadataInitializer = TransformRangeArgsCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.TransformRangeArgs).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = TransformRangeArgsSerializeHandler,
            };

            // NumberHandling null leaves number handling to the options-wide setting.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
