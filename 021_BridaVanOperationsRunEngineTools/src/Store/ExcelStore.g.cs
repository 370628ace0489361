namespace BridaVan.Operations.Run.Engine.Tools.Store
{
    internal sealed partial class ExcelJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs> Create_WriteRangeArgs(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs { Sheet = (string)args[0], StartCell = (string)args[1], Values = (global::System.Text.Json.Nodes.JsonArray)args[2], CreateSheetIfMissing = (bool)args[3], DryRun = (bool)args[4], SaveAs = (string?)args[5], Overwrite = (bool)args[6], Path = (string)args[7] },
                    PropertyMetadataInitializer = _ => WriteRangeArgsPropInit(options),
                    ConstructorParameterMetadataInitializer = WriteRangeArgsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = WriteRangeArgsSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WriteRangeArgsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            var info177 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs)obj).Sheet,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sheet",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs).GetProperty("Sheet", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info177);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info178 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs)obj).StartCell,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StartCell",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs).GetProperty("StartCell", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info178);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info179 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.Nodes.JsonArray>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs)obj).Values,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Values",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs).GetProperty("Values", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Text.Json.Nodes.JsonArray), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.Nodes.JsonArray>(options, info179);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info180 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs)obj).CreateSheetIfMissing,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreateSheetIfMissing",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs).GetProperty("CreateSheetIfMissing", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info180);

            var info181 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).DryRun,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DryRun",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("DryRun", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info181);

            var info182 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).SaveAs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SaveAs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("SaveAs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info182);

            var info183 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs)obj).Overwrite,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Overwrite",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WriteArgs).GetProperty("Overwrite", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info183);

            var info184 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs),
                Converter = null,
                Getter = static obj => ((global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs)obj).Path,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BridaVan.Operations.Run.Engine.Tools.Store.WorkbookArgs).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info184);
            properties[7].IsRequired = true;
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            return properties;
        }

        private void WriteRangeArgsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BridaVan.Operations.Run.Engine.Tools.Store.WriteRangeArgs? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_sheet, value.Sheet);
            writer.WriteString(PropName_start_cell, value.StartCell);
            writer.WritePropertyName(PropName_values);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Values, JsonArray);
            writer.WriteBoolean(PropName_create_sheet_if_missing, value.CreateSheetIfMissing);
            writer.WriteBoolean(PropName_dry_run, value.DryRun);
            writer.WriteString(PropName_save_as, value.SaveAs);
            writer.WriteBoolean(PropName_overwrite, value.Overwrite);
            writer.WriteString(PropName_path, value.Path);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WriteRangeArgsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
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
                Name = "StartCell",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Values",
                ParameterType = typeof(global::System.Text.Json.Nodes.JsonArray),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CreateSheetIfMissing",
                ParameterType = typeof(bool),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DryRun",
                ParameterType = typeof(bool),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SaveAs",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Overwrite",
                ParameterType = typeof(bool),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, double>> IReadOnlyDictionaryStringDouble
        {
            get => _IReadOnlyDictionaryStringDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, double>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, double>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, double>> Create_IReadOnlyDictionaryStringDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, double>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, double>>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, double>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, double>(),
                    SerializeHandler = IReadOnlyDictionaryStringDoubleSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, double>, string, double>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyDictionaryStringDoubleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyDictionary<string, double>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, double> current in value)
            {
                writer.WriteNumber(current.Key, current.Value);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>> IReadOnlyListSortKey
        {
            get => _IReadOnlyListSortKey ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>> Create_IReadOnlyListSortKey(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListSortKeySerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>, global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListSortKeySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (global::BridaVan.Operations.Run.Engine.Tools.Store.SortKey current in value)
            {
                SortKeySerializeHandler(writer, current);
            }

            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> IReadOnlyListInt32
        {
            get => _IReadOnlyListInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<int>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> Create_IReadOnlyListInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<int>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<int>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListInt32SerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<int>, int>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListInt32SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<int>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (int current in value)
            {
                writer.WriteNumberValue(current);
            }

            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString
        {
            get => _IReadOnlyListString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (string current in value)
            {
                writer.WriteStringValue(current);
            }

            writer.WriteEndArray();
        }
    }
}
