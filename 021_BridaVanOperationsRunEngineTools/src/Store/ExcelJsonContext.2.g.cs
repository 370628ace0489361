using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BridaVan.Operations.Run.Engine.Tools.Store
{
    internal sealed partial class ExcelJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs> Create_CopyRangeArgs(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs>(options, out JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs> objectInfo = new JsonObjectInfoValues<global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs() { Sheet = (string)args[0], SourceRange = (string)args[1], TargetCell = (string)args[2], TargetSheet = (string)args[3], DryRun = (bool)args[4], SaveAs = (string)args[5], Overwrite = (bool)args[6], Path = (string)args[7] },
                    PropertyMetadataInitializer = _ => CopyRangeArgsPropInit(options),
                    ConstructorParameterMetadataInitializer = CopyRangeArgsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = CopyRangeArgsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] CopyRangeArgsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[9];

            var info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs)obj).Sheet,
                Setter = static (__obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sheet",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs).GetProperty("Sheet", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs)obj).SourceRange,
                Setter = static (__obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SourceRange",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs).GetProperty("SourceRange", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs)obj).TargetCell,
                Setter = static (__obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetCell",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs).GetProperty("TargetCell", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs)obj).TargetSheet,
                Setter = static (__obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetSheet",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs).GetProperty("TargetSheet", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs)obj).Paste,
                Setter = static (obj, value) => ((global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs)obj).Paste = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Paste",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs).GetProperty("Paste", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.PasteMode), System.Type.EmptyTypes, modifiers: null)
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).DryRun,
                Setter = static (__obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DryRun",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("DryRun", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), System.Type.EmptyTypes, modifiers: null)
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).SaveAs,
                Setter = static (__obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SaveAs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("SaveAs", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).Overwrite,
                Setter = static (__obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Overwrite",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("Overwrite", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), System.Type.EmptyTypes, modifiers: null)
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs)obj).Path,
                Setter = static (__obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs).GetProperty("Path", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            properties[8].IsRequired = true;
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;

            return properties;
        }

        private void CopyRangeArgsSerializeHandler(Utf8JsonWriter writer, global::BridaVan.Operations.Run.Engine.Tools.Store.CopyRangeArgs value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_sheet, value.Sheet);
            writer.WriteString(PropName_source_range, value.SourceRange);
            writer.WriteString(PropName_target_cell, value.TargetCell);
            writer.WriteString(PropName_target_sheet, value.TargetSheet);
            writer.WritePropertyName(PropName_paste);
            JsonSerializer.Serialize(writer, value.Paste, this.PasteMode);
            writer.WriteBoolean(PropName_dry_run, value.DryRun);
            writer.WriteString(PropName_save_as, value.SaveAs);
            writer.WriteBoolean(PropName_overwrite, value.Overwrite);
            writer.WriteString(PropName_path, value.Path);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] CopyRangeArgsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Sheet",
                ParameterType = typeof(global::System.String),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "SourceRange",
                ParameterType = typeof(global::System.String),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "TargetCell",
                ParameterType = typeof(global::System.String),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "TargetSheet",
                ParameterType = typeof(global::System.String),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "DryRun",
                ParameterType = typeof(global::System.Boolean),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "SaveAs",
                ParameterType = typeof(global::System.String),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Overwrite",
                ParameterType = typeof(global::System.Boolean),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Path",
                ParameterType = typeof(global::System.String),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };

        public JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs> CopySheetArgs
        {
            get => this._CopySheetArgs ??= (JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs>)Options.GetTypeInfo(typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs));
        }

        private JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs> Create_CopySheetArgs(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs>(options, out JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs> objectInfo = new JsonObjectInfoValues<global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs() { Sheet = (string)args[0], NewName = (string)args[1], Position = (int?)args[2], DryRun = (bool)args[3], SaveAs = (string)args[4], Overwrite = (bool)args[5], Path = (string)args[6] },
                    PropertyMetadataInitializer = _ => CopySheetArgsPropInit(options),
                    ConstructorParameterMetadataInitializer = CopySheetArgsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = CopySheetArgsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.CopySheetArgs>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
