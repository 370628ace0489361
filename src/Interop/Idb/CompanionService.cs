#pragma warning disable 0414, 1591
#region Designer generated code

using grpc = global::Grpc.Core;

namespace BridaVan.Interop.Idb {
  /// <summary>
  /// The service definition.
  /// </summary>
  public static partial class CompanionService
  {
    /// <summary>
    /// Fully qualified protobuf service name. Every method path below is built as "/" + this name +
    /// "/" + method name, so it must match the server's package and service name exactly or every
    /// call fails as unimplemented.
    /// </summary>
    static readonly string __ServiceName = "idb.CompanionService";

    /// <summary>
    /// Each message type gets one marshaller pair: protobuf bytes out through ToByteArray, and
    /// bytes in through the type's static Parser. Both directions use the same wire format, so a
    /// client and server built from the same protocol description can talk to each other.
    /// </summary>
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ConnectRequest> __Marshaller_idb_ConnectRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ConnectRequest.Parser.ParseFrom);
    /// <summary>
    /// A response marshaller only parses, but it is still built with a serializer so the same
    /// object can serve the server side of the call.
    /// </summary>
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ConnectResponse> __Marshaller_idb_ConnectResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ConnectResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.DebugServerRequest> __Marshaller_idb_DebugServerRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.DebugServerRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.DebugServerResponse> __Marshaller_idb_DebugServerResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.DebugServerResponse.Parser.ParseFrom);
    /// <summary>
    /// The debug adapter request and response types are carried as opaque protobuf messages here;
    /// any structure inside their byte fields is not interpreted at this layer.
    /// </summary>
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.DapRequest> __Marshaller_idb_DapRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.DapRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.DapResponse> __Marshaller_idb_DapResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.DapResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.TargetDescriptionRequest> __Marshaller_idb_TargetDescriptionRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.TargetDescriptionRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.TargetDescriptionResponse> __Marshaller_idb_TargetDescriptionResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.TargetDescriptionResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.InstallRequest> __Marshaller_idb_InstallRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.InstallRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.InstallResponse> __Marshaller_idb_InstallResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.InstallResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.InstrumentsRunRequest> __Marshaller_idb_InstrumentsRunRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.InstrumentsRunRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.InstrumentsRunResponse> __Marshaller_idb_InstrumentsRunResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.InstrumentsRunResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.LogRequest> __Marshaller_idb_LogRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.LogRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.LogResponse> __Marshaller_idb_LogResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.LogResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.XctraceRecordRequest> __Marshaller_idb_XctraceRecordRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.XctraceRecordRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.XctraceRecordResponse> __Marshaller_idb_XctraceRecordResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.XctraceRecordResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.AccessibilityInfoRequest> __Marshaller_idb_AccessibilityInfoRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.AccessibilityInfoRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.AccessibilityInfoResponse> __Marshaller_idb_AccessibilityInfoResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.AccessibilityInfoResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.FocusRequest> __Marshaller_idb_FocusRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.FocusRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.FocusResponse> __Marshaller_idb_FocusResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.FocusResponse.Parser.ParseFrom);
    /// <summary>
    /// The input event type is the request element of a client-streaming call, so many of these are
    /// written before one response comes back.
    /// </summary>
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.HIDEvent> __Marshaller_idb_HIDEvent = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.HIDEvent.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.HIDResponse> __Marshaller_idb_HIDResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.HIDResponse.Parser.ParseFrom);
    /// <summary>
    /// This single marshaller serves both the request and the response of open_url, because that
    /// method uses the same message type in both directions.
    /// </summary>
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.OpenUrlRequest> __Marshaller_idb_OpenUrlRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.OpenUrlRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.SetLocationRequest> __Marshaller_idb_SetLocationRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.SetLocationRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.SetLocationResponse> __Marshaller_idb_SetLocationResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.SetLocationResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.SendNotificationRequest> __Marshaller_idb_SendNotificationRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.SendNotificationRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.SendNotificationResponse> __Marshaller_idb_SendNotificationResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.SendNotificationResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.SimulateMemoryWarningRequest> __Marshaller_idb_SimulateMemoryWarningRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.SimulateMemoryWarningRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.SimulateMemoryWarningResponse> __Marshaller_idb_SimulateMemoryWarningResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.SimulateMemoryWarningResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ApproveRequest> __Marshaller_idb_ApproveRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ApproveRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ApproveResponse> __Marshaller_idb_ApproveResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ApproveResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.RevokeRequest> __Marshaller_idb_RevokeRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.RevokeRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.RevokeResponse> __Marshaller_idb_RevokeResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.RevokeResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ClearKeychainRequest> __Marshaller_idb_ClearKeychainRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ClearKeychainRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ClearKeychainResponse> __Marshaller_idb_ClearKeychainResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ClearKeychainResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ContactsUpdateRequest> __Marshaller_idb_ContactsUpdateRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ContactsUpdateRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ContactsUpdateResponse> __Marshaller_idb_ContactsUpdateResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ContactsUpdateResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.SettingRequest> __Marshaller_idb_SettingRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.SettingRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.SettingResponse> __Marshaller_idb_SettingResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.SettingResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.GetSettingRequest> __Marshaller_idb_GetSettingRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.GetSettingRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.GetSettingResponse> __Marshaller_idb_GetSettingResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.GetSettingResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ListSettingRequest> __Marshaller_idb_ListSettingRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ListSettingRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ListSettingResponse> __Marshaller_idb_ListSettingResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ListSettingResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.LaunchRequest> __Marshaller_idb_LaunchRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.LaunchRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.LaunchResponse> __Marshaller_idb_LaunchResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.LaunchResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ListAppsRequest> __Marshaller_idb_ListAppsRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ListAppsRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ListAppsResponse> __Marshaller_idb_ListAppsResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ListAppsResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.TerminateRequest> __Marshaller_idb_TerminateRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.TerminateRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.TerminateResponse> __Marshaller_idb_TerminateResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.TerminateResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.UninstallRequest> __Marshaller_idb_UninstallRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.UninstallRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.UninstallResponse> __Marshaller_idb_UninstallResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.UninstallResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.AddMediaRequest> __Marshaller_idb_AddMediaRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.AddMediaRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.AddMediaResponse> __Marshaller_idb_AddMediaResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.AddMediaResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.RecordRequest> __Marshaller_idb_RecordRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.RecordRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.RecordResponse> __Marshaller_idb_RecordResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.RecordResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ScreenshotRequest> __Marshaller_idb_ScreenshotRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ScreenshotRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.ScreenshotResponse> __Marshaller_idb_ScreenshotResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.ScreenshotResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.VideoStreamRequest> __Marshaller_idb_VideoStreamRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.VideoStreamRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.VideoStreamResponse> __Marshaller_idb_VideoStreamResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.VideoStreamResponse.Parser.ParseFrom);
    /// <summary>
    /// One query type feeds both crash_delete and crash_list, so a change to its fields affects
    /// both calls at once.
    /// </summary>
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.CrashLogQuery> __Marshaller_idb_CrashLogQuery = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.CrashLogQuery.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.CrashLogResponse> __Marshaller_idb_CrashLogResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.CrashLogResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.CrashShowRequest> __Marshaller_idb_CrashShowRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.CrashShowRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.CrashShowResponse> __Marshaller_idb_CrashShowResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.CrashShowResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.XctestListBundlesRequest> __Marshaller_idb_XctestListBundlesRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.XctestListBundlesRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.XctestListBundlesResponse> __Marshaller_idb_XctestListBundlesResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.XctestListBundlesResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.XctestListTestsRequest> __Marshaller_idb_XctestListTestsRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.XctestListTestsRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.XctestListTestsResponse> __Marshaller_idb_XctestListTestsResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.XctestListTestsResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.XctestRunRequest> __Marshaller_idb_XctestRunRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.XctestRunRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.XctestRunResponse> __Marshaller_idb_XctestRunResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.XctestRunResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.LsRequest> __Marshaller_idb_LsRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.LsRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.LsResponse> __Marshaller_idb_LsResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.LsResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.MkdirRequest> __Marshaller_idb_MkdirRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.MkdirRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.MkdirResponse> __Marshaller_idb_MkdirResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.MkdirResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.MvRequest> __Marshaller_idb_MvRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.MvRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.MvResponse> __Marshaller_idb_MvResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.MvResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.RmRequest> __Marshaller_idb_RmRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.RmRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.RmResponse> __Marshaller_idb_RmResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.RmResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.PushRequest> __Marshaller_idb_PushRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.PushRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.PushResponse> __Marshaller_idb_PushResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.PushResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.PullRequest> __Marshaller_idb_PullRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.PullRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.PullResponse> __Marshaller_idb_PullResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.PullResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.TailRequest> __Marshaller_idb_TailRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.TailRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::BridaVan.Interop.Idb.TailResponse> __Marshaller_idb_TailResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::BridaVan.Interop.Idb.TailResponse.Parser.ParseFrom);

    /// <summary>
    /// Unary: exactly one request and one response per call. The string "connect" is the wire
    /// method name and must stay as written; the C# member name can differ without effect.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.ConnectRequest, global::BridaVan.Interop.Idb.ConnectResponse> __Method_connect = new grpc::Method<global::BridaVan.Interop.Idb.ConnectRequest, global::BridaVan.Interop.Idb.ConnectResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "connect",
        __Marshaller_idb_ConnectRequest,
        __Marshaller_idb_ConnectResponse);

    /// <summary>
    /// Duplex streaming: client and server each write any number of messages independently. The
    /// caller owns both halves and must complete the request stream, or the server may wait
    /// forever.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.DebugServerRequest, global::BridaVan.Interop.Idb.DebugServerResponse> __Method_debugserver = new grpc::Method<global::BridaVan.Interop.Idb.DebugServerRequest, global::BridaVan.Interop.Idb.DebugServerResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "debugserver",
        __Marshaller_idb_DebugServerRequest,
        __Marshaller_idb_DebugServerResponse);

    /// <summary>
    /// Also duplex. Traffic is relayed in both directions while the call is open, so completing the
    /// request stream is how the client signals it has no more data to send.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.DapRequest, global::BridaVan.Interop.Idb.DapResponse> __Method_dap = new grpc::Method<global::BridaVan.Interop.Idb.DapRequest, global::BridaVan.Interop.Idb.DapResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "dap",
        __Marshaller_idb_DapRequest,
        __Marshaller_idb_DapResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.TargetDescriptionRequest, global::BridaVan.Interop.Idb.TargetDescriptionResponse> __Method_describe = new grpc::Method<global::BridaVan.Interop.Idb.TargetDescriptionRequest, global::BridaVan.Interop.Idb.TargetDescriptionResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "describe",
        __Marshaller_idb_TargetDescriptionRequest,
        __Marshaller_idb_TargetDescriptionResponse);

    /// <summary>
    /// Install is duplex rather than client-streaming, so the server can report progress messages
    /// while the bundle bytes are still being uploaded.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.InstallRequest, global::BridaVan.Interop.Idb.InstallResponse> __Method_install = new grpc::Method<global::BridaVan.Interop.Idb.InstallRequest, global::BridaVan.Interop.Idb.InstallResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "install",
        __Marshaller_idb_InstallRequest,
        __Marshaller_idb_InstallResponse);

    /// <summary>
    /// Duplex so that a later control message can be sent on the same call after the first one,
    /// while output is streamed back.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.InstrumentsRunRequest, global::BridaVan.Interop.Idb.InstrumentsRunResponse> __Method_instruments_run = new grpc::Method<global::BridaVan.Interop.Idb.InstrumentsRunRequest, global::BridaVan.Interop.Idb.InstrumentsRunResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "instruments_run",
        __Marshaller_idb_InstrumentsRunRequest,
        __Marshaller_idb_InstrumentsRunResponse);

    /// <summary>
    /// Server streaming: one request, then a sequence of responses until the server ends the call
    /// or the client cancels it. For an open-ended log stream, cancellation or a deadline is the
    /// usual way to stop.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.LogRequest, global::BridaVan.Interop.Idb.LogResponse> __Method_log = new grpc::Method<global::BridaVan.Interop.Idb.LogRequest, global::BridaVan.Interop.Idb.LogResponse>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "log",
        __Marshaller_idb_LogRequest,
        __Marshaller_idb_LogResponse);

    /// <summary>
    /// Duplex, so later control messages can reach the server over the same call while output flows
    /// back.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.XctraceRecordRequest, global::BridaVan.Interop.Idb.XctraceRecordResponse> __Method_xctrace_record = new grpc::Method<global::BridaVan.Interop.Idb.XctraceRecordRequest, global::BridaVan.Interop.Idb.XctraceRecordResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "xctrace_record",
        __Marshaller_idb_XctraceRecordRequest,
        __Marshaller_idb_XctraceRecordResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.AccessibilityInfoRequest, global::BridaVan.Interop.Idb.AccessibilityInfoResponse> __Method_accessibility_info = new grpc::Method<global::BridaVan.Interop.Idb.AccessibilityInfoRequest, global::BridaVan.Interop.Idb.AccessibilityInfoResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "accessibility_info",
        __Marshaller_idb_AccessibilityInfoRequest,
        __Marshaller_idb_AccessibilityInfoResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.FocusRequest, global::BridaVan.Interop.Idb.FocusResponse> __Method_focus = new grpc::Method<global::BridaVan.Interop.Idb.FocusRequest, global::BridaVan.Interop.Idb.FocusResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "focus",
        __Marshaller_idb_FocusRequest,
        __Marshaller_idb_FocusResponse);

    /// <summary>
    /// Client streaming: the caller writes any number of input events, then completes the request
    /// stream. Only then does the single response become available, so forgetting to complete
    /// leaves the awaited response pending.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.HIDEvent, global::BridaVan.Interop.Idb.HIDResponse> __Method_hid = new grpc::Method<global::BridaVan.Interop.Idb.HIDEvent, global::BridaVan.Interop.Idb.HIDResponse>(
        grpc::MethodType.ClientStreaming,
        __ServiceName,
        "hid",
        __Marshaller_idb_HIDEvent,
        __Marshaller_idb_HIDResponse);

    /// <summary>
    /// Request and response types are the same here, so the reply is parsed as an OpenUrlRequest.
    /// Client, server base and builder all rely on this pairing, and changing one without the
    /// others breaks the call at compile time or on the wire.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.OpenUrlRequest, global::BridaVan.Interop.Idb.OpenUrlRequest> __Method_open_url = new grpc::Method<global::BridaVan.Interop.Idb.OpenUrlRequest, global::BridaVan.Interop.Idb.OpenUrlRequest>(
        grpc::MethodType.Unary,
        __ServiceName,
        "open_url",
        __Marshaller_idb_OpenUrlRequest,
        __Marshaller_idb_OpenUrlRequest);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.SetLocationRequest, global::BridaVan.Interop.Idb.SetLocationResponse> __Method_set_location = new grpc::Method<global::BridaVan.Interop.Idb.SetLocationRequest, global::BridaVan.Interop.Idb.SetLocationResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "set_location",
        __Marshaller_idb_SetLocationRequest,
        __Marshaller_idb_SetLocationResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.SendNotificationRequest, global::BridaVan.Interop.Idb.SendNotificationResponse> __Method_send_notification = new grpc::Method<global::BridaVan.Interop.Idb.SendNotificationRequest, global::BridaVan.Interop.Idb.SendNotificationResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "send_notification",
        __Marshaller_idb_SendNotificationRequest,
        __Marshaller_idb_SendNotificationResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.SimulateMemoryWarningRequest, global::BridaVan.Interop.Idb.SimulateMemoryWarningResponse> __Method_simulate_memory_warning = new grpc::Method<global::BridaVan.Interop.Idb.SimulateMemoryWarningRequest, global::BridaVan.Interop.Idb.SimulateMemoryWarningResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "simulate_memory_warning",
        __Marshaller_idb_SimulateMemoryWarningRequest,
        __Marshaller_idb_SimulateMemoryWarningResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.ApproveRequest, global::BridaVan.Interop.Idb.ApproveResponse> __Method_approve = new grpc::Method<global::BridaVan.Interop.Idb.ApproveRequest, global::BridaVan.Interop.Idb.ApproveResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "approve",
        __Marshaller_idb_ApproveRequest,
        __Marshaller_idb_ApproveResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.RevokeRequest, global::BridaVan.Interop.Idb.RevokeResponse> __Method_revoke = new grpc::Method<global::BridaVan.Interop.Idb.RevokeRequest, global::BridaVan.Interop.Idb.RevokeResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "revoke",
        __Marshaller_idb_RevokeRequest,
        __Marshaller_idb_RevokeResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.ClearKeychainRequest, global::BridaVan.Interop.Idb.ClearKeychainResponse> __Method_clear_keychain = new grpc::Method<global::BridaVan.Interop.Idb.ClearKeychainRequest, global::BridaVan.Interop.Idb.ClearKeychainResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "clear_keychain",
        __Marshaller_idb_ClearKeychainRequest,
        __Marshaller_idb_ClearKeychainResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.ContactsUpdateRequest, global::BridaVan.Interop.Idb.ContactsUpdateResponse> __Method_contacts_update = new grpc::Method<global::BridaVan.Interop.Idb.ContactsUpdateRequest, global::BridaVan.Interop.Idb.ContactsUpdateResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "contacts_update",
        __Marshaller_idb_ContactsUpdateRequest,
        __Marshaller_idb_ContactsUpdateResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.SettingRequest, global::BridaVan.Interop.Idb.SettingResponse> __Method_setting = new grpc::Method<global::BridaVan.Interop.Idb.SettingRequest, global::BridaVan.Interop.Idb.SettingResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "setting",
        __Marshaller_idb_SettingRequest,
        __Marshaller_idb_SettingResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.GetSettingRequest, global::BridaVan.Interop.Idb.GetSettingResponse> __Method_get_setting = new grpc::Method<global::BridaVan.Interop.Idb.GetSettingRequest, global::BridaVan.Interop.Idb.GetSettingResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "get_setting",
        __Marshaller_idb_GetSettingRequest,
        __Marshaller_idb_GetSettingResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.ListSettingRequest, global::BridaVan.Interop.Idb.ListSettingResponse> __Method_list_settings = new grpc::Method<global::BridaVan.Interop.Idb.ListSettingRequest, global::BridaVan.Interop.Idb.ListSettingResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "list_settings",
        __Marshaller_idb_ListSettingRequest,
        __Marshaller_idb_ListSettingResponse);

    /// <summary>
    /// Duplex, so a later control message can reach the server on the same call that started the
    /// process, while output and debugger details stream back.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.LaunchRequest, global::BridaVan.Interop.Idb.LaunchResponse> __Method_launch = new grpc::Method<global::BridaVan.Interop.Idb.LaunchRequest, global::BridaVan.Interop.Idb.LaunchResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "launch",
        __Marshaller_idb_LaunchRequest,
        __Marshaller_idb_LaunchResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.ListAppsRequest, global::BridaVan.Interop.Idb.ListAppsResponse> __Method_list_apps = new grpc::Method<global::BridaVan.Interop.Idb.ListAppsRequest, global::BridaVan.Interop.Idb.ListAppsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "list_apps",
        __Marshaller_idb_ListAppsRequest,
        __Marshaller_idb_ListAppsResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.TerminateRequest, global::BridaVan.Interop.Idb.TerminateResponse> __Method_terminate = new grpc::Method<global::BridaVan.Interop.Idb.TerminateRequest, global::BridaVan.Interop.Idb.TerminateResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "terminate",
        __Marshaller_idb_TerminateRequest,
        __Marshaller_idb_TerminateResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.UninstallRequest, global::BridaVan.Interop.Idb.UninstallResponse> __Method_uninstall = new grpc::Method<global::BridaVan.Interop.Idb.UninstallRequest, global::BridaVan.Interop.Idb.UninstallResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "uninstall",
        __Marshaller_idb_UninstallRequest,
        __Marshaller_idb_UninstallResponse);

    /// <summary>
    /// Client streaming: media items are written one by one, and a single empty acknowledgement
    /// arrives after the request stream is completed.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.AddMediaRequest, global::BridaVan.Interop.Idb.AddMediaResponse> __Method_add_media = new grpc::Method<global::BridaVan.Interop.Idb.AddMediaRequest, global::BridaVan.Interop.Idb.AddMediaResponse>(
        grpc::MethodType.ClientStreaming,
        __ServiceName,
        "add_media",
        __Marshaller_idb_AddMediaRequest,
        __Marshaller_idb_AddMediaResponse);

    /// <summary>
    /// Duplex: the recording is controlled by later messages on the same call, and the result
    /// arrives on the response stream.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.RecordRequest, global::BridaVan.Interop.Idb.RecordResponse> __Method_record = new grpc::Method<global::BridaVan.Interop.Idb.RecordRequest, global::BridaVan.Interop.Idb.RecordResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "record",
        __Marshaller_idb_RecordRequest,
        __Marshaller_idb_RecordResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.ScreenshotRequest, global::BridaVan.Interop.Idb.ScreenshotResponse> __Method_screenshot = new grpc::Method<global::BridaVan.Interop.Idb.ScreenshotRequest, global::BridaVan.Interop.Idb.ScreenshotResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "screenshot",
        __Marshaller_idb_ScreenshotRequest,
        __Marshaller_idb_ScreenshotResponse);

    /// <summary>
    /// Duplex, like record. Frames or log output arrive as responses while the request side stays
    /// open for further control messages.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.VideoStreamRequest, global::BridaVan.Interop.Idb.VideoStreamResponse> __Method_video_stream = new grpc::Method<global::BridaVan.Interop.Idb.VideoStreamRequest, global::BridaVan.Interop.Idb.VideoStreamResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "video_stream",
        __Marshaller_idb_VideoStreamRequest,
        __Marshaller_idb_VideoStreamResponse);

    /// <summary>
    /// crash_delete and crash_list share both message types; only the method name tells the server
    /// which action to take.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.CrashLogQuery, global::BridaVan.Interop.Idb.CrashLogResponse> __Method_crash_delete = new grpc::Method<global::BridaVan.Interop.Idb.CrashLogQuery, global::BridaVan.Interop.Idb.CrashLogResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "crash_delete",
        __Marshaller_idb_CrashLogQuery,
        __Marshaller_idb_CrashLogResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.CrashLogQuery, global::BridaVan.Interop.Idb.CrashLogResponse> __Method_crash_list = new grpc::Method<global::BridaVan.Interop.Idb.CrashLogQuery, global::BridaVan.Interop.Idb.CrashLogResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "crash_list",
        __Marshaller_idb_CrashLogQuery,
        __Marshaller_idb_CrashLogResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.CrashShowRequest, global::BridaVan.Interop.Idb.CrashShowResponse> __Method_crash_show = new grpc::Method<global::BridaVan.Interop.Idb.CrashShowRequest, global::BridaVan.Interop.Idb.CrashShowResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "crash_show",
        __Marshaller_idb_CrashShowRequest,
        __Marshaller_idb_CrashShowResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.XctestListBundlesRequest, global::BridaVan.Interop.Idb.XctestListBundlesResponse> __Method_xctest_list_bundles = new grpc::Method<global::BridaVan.Interop.Idb.XctestListBundlesRequest, global::BridaVan.Interop.Idb.XctestListBundlesResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "xctest_list_bundles",
        __Marshaller_idb_XctestListBundlesRequest,
        __Marshaller_idb_XctestListBundlesResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.XctestListTestsRequest, global::BridaVan.Interop.Idb.XctestListTestsResponse> __Method_xctest_list_tests = new grpc::Method<global::BridaVan.Interop.Idb.XctestListTestsRequest, global::BridaVan.Interop.Idb.XctestListTestsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "xctest_list_tests",
        __Marshaller_idb_XctestListTestsRequest,
        __Marshaller_idb_XctestListTestsResponse);

    /// <summary>
    /// Server streaming: a single run request produces a sequence of result messages.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.XctestRunRequest, global::BridaVan.Interop.Idb.XctestRunResponse> __Method_xctest_run = new grpc::Method<global::BridaVan.Interop.Idb.XctestRunRequest, global::BridaVan.Interop.Idb.XctestRunResponse>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "xctest_run",
        __Marshaller_idb_XctestRunRequest,
        __Marshaller_idb_XctestRunResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.LsRequest, global::BridaVan.Interop.Idb.LsResponse> __Method_ls = new grpc::Method<global::BridaVan.Interop.Idb.LsRequest, global::BridaVan.Interop.Idb.LsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ls",
        __Marshaller_idb_LsRequest,
        __Marshaller_idb_LsResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.MkdirRequest, global::BridaVan.Interop.Idb.MkdirResponse> __Method_mkdir = new grpc::Method<global::BridaVan.Interop.Idb.MkdirRequest, global::BridaVan.Interop.Idb.MkdirResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "mkdir",
        __Marshaller_idb_MkdirRequest,
        __Marshaller_idb_MkdirResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.MvRequest, global::BridaVan.Interop.Idb.MvResponse> __Method_mv = new grpc::Method<global::BridaVan.Interop.Idb.MvRequest, global::BridaVan.Interop.Idb.MvResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "mv",
        __Marshaller_idb_MvRequest,
        __Marshaller_idb_MvResponse);

    static readonly grpc::Method<global::BridaVan.Interop.Idb.RmRequest, global::BridaVan.Interop.Idb.RmResponse> __Method_rm = new grpc::Method<global::BridaVan.Interop.Idb.RmRequest, global::BridaVan.Interop.Idb.RmResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "rm",
        __Marshaller_idb_RmRequest,
        __Marshaller_idb_RmResponse);

    /// <summary>
    /// Server streaming: one request, and the transferred data comes back as a sequence of
    /// messages.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.PullRequest, global::BridaVan.Interop.Idb.PullResponse> __Method_pull = new grpc::Method<global::BridaVan.Interop.Idb.PullRequest, global::BridaVan.Interop.Idb.PullResponse>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "pull",
        __Marshaller_idb_PullRequest,
        __Marshaller_idb_PullResponse);

    /// <summary>
    /// Client streaming: data goes up in chunks, and the single response arrives only after the
    /// request stream is completed.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.PushRequest, global::BridaVan.Interop.Idb.PushResponse> __Method_push = new grpc::Method<global::BridaVan.Interop.Idb.PushRequest, global::BridaVan.Interop.Idb.PushResponse>(
        grpc::MethodType.ClientStreaming,
        __ServiceName,
        "push",
        __Marshaller_idb_PushRequest,
        __Marshaller_idb_PushResponse);

    /// <summary>
    /// Duplex, so the tail can be ended from the client side with a later control message instead
    /// of only through cancellation.
    /// </summary>
    static readonly grpc::Method<global::BridaVan.Interop.Idb.TailRequest, global::BridaVan.Interop.Idb.TailResponse> __Method_tail = new grpc::Method<global::BridaVan.Interop.Idb.TailRequest, global::BridaVan.Interop.Idb.TailResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "tail",
        __Marshaller_idb_TailRequest,
        __Marshaller_idb_TailResponse);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      // The service descriptor is looked up by index in the file descriptor, so this assumes the
      // protocol description declares exactly this one service first. Adding a service ahead of it
      // would silently point this at the wrong one.
      get { return global::BridaVan.Interop.Idb.IdbReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of CompanionService</summary>
    [grpc::BindServiceMethod(typeof(CompanionService), "BindService")]
    public abstract partial class CompanionServiceBase
    {
      /// <summary>
      /// Terminate a foreground test run
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.ConnectResponse> connect(global::BridaVan.Interop.Idb.ConnectRequest request, grpc::ServerCallContext context)
      {
        // The default for every server method is to fail with Unimplemented and an empty detail
        // string. A server subclass only answers the methods it overrides; every other method
        // still reaches a client as this status, not as an empty success.
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Launches a debug server for the given bundle id and allows
      /// the client to interact with it over the gdb remote serial protocol
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task debugserver(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.DebugServerRequest> requestStream, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.DebugServerResponse> responseStream, grpc::ServerCallContext context)
      {
        // Streaming handlers fail the same way before reading anything, so a client that has
        // already started writing sees the call end with Unimplemented.
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Launches an LLDB-DAP server (Debug Adapter Protocol) for the given bundle id
      /// and establishes a pipe to the client over LLDB DAP
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task dap(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.DapRequest> requestStream, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.DapResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Description of the target.
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.TargetDescriptionResponse> describe(global::BridaVan.Interop.Idb.TargetDescriptionRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Method for transferring bundles
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task install(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.InstallRequest> requestStream, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.InstallResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Method for running instruments on a target
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task instruments_run(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.InstrumentsRunRequest> requestStream, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.InstrumentsRunResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Stream logs from the target
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task log(global::BridaVan.Interop.Idb.LogRequest request, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.LogResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Stream events from a process/target via xctrace
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task xctrace_record(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.XctraceRecordRequest> requestStream, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.XctraceRecordResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Launch an application
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.AccessibilityInfoResponse> accessibility_info(global::BridaVan.Interop.Idb.AccessibilityInfoRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Focus the simulator
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.FocusResponse> focus(global::BridaVan.Interop.Idb.FocusRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Method for interacting with Apples HID interface
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.HIDResponse> hid(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.HIDEvent> requestStream, grpc::ServerCallContext context)
      {
        // For client streaming the server returns its one response only after it has read the
        // request stream, and this default throws before reading any of it.
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Open a URL
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.OpenUrlRequest> open_url(global::BridaVan.Interop.Idb.OpenUrlRequest request, grpc::ServerCallContext context)
      {
        // An override must return the same message type it receives, as the method definition
        // above requires.
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Change the location
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.SetLocationResponse> set_location(global::BridaVan.Interop.Idb.SetLocationRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Send a Push Notification
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.SendNotificationResponse> send_notification(global::BridaVan.Interop.Idb.SendNotificationRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Simulate a memory warning - only on simulator
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.SimulateMemoryWarningResponse> simulate_memory_warning(global::BridaVan.Interop.Idb.SimulateMemoryWarningRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Approve / Reject access to given services
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.ApproveResponse> approve(global::BridaVan.Interop.Idb.ApproveRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Revoke access to given services
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.RevokeResponse> revoke(global::BridaVan.Interop.Idb.RevokeRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Clear the simulator key chain
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.ClearKeychainResponse> clear_keychain(global::BridaVan.Interop.Idb.ClearKeychainRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// send contact updates payloads to the simulator
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.ContactsUpdateResponse> contacts_update(global::BridaVan.Interop.Idb.ContactsUpdateRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Modify settings on a simulator or device
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.SettingResponse> setting(global::BridaVan.Interop.Idb.SettingRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Get a setting value
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.GetSettingResponse> get_setting(global::BridaVan.Interop.Idb.GetSettingRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// List all values for a setting
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.ListSettingResponse> list_settings(global::BridaVan.Interop.Idb.ListSettingRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Launch an application
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task launch(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.LaunchRequest> requestStream, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.LaunchResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// List installed apps
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.ListAppsResponse> list_apps(global::BridaVan.Interop.Idb.ListAppsRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Terminate an application
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.TerminateResponse> terminate(global::BridaVan.Interop.Idb.TerminateRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Uninstall an application
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.UninstallResponse> uninstall(global::BridaVan.Interop.Idb.UninstallRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Add a bunch of media to the camera roll
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.AddMediaResponse> add_media(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.AddMediaRequest> requestStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Record Simulator for up to the given N amount of seconds
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task record(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.RecordRequest> requestStream, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.RecordResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Screenshot target
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.ScreenshotResponse> screenshot(global::BridaVan.Interop.Idb.ScreenshotRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Stream video from the target
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task video_stream(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.VideoStreamRequest> requestStream, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.VideoStreamResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Delete crash logs
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.CrashLogResponse> crash_delete(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// List all of the crash logs
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.CrashLogResponse> crash_list(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Show a crash log
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.CrashShowResponse> crash_show(global::BridaVan.Interop.Idb.CrashShowRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// List the available test bundles
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.XctestListBundlesResponse> xctest_list_bundles(global::BridaVan.Interop.Idb.XctestListBundlesRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// List the tests of testBundle
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.XctestListTestsResponse> xctest_list_tests(global::BridaVan.Interop.Idb.XctestListTestsRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Run an xctest
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task xctest_run(global::BridaVan.Interop.Idb.XctestRunRequest request, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.XctestRunResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// List the contents of a container path
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.LsResponse> ls(global::BridaVan.Interop.Idb.LsRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Make a directory container path
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.MkdirResponse> mkdir(global::BridaVan.Interop.Idb.MkdirRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Move file / folder from given src_paths to dest path
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.MvResponse> mv(global::BridaVan.Interop.Idb.MvRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Remove a path
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.RmResponse> rm(global::BridaVan.Interop.Idb.RmRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Transfer a path from the companion to the local machine
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task pull(global::BridaVan.Interop.Idb.PullRequest request, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.PullResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Transfer a path from the local machine to the companion
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      public virtual global::System.Threading.Tasks.Task<global::BridaVan.Interop.Idb.PushResponse> push(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.PushRequest> requestStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Tail a container path
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task tail(grpc::IAsyncStreamReader<global::BridaVan.Interop.Idb.TailRequest> requestStream, grpc::IServerStreamWriter<global::BridaVan.Interop.Idb.TailResponse> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

    }

    /// <summary>Client for CompanionService</summary>
    public partial class CompanionServiceClient : grpc::ClientBase<CompanionServiceClient>
    {
      /// <summary>Creates a new client for CompanionService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public CompanionServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for CompanionService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public CompanionServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected CompanionServiceClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected CompanionServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      /// <summary>
      /// Terminate a foreground test run
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ConnectResponse connect(global::BridaVan.Interop.Idb.ConnectRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Convenience overload. It folds headers, deadline and cancellation token into CallOptions
        // and forwards, so both overloads behave the same. A null deadline means the call has no
        // deadline at all, not a default one.
        return connect(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Terminate a foreground test run
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ConnectResponse connect(global::BridaVan.Interop.Idb.ConnectRequest request, grpc::CallOptions options)
      {
        // Blocking call: this holds the calling thread until the response or an error arrives.
        // Failures surface as RpcException carrying the status. The null host argument means the
        // channel's default target is used.
        return CallInvoker.BlockingUnaryCall(__Method_connect, null, options, request);
      }
      /// <summary>
      /// Terminate a foreground test run
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ConnectResponse> connectAsync(global::BridaVan.Interop.Idb.ConnectRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Async form of the same unary call. It returns at once with a call object whose
        // ResponseAsync carries the result or the RpcException.
        return connectAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Terminate a foreground test run
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ConnectResponse> connectAsync(global::BridaVan.Interop.Idb.ConnectRequest request, grpc::CallOptions options)
      {
        // The returned call object should be disposed or fully awaited so the underlying call
        // resources are released.
        return CallInvoker.AsyncUnaryCall(__Method_connect, null, options, request);
      }
      /// <summary>
      /// Launches a debug server for the given bundle id and allows
      /// the client to interact with it over the gdb remote serial protocol
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.DebugServerRequest, global::BridaVan.Interop.Idb.DebugServerResponse> debugserver(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Streaming calls take no request argument. All messages go through the returned call's
        // RequestStream, which the caller must complete with CompleteAsync when done.
        return debugserver(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Launches a debug server for the given bundle id and allows
      /// the client to interact with it over the gdb remote serial protocol
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.DebugServerRequest, global::BridaVan.Interop.Idb.DebugServerResponse> debugserver(grpc::CallOptions options)
      {
        // Both streams live on the returned object. Disposing it cancels the call if it has not
        // finished yet.
        return CallInvoker.AsyncDuplexStreamingCall(__Method_debugserver, null, options);
      }
      /// <summary>
      /// Launches an LLDB-DAP server (Debug Adapter Protocol) for the given bundle id
      /// and establishes a pipe to the client over LLDB DAP
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.DapRequest, global::BridaVan.Interop.Idb.DapResponse> dap(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return dap(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Launches an LLDB-DAP server (Debug Adapter Protocol) for the given bundle id
      /// and establishes a pipe to the client over LLDB DAP
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.DapRequest, global::BridaVan.Interop.Idb.DapResponse> dap(grpc::CallOptions options)
      {
        // Same ownership as debugserver: the caller reads ResponseStream and completes
        // RequestStream.
        return CallInvoker.AsyncDuplexStreamingCall(__Method_dap, null, options);
      }
      /// <summary>
      /// Description of the target.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.TargetDescriptionResponse describe(global::BridaVan.Interop.Idb.TargetDescriptionRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return describe(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Description of the target.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.TargetDescriptionResponse describe(global::BridaVan.Interop.Idb.TargetDescriptionRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_describe, null, options, request);
      }
      /// <summary>
      /// Description of the target.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.TargetDescriptionResponse> describeAsync(global::BridaVan.Interop.Idb.TargetDescriptionRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return describeAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Description of the target.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.TargetDescriptionResponse> describeAsync(global::BridaVan.Interop.Idb.TargetDescriptionRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_describe, null, options, request);
      }
      /// <summary>
      /// Method for transferring bundles
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.InstallRequest, global::BridaVan.Interop.Idb.InstallResponse> install(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Duplex call object: write the request messages through RequestStream, read progress from
        // ResponseStream, then complete the request side so the server can finish.
        return install(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Method for transferring bundles
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.InstallRequest, global::BridaVan.Interop.Idb.InstallResponse> install(grpc::CallOptions options)
      {
        // If the caller stops reading ResponseStream, the server can be throttled by flow control,
        // which can stall the upload as well.
        return CallInvoker.AsyncDuplexStreamingCall(__Method_install, null, options);
      }
      /// <summary>
      /// Method for running instruments on a target
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.InstrumentsRunRequest, global::BridaVan.Interop.Idb.InstrumentsRunResponse> instruments_run(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return instruments_run(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Method for running instruments on a target
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.InstrumentsRunRequest, global::BridaVan.Interop.Idb.InstrumentsRunResponse> instruments_run(grpc::CallOptions options)
      {
        return CallInvoker.AsyncDuplexStreamingCall(__Method_instruments_run, null, options);
      }
      /// <summary>
      /// Stream logs from the target
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncServerStreamingCall<global::BridaVan.Interop.Idb.LogResponse> log(global::BridaVan.Interop.Idb.LogRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // The request is sent once when the call starts. Responses are read with MoveNext on
        // ResponseStream until it returns false or the call is cancelled.
        return log(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Stream logs from the target
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncServerStreamingCall<global::BridaVan.Interop.Idb.LogResponse> log(global::BridaVan.Interop.Idb.LogRequest request, grpc::CallOptions options)
      {
        // With no deadline and no cancellation, an open-ended log stream keeps the call open
        // indefinitely.
        return CallInvoker.AsyncServerStreamingCall(__Method_log, null, options, request);
      }
      /// <summary>
      /// Stream events from a process/target via xctrace
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.XctraceRecordRequest, global::BridaVan.Interop.Idb.XctraceRecordResponse> xctrace_record(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return xctrace_record(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Stream events from a process/target via xctrace
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.XctraceRecordRequest, global::BridaVan.Interop.Idb.XctraceRecordResponse> xctrace_record(grpc::CallOptions options)
      {
        return CallInvoker.AsyncDuplexStreamingCall(__Method_xctrace_record, null, options);
      }
      /// <summary>
      /// Launch an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.AccessibilityInfoResponse accessibility_info(global::BridaVan.Interop.Idb.AccessibilityInfoRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return accessibility_info(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Launch an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.AccessibilityInfoResponse accessibility_info(global::BridaVan.Interop.Idb.AccessibilityInfoRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_accessibility_info, null, options, request);
      }
      /// <summary>
      /// Launch an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.AccessibilityInfoResponse> accessibility_infoAsync(global::BridaVan.Interop.Idb.AccessibilityInfoRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return accessibility_infoAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Launch an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.AccessibilityInfoResponse> accessibility_infoAsync(global::BridaVan.Interop.Idb.AccessibilityInfoRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_accessibility_info, null, options, request);
      }
      /// <summary>
      /// Focus the simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.FocusResponse focus(global::BridaVan.Interop.Idb.FocusRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return focus(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Focus the simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.FocusResponse focus(global::BridaVan.Interop.Idb.FocusRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_focus, null, options, request);
      }
      /// <summary>
      /// Focus the simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.FocusResponse> focusAsync(global::BridaVan.Interop.Idb.FocusRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return focusAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Focus the simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.FocusResponse> focusAsync(global::BridaVan.Interop.Idb.FocusRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_focus, null, options, request);
      }
      /// <summary>
      /// Method for interacting with Apples HID interface
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncClientStreamingCall<global::BridaVan.Interop.Idb.HIDEvent, global::BridaVan.Interop.Idb.HIDResponse> hid(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // The headers, deadline and token apply to the whole stream, so a deadline must cover the
        // time spent writing every event.
        return hid(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Method for interacting with Apples HID interface
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncClientStreamingCall<global::BridaVan.Interop.Idb.HIDEvent, global::BridaVan.Interop.Idb.HIDResponse> hid(grpc::CallOptions options)
      {
        // Await ResponseAsync only after calling RequestStream.CompleteAsync, or it does not
        // complete.
        return CallInvoker.AsyncClientStreamingCall(__Method_hid, null, options);
      }
      /// <summary>
      /// Open a URL
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.OpenUrlRequest open_url(global::BridaVan.Interop.Idb.OpenUrlRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Returns an OpenUrlRequest, matching the method definition, rather than a separate
        // response type.
        return open_url(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Open a URL
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.OpenUrlRequest open_url(global::BridaVan.Interop.Idb.OpenUrlRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_open_url, null, options, request);
      }
      /// <summary>
      /// Open a URL
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.OpenUrlRequest> open_urlAsync(global::BridaVan.Interop.Idb.OpenUrlRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return open_urlAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Open a URL
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.OpenUrlRequest> open_urlAsync(global::BridaVan.Interop.Idb.OpenUrlRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_open_url, null, options, request);
      }
      /// <summary>
      /// Change the location
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.SetLocationResponse set_location(global::BridaVan.Interop.Idb.SetLocationRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return set_location(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Change the location
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.SetLocationResponse set_location(global::BridaVan.Interop.Idb.SetLocationRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_set_location, null, options, request);
      }
      /// <summary>
      /// Change the location
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.SetLocationResponse> set_locationAsync(global::BridaVan.Interop.Idb.SetLocationRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return set_locationAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Change the location
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.SetLocationResponse> set_locationAsync(global::BridaVan.Interop.Idb.SetLocationRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_set_location, null, options, request);
      }
      /// <summary>
      /// Send a Push Notification
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.SendNotificationResponse send_notification(global::BridaVan.Interop.Idb.SendNotificationRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return send_notification(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Send a Push Notification
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.SendNotificationResponse send_notification(global::BridaVan.Interop.Idb.SendNotificationRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_send_notification, null, options, request);
      }
      /// <summary>
      /// Send a Push Notification
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.SendNotificationResponse> send_notificationAsync(global::BridaVan.Interop.Idb.SendNotificationRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return send_notificationAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Send a Push Notification
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.SendNotificationResponse> send_notificationAsync(global::BridaVan.Interop.Idb.SendNotificationRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_send_notification, null, options, request);
      }
      /// <summary>
      /// Simulate a memory warning - only on simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.SimulateMemoryWarningResponse simulate_memory_warning(global::BridaVan.Interop.Idb.SimulateMemoryWarningRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return simulate_memory_warning(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Simulate a memory warning - only on simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.SimulateMemoryWarningResponse simulate_memory_warning(global::BridaVan.Interop.Idb.SimulateMemoryWarningRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_simulate_memory_warning, null, options, request);
      }
      /// <summary>
      /// Simulate a memory warning - only on simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.SimulateMemoryWarningResponse> simulate_memory_warningAsync(global::BridaVan.Interop.Idb.SimulateMemoryWarningRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return simulate_memory_warningAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Simulate a memory warning - only on simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.SimulateMemoryWarningResponse> simulate_memory_warningAsync(global::BridaVan.Interop.Idb.SimulateMemoryWarningRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_simulate_memory_warning, null, options, request);
      }
      /// <summary>
      /// Approve / Reject access to given services
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ApproveResponse approve(global::BridaVan.Interop.Idb.ApproveRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return approve(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Approve / Reject access to given services
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ApproveResponse approve(global::BridaVan.Interop.Idb.ApproveRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_approve, null, options, request);
      }
      /// <summary>
      /// Approve / Reject access to given services
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ApproveResponse> approveAsync(global::BridaVan.Interop.Idb.ApproveRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return approveAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Approve / Reject access to given services
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ApproveResponse> approveAsync(global::BridaVan.Interop.Idb.ApproveRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_approve, null, options, request);
      }
      /// <summary>
      /// Revoke access to given services
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.RevokeResponse revoke(global::BridaVan.Interop.Idb.RevokeRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return revoke(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Revoke access to given services
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.RevokeResponse revoke(global::BridaVan.Interop.Idb.RevokeRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_revoke, null, options, request);
      }
      /// <summary>
      /// Revoke access to given services
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.RevokeResponse> revokeAsync(global::BridaVan.Interop.Idb.RevokeRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return revokeAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Revoke access to given services
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.RevokeResponse> revokeAsync(global::BridaVan.Interop.Idb.RevokeRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_revoke, null, options, request);
      }
      /// <summary>
      /// Clear the simulator key chain
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ClearKeychainResponse clear_keychain(global::BridaVan.Interop.Idb.ClearKeychainRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return clear_keychain(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Clear the simulator key chain
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ClearKeychainResponse clear_keychain(global::BridaVan.Interop.Idb.ClearKeychainRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_clear_keychain, null, options, request);
      }
      /// <summary>
      /// Clear the simulator key chain
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ClearKeychainResponse> clear_keychainAsync(global::BridaVan.Interop.Idb.ClearKeychainRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return clear_keychainAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Clear the simulator key chain
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ClearKeychainResponse> clear_keychainAsync(global::BridaVan.Interop.Idb.ClearKeychainRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_clear_keychain, null, options, request);
      }
      /// <summary>
      /// send contact updates payloads to the simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ContactsUpdateResponse contacts_update(global::BridaVan.Interop.Idb.ContactsUpdateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return contacts_update(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// send contact updates payloads to the simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ContactsUpdateResponse contacts_update(global::BridaVan.Interop.Idb.ContactsUpdateRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_contacts_update, null, options, request);
      }
      /// <summary>
      /// send contact updates payloads to the simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ContactsUpdateResponse> contacts_updateAsync(global::BridaVan.Interop.Idb.ContactsUpdateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return contacts_updateAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// send contact updates payloads to the simulator
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ContactsUpdateResponse> contacts_updateAsync(global::BridaVan.Interop.Idb.ContactsUpdateRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_contacts_update, null, options, request);
      }
      /// <summary>
      /// Modify settings on a simulator or device
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.SettingResponse setting(global::BridaVan.Interop.Idb.SettingRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return setting(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Modify settings on a simulator or device
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.SettingResponse setting(global::BridaVan.Interop.Idb.SettingRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_setting, null, options, request);
      }
      /// <summary>
      /// Modify settings on a simulator or device
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.SettingResponse> settingAsync(global::BridaVan.Interop.Idb.SettingRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return settingAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Modify settings on a simulator or device
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.SettingResponse> settingAsync(global::BridaVan.Interop.Idb.SettingRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_setting, null, options, request);
      }
      /// <summary>
      /// Get a setting value
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.GetSettingResponse get_setting(global::BridaVan.Interop.Idb.GetSettingRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return get_setting(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Get a setting value
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.GetSettingResponse get_setting(global::BridaVan.Interop.Idb.GetSettingRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_get_setting, null, options, request);
      }
      /// <summary>
      /// Get a setting value
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.GetSettingResponse> get_settingAsync(global::BridaVan.Interop.Idb.GetSettingRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return get_settingAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Get a setting value
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.GetSettingResponse> get_settingAsync(global::BridaVan.Interop.Idb.GetSettingRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_get_setting, null, options, request);
      }
      /// <summary>
      /// List all values for a setting
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ListSettingResponse list_settings(global::BridaVan.Interop.Idb.ListSettingRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return list_settings(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List all values for a setting
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ListSettingResponse list_settings(global::BridaVan.Interop.Idb.ListSettingRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_list_settings, null, options, request);
      }
      /// <summary>
      /// List all values for a setting
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ListSettingResponse> list_settingsAsync(global::BridaVan.Interop.Idb.ListSettingRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return list_settingsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List all values for a setting
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ListSettingResponse> list_settingsAsync(global::BridaVan.Interop.Idb.ListSettingRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_list_settings, null, options, request);
      }
      /// <summary>
      /// Launch an application
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.LaunchRequest, global::BridaVan.Interop.Idb.LaunchResponse> launch(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return launch(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Launch an application
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.LaunchRequest, global::BridaVan.Interop.Idb.LaunchResponse> launch(grpc::CallOptions options)
      {
        // The call stays open after the first message, so the caller keeps the stream and decides
        // when to complete it or cancel.
        return CallInvoker.AsyncDuplexStreamingCall(__Method_launch, null, options);
      }
      /// <summary>
      /// List installed apps
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ListAppsResponse list_apps(global::BridaVan.Interop.Idb.ListAppsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return list_apps(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List installed apps
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ListAppsResponse list_apps(global::BridaVan.Interop.Idb.ListAppsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_list_apps, null, options, request);
      }
      /// <summary>
      /// List installed apps
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ListAppsResponse> list_appsAsync(global::BridaVan.Interop.Idb.ListAppsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return list_appsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List installed apps
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ListAppsResponse> list_appsAsync(global::BridaVan.Interop.Idb.ListAppsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_list_apps, null, options, request);
      }
      /// <summary>
      /// Terminate an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.TerminateResponse terminate(global::BridaVan.Interop.Idb.TerminateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return terminate(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Terminate an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.TerminateResponse terminate(global::BridaVan.Interop.Idb.TerminateRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_terminate, null, options, request);
      }
      /// <summary>
      /// Terminate an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.TerminateResponse> terminateAsync(global::BridaVan.Interop.Idb.TerminateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return terminateAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Terminate an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.TerminateResponse> terminateAsync(global::BridaVan.Interop.Idb.TerminateRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_terminate, null, options, request);
      }
      /// <summary>
      /// Uninstall an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.UninstallResponse uninstall(global::BridaVan.Interop.Idb.UninstallRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return uninstall(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Uninstall an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.UninstallResponse uninstall(global::BridaVan.Interop.Idb.UninstallRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_uninstall, null, options, request);
      }
      /// <summary>
      /// Uninstall an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.UninstallResponse> uninstallAsync(global::BridaVan.Interop.Idb.UninstallRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return uninstallAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Uninstall an application
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.UninstallResponse> uninstallAsync(global::BridaVan.Interop.Idb.UninstallRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_uninstall, null, options, request);
      }
      /// <summary>
      /// Add a bunch of media to the camera roll
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncClientStreamingCall<global::BridaVan.Interop.Idb.AddMediaRequest, global::BridaVan.Interop.Idb.AddMediaResponse> add_media(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // A deadline here covers the whole upload of every media item, not each item.
        return add_media(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Add a bunch of media to the camera roll
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncClientStreamingCall<global::BridaVan.Interop.Idb.AddMediaRequest, global::BridaVan.Interop.Idb.AddMediaResponse> add_media(grpc::CallOptions options)
      {
        // A single response comes back after the request stream is completed.
        return CallInvoker.AsyncClientStreamingCall(__Method_add_media, null, options);
      }
      /// <summary>
      /// Record Simulator for up to the given N amount of seconds
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.RecordRequest, global::BridaVan.Interop.Idb.RecordResponse> record(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // The recording is driven by messages written to RequestStream. Cancelling or disposing
        // the call instead ends it abruptly.
        return record(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Record Simulator for up to the given N amount of seconds
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.RecordRequest, global::BridaVan.Interop.Idb.RecordResponse> record(grpc::CallOptions options)
      {
        return CallInvoker.AsyncDuplexStreamingCall(__Method_record, null, options);
      }
      /// <summary>
      /// Screenshot target
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ScreenshotResponse screenshot(global::BridaVan.Interop.Idb.ScreenshotRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return screenshot(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Screenshot target
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.ScreenshotResponse screenshot(global::BridaVan.Interop.Idb.ScreenshotRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_screenshot, null, options, request);
      }
      /// <summary>
      /// Screenshot target
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ScreenshotResponse> screenshotAsync(global::BridaVan.Interop.Idb.ScreenshotRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return screenshotAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Screenshot target
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.ScreenshotResponse> screenshotAsync(global::BridaVan.Interop.Idb.ScreenshotRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_screenshot, null, options, request);
      }
      /// <summary>
      /// Stream video from the target
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.VideoStreamRequest, global::BridaVan.Interop.Idb.VideoStreamResponse> video_stream(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return video_stream(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Stream video from the target
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.VideoStreamRequest, global::BridaVan.Interop.Idb.VideoStreamResponse> video_stream(grpc::CallOptions options)
      {
        return CallInvoker.AsyncDuplexStreamingCall(__Method_video_stream, null, options);
      }
      /// <summary>
      /// Delete crash logs
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.CrashLogResponse crash_delete(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return crash_delete(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Delete crash logs
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.CrashLogResponse crash_delete(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_crash_delete, null, options, request);
      }
      /// <summary>
      /// Delete crash logs
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.CrashLogResponse> crash_deleteAsync(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return crash_deleteAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Delete crash logs
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.CrashLogResponse> crash_deleteAsync(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_crash_delete, null, options, request);
      }
      /// <summary>
      /// List all of the crash logs
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.CrashLogResponse crash_list(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return crash_list(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List all of the crash logs
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.CrashLogResponse crash_list(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_crash_list, null, options, request);
      }
      /// <summary>
      /// List all of the crash logs
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.CrashLogResponse> crash_listAsync(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return crash_listAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List all of the crash logs
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.CrashLogResponse> crash_listAsync(global::BridaVan.Interop.Idb.CrashLogQuery request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_crash_list, null, options, request);
      }
      /// <summary>
      /// Show a crash log
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.CrashShowResponse crash_show(global::BridaVan.Interop.Idb.CrashShowRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return crash_show(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Show a crash log
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.CrashShowResponse crash_show(global::BridaVan.Interop.Idb.CrashShowRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_crash_show, null, options, request);
      }
      /// <summary>
      /// Show a crash log
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.CrashShowResponse> crash_showAsync(global::BridaVan.Interop.Idb.CrashShowRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return crash_showAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Show a crash log
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.CrashShowResponse> crash_showAsync(global::BridaVan.Interop.Idb.CrashShowRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_crash_show, null, options, request);
      }
      /// <summary>
      /// List the available test bundles
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.XctestListBundlesResponse xctest_list_bundles(global::BridaVan.Interop.Idb.XctestListBundlesRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return xctest_list_bundles(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List the available test bundles
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.XctestListBundlesResponse xctest_list_bundles(global::BridaVan.Interop.Idb.XctestListBundlesRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_xctest_list_bundles, null, options, request);
      }
      /// <summary>
      /// List the available test bundles
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.XctestListBundlesResponse> xctest_list_bundlesAsync(global::BridaVan.Interop.Idb.XctestListBundlesRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return xctest_list_bundlesAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List the available test bundles
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.XctestListBundlesResponse> xctest_list_bundlesAsync(global::BridaVan.Interop.Idb.XctestListBundlesRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_xctest_list_bundles, null, options, request);
      }
      /// <summary>
      /// List the tests of testBundle
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.XctestListTestsResponse xctest_list_tests(global::BridaVan.Interop.Idb.XctestListTestsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return xctest_list_tests(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List the tests of testBundle
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.XctestListTestsResponse xctest_list_tests(global::BridaVan.Interop.Idb.XctestListTestsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_xctest_list_tests, null, options, request);
      }
      /// <summary>
      /// List the tests of testBundle
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.XctestListTestsResponse> xctest_list_testsAsync(global::BridaVan.Interop.Idb.XctestListTestsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return xctest_list_testsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List the tests of testBundle
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.XctestListTestsResponse> xctest_list_testsAsync(global::BridaVan.Interop.Idb.XctestListTestsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_xctest_list_tests, null, options, request);
      }
      /// <summary>
      /// Run an xctest
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncServerStreamingCall<global::BridaVan.Interop.Idb.XctestRunResponse> xctest_run(global::BridaVan.Interop.Idb.XctestRunRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return xctest_run(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Run an xctest
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncServerStreamingCall<global::BridaVan.Interop.Idb.XctestRunResponse> xctest_run(global::BridaVan.Interop.Idb.XctestRunRequest request, grpc::CallOptions options)
      {
        // One request is sent, and results arrive as a sequence on ResponseStream until the server
        // ends the call.
        return CallInvoker.AsyncServerStreamingCall(__Method_xctest_run, null, options, request);
      }
      /// <summary>
      /// List the contents of a container path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.LsResponse ls(global::BridaVan.Interop.Idb.LsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ls(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List the contents of a container path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.LsResponse ls(global::BridaVan.Interop.Idb.LsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ls, null, options, request);
      }
      /// <summary>
      /// List the contents of a container path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.LsResponse> lsAsync(global::BridaVan.Interop.Idb.LsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return lsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// List the contents of a container path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.LsResponse> lsAsync(global::BridaVan.Interop.Idb.LsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ls, null, options, request);
      }
      /// <summary>
      /// Make a directory container path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.MkdirResponse mkdir(global::BridaVan.Interop.Idb.MkdirRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return mkdir(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Make a directory container path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.MkdirResponse mkdir(global::BridaVan.Interop.Idb.MkdirRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_mkdir, null, options, request);
      }
      /// <summary>
      /// Make a directory container path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.MkdirResponse> mkdirAsync(global::BridaVan.Interop.Idb.MkdirRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return mkdirAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Make a directory container path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.MkdirResponse> mkdirAsync(global::BridaVan.Interop.Idb.MkdirRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_mkdir, null, options, request);
      }
      /// <summary>
      /// Move file / folder from given src_paths to dest path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.MvResponse mv(global::BridaVan.Interop.Idb.MvRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return mv(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Move file / folder from given src_paths to dest path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.MvResponse mv(global::BridaVan.Interop.Idb.MvRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_mv, null, options, request);
      }
      /// <summary>
      /// Move file / folder from given src_paths to dest path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.MvResponse> mvAsync(global::BridaVan.Interop.Idb.MvRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return mvAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Move file / folder from given src_paths to dest path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.MvResponse> mvAsync(global::BridaVan.Interop.Idb.MvRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_mv, null, options, request);
      }
      /// <summary>
      /// Remove a path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.RmResponse rm(global::BridaVan.Interop.Idb.RmRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return rm(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Remove a path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      public virtual global::BridaVan.Interop.Idb.RmResponse rm(global::BridaVan.Interop.Idb.RmRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_rm, null, options, request);
      }
      /// <summary>
      /// Remove a path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.RmResponse> rmAsync(global::BridaVan.Interop.Idb.RmRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return rmAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Remove a path
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncUnaryCall<global::BridaVan.Interop.Idb.RmResponse> rmAsync(global::BridaVan.Interop.Idb.RmRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_rm, null, options, request);
      }
      /// <summary>
      /// Transfer a path from the companion to the local machine
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncServerStreamingCall<global::BridaVan.Interop.Idb.PullResponse> pull(global::BridaVan.Interop.Idb.PullRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return pull(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Transfer a path from the companion to the local machine
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncServerStreamingCall<global::BridaVan.Interop.Idb.PullResponse> pull(global::BridaVan.Interop.Idb.PullRequest request, grpc::CallOptions options)
      {
        // Data arrives in pieces. The reader must loop to the end of ResponseStream to get
        // everything.
        return CallInvoker.AsyncServerStreamingCall(__Method_pull, null, options, request);
      }
      /// <summary>
      /// Transfer a path from the local machine to the companion
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncClientStreamingCall<global::BridaVan.Interop.Idb.PushRequest, global::BridaVan.Interop.Idb.PushResponse> push(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return push(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Transfer a path from the local machine to the companion
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncClientStreamingCall<global::BridaVan.Interop.Idb.PushRequest, global::BridaVan.Interop.Idb.PushResponse> push(grpc::CallOptions options)
      {
        // Await ResponseAsync only after the request stream is completed.
        return CallInvoker.AsyncClientStreamingCall(__Method_push, null, options);
      }
      /// <summary>
      /// Tail a container path
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.TailRequest, global::BridaVan.Interop.Idb.TailResponse> tail(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return tail(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Tail a container path
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::BridaVan.Interop.Idb.TailRequest, global::BridaVan.Interop.Idb.TailResponse> tail(grpc::CallOptions options)
      {
        // The caller owns both streams and decides when to stop the tail.
        return CallInvoker.AsyncDuplexStreamingCall(__Method_tail, null, options);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      protected override CompanionServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        // Used by the client base to build copies that carry different call settings, such as
        // added interceptors. It must produce this same client type, or those configured copies
        // lose the service methods.
        return new CompanionServiceClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static grpc::ServerServiceDefinition BindService(CompanionServiceBase serviceImpl)
    {
      // Binds each method definition to the matching virtual on the implementation. Every method
      // is registered, so methods that are not overridden answer with Unimplemented instead of
      // being missing from the server. Each method definition may appear only once in this list.
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_connect, serviceImpl.connect)
          .AddMethod(__Method_debugserver, serviceImpl.debugserver)
          .AddMethod(__Method_dap, serviceImpl.dap)
          .AddMethod(__Method_describe, serviceImpl.describe)
          .AddMethod(__Method_install, serviceImpl.install)
          .AddMethod(__Method_instruments_run, serviceImpl.instruments_run)
          .AddMethod(__Method_log, serviceImpl.log)
          .AddMethod(__Method_xctrace_record, serviceImpl.xctrace_record)
          .AddMethod(__Method_accessibility_info, serviceImpl.accessibility_info)
          .AddMethod(__Method_focus, serviceImpl.focus)
          .AddMethod(__Method_hid, serviceImpl.hid)
          .AddMethod(__Method_open_url, serviceImpl.open_url)
          .AddMethod(__Method_set_location, serviceImpl.set_location)
          .AddMethod(__Method_send_notification, serviceImpl.send_notification)
          .AddMethod(__Method_simulate_memory_warning, serviceImpl.simulate_memory_warning)
          .AddMethod(__Method_approve, serviceImpl.approve)
          .AddMethod(__Method_revoke, serviceImpl.revoke)
          .AddMethod(__Method_clear_keychain, serviceImpl.clear_keychain)
          .AddMethod(__Method_contacts_update, serviceImpl.contacts_update)
          .AddMethod(__Method_setting, serviceImpl.setting)
          .AddMethod(__Method_get_setting, serviceImpl.get_setting)
          .AddMethod(__Method_list_settings, serviceImpl.list_settings)
          .AddMethod(__Method_launch, serviceImpl.launch)
          .AddMethod(__Method_list_apps, serviceImpl.list_apps)
          .AddMethod(__Method_terminate, serviceImpl.terminate)
          .AddMethod(__Method_uninstall, serviceImpl.uninstall)
          .AddMethod(__Method_add_media, serviceImpl.add_media)
          .AddMethod(__Method_record, serviceImpl.record)
          .AddMethod(__Method_screenshot, serviceImpl.screenshot)
          .AddMethod(__Method_video_stream, serviceImpl.video_stream)
          .AddMethod(__Method_crash_delete, serviceImpl.crash_delete)
          .AddMethod(__Method_crash_list, serviceImpl.crash_list)
          .AddMethod(__Method_crash_show, serviceImpl.crash_show)
          .AddMethod(__Method_xctest_list_bundles, serviceImpl.xctest_list_bundles)
          .AddMethod(__Method_xctest_list_tests, serviceImpl.xctest_list_tests)
          .AddMethod(__Method_xctest_run, serviceImpl.xctest_run)
          .AddMethod(__Method_ls, serviceImpl.ls)
          .AddMethod(__Method_mkdir, serviceImpl.mkdir)
          .AddMethod(__Method_mv, serviceImpl.mv)
          .AddMethod(__Method_rm, serviceImpl.rm)
          .AddMethod(__Method_pull, serviceImpl.pull)
          .AddMethod(__Method_push, serviceImpl.push)
          .AddMethod(__Method_tail, serviceImpl.tail).Build();
    }

  }
}
#endregion
