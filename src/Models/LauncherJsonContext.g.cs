namespace ZenviVo.Models
{
    using global::System;
    using global::System.Buffers;
    using global::System.Buffers.Text;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using global::System.Threading;

    /// <summary>
    /// JSON serialization and deserialization context.
    /// </summary>
    public partial class LauncherJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void ScanReportSerializeHandler(Utf8JsonWriter writer, global::ZenviVo.Models.ScanReport? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_scanned, value.Scanned);
            writer.WriteBoolean(PropName_truncated, value.Truncated);
            writer.WritePropertyName(PropName_unexpected);
            ListScanFileSerializeHandler(writer, value.Unexpected);
            writer.WritePropertyName(PropName_key);
            ListScanFileSerializeHandler(writer, value.KeyFiles);
            writer.WriteString(PropName_tree, value.Tree);
            writer.WriteBoolean(PropName_treeTruncated, value.TreeTruncated);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::ZenviVo.Models.SessionRequest> SessionRequest
        {
            get => _SessionRequest ??= (JsonTypeInfo<global::ZenviVo.Models.SessionRequest>)Options.GetTypeInfo(typeof(global::ZenviVo.Models.SessionRequest));
        }

        private JsonTypeInfo<global::ZenviVo.Models.SessionRequest> Create_SessionRequest(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVo.Models.SessionRequest>(options, out JsonTypeInfo<global::ZenviVo.Models.SessionRequest> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ZenviVo.Models.SessionRequest> objectInfo = new()
                {
                    ObjectCreator = () => new global::ZenviVo.Models.SessionRequest{},
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SessionRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = SessionRequestSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ZenviVo.Models.SessionRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] SessionRequestPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[10];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).Name,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).Name = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = "name"
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).Version,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).Version = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = "version"
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).Client,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).Client = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Client",
                JsonPropertyName = "client"
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).Report,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).Report = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Report",
                JsonPropertyName = "report"
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).Nonce,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).Nonce = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nonce",
                JsonPropertyName = "nonce"
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).Timestamp,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).Timestamp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Timestamp",
                JsonPropertyName = "timestamp"
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).Proof,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).Proof = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Proof",
                JsonPropertyName = "proof"
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).KeyVersion,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).KeyVersion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KeyVersion",
                JsonPropertyName = "key_version"
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).MachineId,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).MachineId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MachineId",
                JsonPropertyName = "machine_id"
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionRequest),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionRequest)obj).ReportSig,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionRequest)obj).ReportSig = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReportSig",
                JsonPropertyName = "report_sig"
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

            return properties;
        }

        private void SessionRequestSerializeHandler(Utf8JsonWriter writer, global::ZenviVo.Models.SessionRequest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_version, value.Version);
            writer.WriteString(PropName_client, value.Client);
            string? __value_Report = value.Report;
            if (__value_Report != null)
            {
                writer.WriteString(PropName_report, __value_Report);
            }

            writer.WriteString(PropName_nonce, value.Nonce);
            writer.WriteNumber(PropName_timestamp, value.Timestamp);
            writer.WriteString(PropName_proof, value.Proof);
            writer.WriteNumber(PropName_key_version, value.KeyVersion);
            writer.WriteString(PropName_machine_id, value.MachineId);
            string? __value_ReportSig = value.ReportSig;
            if (__value_ReportSig != null)
            {
                writer.WriteString(PropName_report_sig, __value_ReportSig);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::ZenviVo.Models.SessionResponse> SessionResponse
        {
            get => _SessionResponse ??= (JsonTypeInfo<global::ZenviVo.Models.SessionResponse>)Options.GetTypeInfo(typeof(global::ZenviVo.Models.SessionResponse));
        }

        private JsonTypeInfo<global::ZenviVo.Models.SessionResponse> Create_SessionResponse(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVo.Models.SessionResponse>(options, out JsonTypeInfo<global::ZenviVo.Models.SessionResponse> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ZenviVo.Models.SessionResponse> objectInfo = new()
                {
                    ObjectCreator = () => new global::ZenviVo.Models.SessionResponse{},
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SessionResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = SessionResponseSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ZenviVo.Models.SessionResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] SessionResponsePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionResponse),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionResponse)obj).Ok,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionResponse)obj).Ok = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ok",
                JsonPropertyName = "ok"
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SessionResponse),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SessionResponse)obj).Token,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SessionResponse)obj).Token = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Token",
                JsonPropertyName = "token"
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void SessionResponseSerializeHandler(Utf8JsonWriter writer, global::ZenviVo.Models.SessionResponse? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_ok, value.Ok);
            writer.WriteString(PropName_token, value.Token);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::ZenviVo.Models.SyncState> SyncState
        {
            get => _SyncState ??= (JsonTypeInfo<global::ZenviVo.Models.SyncState>)Options.GetTypeInfo(typeof(global::ZenviVo.Models.SyncState));
        }

        private JsonTypeInfo<global::ZenviVo.Models.SyncState> Create_SyncState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVo.Models.SyncState>(options, out JsonTypeInfo<global::ZenviVo.Models.SyncState> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ZenviVo.Models.SyncState> objectInfo = new()
                {
                    ObjectCreator = () => new global::ZenviVo.Models.SyncState{},
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SyncStatePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = SyncStateSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ZenviVo.Models.SyncState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] SyncStatePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ZenviVo.Models.SyncStateEntry>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVo.Models.SyncState),
                Converter = null,
                Getter = static obj => ((global::ZenviVo.Models.SyncState)obj).Files,
                Setter = static (obj, value) => ((global::ZenviVo.Models.SyncState)obj).Files = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Files",
                JsonPropertyName = "files"
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        private void SyncStateSerializeHandler(Utf8JsonWriter writer, global::ZenviVo.Models.SyncState? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_files);
            ListSyncStateEntrySerializeHandler(writer, value.Files);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::ZenviVo.Models.SyncStateEntry> SyncStateEntry
        {
            get => _SyncStateEntry ??= (JsonTypeInfo<global::ZenviVo.Models.SyncStateEntry>)Options.GetTypeInfo(typeof(global::ZenviVo.Models.SyncStateEntry));
        }

        private JsonTypeInfo<global::ZenviVo.Models.SyncStateEntry> Create_SyncStateEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVo.Models.SyncStateEntry>(options, out JsonTypeInfo<global::ZenviVo.Models.SyncStateEntry> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ZenviVo.Models.SyncStateEntry> objectInfo = new()
                {
                    ObjectCreator = () => new global::ZenviVo.Models.SyncStateEntry{},
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SyncStateEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = SyncStateEntrySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ZenviVo.Models.SyncStateEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
