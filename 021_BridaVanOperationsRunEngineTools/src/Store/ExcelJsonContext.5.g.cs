#nullable enable

namespace BridaVan.Operations.Run.Engine.Tools.Store
{
    internal sealed partial class ExcelJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.NameScope> NameScope
        {
            get => _NameScope ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.NameScope>)Options.GetTypeInfo(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.NameScope));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.NameScope> Create_NameScope(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BridaVan.Operations.Run.Engine.Tools.Store.NameScope>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.NameScope> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.NameScope), new global::BridaVan.Operations.Run.Engine.Tools.Store.SnakeCaseEnum<global::BridaVan.Operations.Run.Engine.Tools.Store.NameScope>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.NameScope>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode> PasteMode
        {
            get => _PasteMode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode>)Options.GetTypeInfo(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode> Create_PasteMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode), new global::BridaVan.Operations.Run.Engine.Tools.Store.SnakeCaseEnum<global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadMode> ReadMode
        {
            get => _ReadMode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadMode>)Options.GetTypeInfo(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.ReadMode));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadMode> Create_ReadMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadMode> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.ReadMode), new global::BridaVan.Operations.Run.Engine.Tools.Store.SnakeCaseEnum<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadMode>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadMode>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs> ReadRangeArgs
        {
            get => _ReadRangeArgs ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs>)Options.GetTypeInfo(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs> Create_ReadRangeArgs(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs(){
                        Sheet = (string)args[0],
                        Range = (string)args[1],
                        Offset = (int)args[2],
                        HasHeader = (bool)args[3],
                        Path = (string)args[4],
                    }
                    ,
                    PropertyMetadataInitializer = _ => ReadRangeArgsPropInit(options),
                    ConstructorParameterMetadataInitializer = ReadRangeArgsCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ReadRangeArgsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.ReadRangeArgs>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MergeCellsArgsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs)obj).Sheet,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Sheet",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs).GetProperty("Sheet", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs)obj).Range,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Range",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs).GetProperty("Range", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs)obj).Unmerge,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Unmerge",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs).GetProperty("Unmerge", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).DryRun,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DryRun",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("DryRun", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).SaveAs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SaveAs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("SaveAs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).Overwrite,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Overwrite",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("Overwrite", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs)obj).Path,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            properties[6].IsRequired = true;
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            return properties;
        }

        private void MergeCellsArgsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BridaVan.Operations.Run.Engine.Tools.Store.MergeCellsArgs? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_sheet, value.Sheet);
            writer.WriteString(PropName_range, value.Range);
            writer.WriteBoolean(PropName_unmerge, value.Unmerge);
            writer.WriteBoolean(PropName_dry_run, value.DryRun);
            writer.WriteString(PropName_save_as, value.SaveAs);
            writer.WriteBoolean(PropName_overwrite, value.Overwrite);
            writer.WriteString(PropName_path, value.Path);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MergeCellsArgsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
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
                    Name = "Unmerge",
                    ParameterType = typeof(bool),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "DryRun",
                    ParameterType = typeof(bool),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "SaveAs",
                    ParameterType = typeof(string),
                    Position = 4,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Overwrite",
                    ParameterType = typeof(bool),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Path",
                    ParameterType = typeof(string),
                    Position = 6,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
            };
    }
}
