#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace BridaVan.Interop.Controller.V1 {

  /// <summary>Holder for reflection information generated from AgentOS/Protos/Controller_V1.proto</summary>
  public static class ControllerV1Reflection {

    #region Descriptor
    /// <summary>File descriptor for AgentOS/Protos/Controller_V1.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Any read of this property first runs the static constructor, so the descriptor is fully
      // built before any caller sees it. It is never null once a caller has it, unless
      // construction threw. In that case every later access fails with the same
      // TypeInitializationException.
      get { return descriptor; }
    }
    /// <summary>
    /// This field is assigned exactly once, in the static constructor, and nothing else in this
    /// class writes to it. The CLR runs a static constructor once per AppDomain under its own lock,
    /// so no extra synchronisation is needed around this field.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

      /// <summary>
      /// This constructor builds the file descriptor for every message, enumeration and service
      /// declared in the schema. The message classes in this namespace read their own descriptors
      /// from here, so nothing in this file can be encoded, decoded or reflected over until this
      /// constructor has finished without error. Any exception thrown here is wrapped in a
      /// TypeInitializationException, and the type stays unusable for the rest of the process.
      /// </summary>
      static ControllerV1Reflection() {
          // The array length must equal the number of chunks assigned below, which is 278, indexes
          // 0 through 277. If an index were left unassigned, its slot would stay null, and
          // string.Concat treats a null element as an empty string. The joined text would then be
          // shorter than intended without any error at this point, and the failure would only show
          // later, when the bytes are decoded or parsed.
          string[] strArr = new string[278];
          // The chunks are pieces of one base64 text, split only to keep each source line short.
          // Only their concatenation in index order is meaningful. A single chunk is not a valid
          // base64 unit on its own, so the chunks must never be reordered, trimmed, re-wrapped or
          // edited individually. Padding characters may appear only at the very end of the joined
          // text, which is why only the last chunk is allowed to end with them. Changing the
          // schema means regenerating the whole array, not patching individual entries.
          strArr[0] = "CiJBZ2VudE9TL1Byb3Rvcy9Db250cm9sbGVyX1YxLnByb3RvEg9Bc2t1aS5B";
          strArr[1] = "UEkuVERLdjEiBgoEVm9pZCIOCgxSZXF1ZXN0X1ZvaWQiDwoNUmVzcG9uc2Vf";
          strArr[2] = "Vm9pZCImCgVTaXplMhINCgV3aWR0aBgBIAEoDRIOCgZoZWlnaHQYAiABKA0i";
          strArr[3] = "HgoGRGVsdGEyEgkKAXgYASABKAUSCQoBeRgCIAEoBSIjCgtDb29yZGluYXRl";
          strArr[4] = "MhIJCgF4GAEgASgFEgkKAXkYAiABKAUiRQoJUmVjdGFuZ2xlEgwKBGxlZnQY";
          strArr[5] = "ASABKAUSCwoDdG9wGAIgASgFEg0KBXJpZ2h0GAMgASgFEg4KBmJvdHRvbRgE";
          strArr[6] = "IAEoBSJ1CgZCaXRtYXASDQoFd2lkdGgYASABKA0SDgoGaGVpZ2h0GAIgASgN";
          strArr[7] = "EhEKCWxpbmVXaWR0aBgDIAEoDRIUCgxiaXRzUGVyUGl4ZWwYBCABKA0SFQoN";
          strArr[8] = "Ynl0ZXNQZXJQaXhlbBgFIAEoDRIMCgRkYXRhGAYgASgMIigKBUNvbG9yEgkK";
          strArr[9] = "AXIYASABKA0SCQoBZxgCIAEoDRIJCgFiGAMgASgNIikKBEdVSUQSEAoIaGln";
          strArr[10] = "aFBhcnQYASABKAQSDwoHbG93UGFydBgCIAEoBCJMCgtTZXNzaW9uSW5mbxIq";
          strArr[11] = "CgtzZXNzaW9uR1VJRBgBIAEoCzIVLkFza3VpLkFQSS5UREt2MS5HVUlEEhEK";
          strArr[12] = "CXNlc3Npb25JRBgCIAEoBCJlCgtDYXB0dXJlQXJlYRIkCgRzaXplGAMgASgL";
          strArr[13] = "MhYuQXNrdWkuQVBJLlRES3YxLlNpemUyEjAKCmNvb3JkaW5hdGUYAiABKAsy";
          strArr[14] = "HC5Bc2t1aS5BUEkuVERLdjEuQ29vcmRpbmF0ZTIigQEKEUNhcHR1cmVQYXJh";
          strArr[15] = "bWV0ZXJzEhYKCWRpc3BsYXlJRBgBIAEoDUgAiAEBEjYKC2NhcHR1cmVBcmVh";
          strArr[16] = "GAIgASgLMhwuQXNrdWkuQVBJLlRES3YxLkNhcHR1cmVBcmVhSAGIAQFCDAoK";
          strArr[17] = "X2Rpc3BsYXlJREIOCgxfY2FwdHVyZUFyZWEiNgoiUG9sbEV2ZW50UGFyYW1l";
          strArr[18] = "dGVyc19BY3Rpb25GaW5pc2hlZBIQCghhY3Rpb25JRBgBIAEoDSJuChNQb2xs";
          strArr[19] = "RXZlbnRQYXJhbWV0ZXJzEk0KDmFjdGlvbkZpbmlzaGVkGAEgASgLMjMuQXNr";
          strArr[20] = "dWkuQVBJLlRES3YxLlBvbGxFdmVudFBhcmFtZXRlcnNfQWN0aW9uRmluaXNo";
          strArr[21] = "ZWRIAEIICgZkYXRhT2YiLQoVQWN0aW9uUGFyYW1ldGVyc19XYWl0EhQKDG1p";
          strArr[22] = "bGxpc2Vjb25kcxgBIAEoDSJXCiJBY3Rpb25QYXJhbWV0ZXJzX01vdXNlQnV0";
          strArr[23] = "dG9uX1ByZXNzEjEKC21vdXNlQnV0dG9uGAEgASgOMhwuQXNrdWkuQVBJLlRE";
          strArr[24] = "S3YxLk1vdXNlQnV0dG9uIlkKJEFjdGlvblBhcmFtZXRlcnNfTW91c2VCdXR0";
          strArr[25] = "b25fUmVsZWFzZRIxCgttb3VzZUJ1dHRvbhgBIAEoDjIcLkFza3VpLkFQSS5U";
          strArr[26] = "REt2MS5Nb3VzZUJ1dHRvbiJwCixBY3Rpb25QYXJhbWV0ZXJzX01vdXNlQnV0";
          strArr[27] = "dG9uX1ByZXNzQW5kUmVsZWFzZRIxCgttb3VzZUJ1dHRvbhgBIAEoDjIcLkFz";
          strArr[28] = "a3VpLkFQSS5UREt2MS5Nb3VzZUJ1dHRvbhINCgVjb3VudBgCIAEoDSLAAQoh";
          strArr[29] = "QWN0aW9uUGFyYW1ldGVyc19Nb3VzZVdoZWVsU2Nyb2xsEj0KCWRpcmVjdGlv";
          strArr[30] = "bhgBIAEoDjIqLkFza3VpLkFQSS5UREt2MS5Nb3VzZVdoZWVsU2Nyb2xsRGly";
          strArr[31] = "ZWN0aW9uEjcKCWRlbHRhVHlwZRgCIAEoDjIkLkFza3VpLkFQSS5UREt2MS5N";
          strArr[32] = "b3VzZVdoZWVsRGVsdGFUeXBlEg0KBWRlbHRhGAMgASgFEhQKDG1pbGxpc2Vj";
          strArr[33] = "b25kcxgEIAEoBSJ4ChpBY3Rpb25QYXJhbWV0ZXJzX01vdXNlTW92ZRIuCghw";
          strArr[34] = "b3NpdGlvbhgBIAEoCzIcLkFza3VpLkFQSS5UREt2MS5Db29yZGluYXRlMhIZ";
          strArr[35] = "CgxtaWxsaXNlY29uZHMYAiABKA1IAIgBAUIPCg1fbWlsbGlzZWNvbmRzInYK";
          strArr[36] = "IEFjdGlvblBhcmFtZXRlcnNfTW91c2VNb3ZlX0RlbHRhEiYKBWRlbHRhGAEg";
          strArr[37] = "ASgLMhcuQXNrdWkuQVBJLlRES3YxLkRlbHRhMhIZCgxtaWxsaXNlY29uZHMY";
          strArr[38] = "AiABKA1IAIgBAUIPCg1fbWlsbGlzZWNvbmRzIk8KIkFjdGlvblBhcmFtZXRl";
          strArr[39] = "cnNfS2V5Ym9hcmRLZXlfUHJlc3MSDwoHa2V5TmFtZRgBIAEoCRIYChBtb2Rp";
          strArr[40] = "ZmllcktleU5hbWVzGAIgAygJIlEKJEFjdGlvblBhcmFtZXRlcnNfS2V5Ym9h";
          strArr[41] = "cmRLZXlfUmVsZWFzZRIPCgdrZXlOYW1lGAEgASgJEhgKEG1vZGlmaWVyS2V5";
          strArr[42] = "TmFtZXMYAiADKAkiWQosQWN0aW9uUGFyYW1ldGVyc19LZXlib2FyZEtleV9Q";
          strArr[43] = "cmVzc0FuZFJlbGVhc2USDwoHa2V5TmFtZRgBIAEoCRIYChBtb2RpZmllcktl";
          strArr[44] = "eU5hbWVzGAIgAygJIlEKI0FjdGlvblBhcmFtZXRlcnNfS2V5Ym9hcmRLZXlz";
          strArr[45] = "X1ByZXNzEhAKCGtleU5hbWVzGAEgAygJEhgKEG1vZGlmaWVyS2V5TmFtZXMY";
          strArr[46] = "AiADKAkiUwolQWN0aW9uUGFyYW1ldGVyc19LZXlib2FyZEtleXNfUmVsZWFz";
          strArr[47] = "ZRIQCghrZXlOYW1lcxgBIAMoCRIYChBtb2RpZmllcktleU5hbWVzGAIgAygJ";
          strArr[48] = "IlsKLUFjdGlvblBhcmFtZXRlcnNfS2V5Ym9hcmRLZXlzX1ByZXNzQW5kUmVs";
          strArr[49] = "ZWFzZRIQCghrZXlOYW1lcxgBIAMoCRIYChBtb2RpZmllcktleU5hbWVzGAIg";
          strArr[50] = "AygJIpkBCiJBY3Rpb25QYXJhbWV0ZXJzX0tleWJvYXJkVHlwZV9UZXh0EgwK";
          strArr[51] = "BHRleHQYASABKAkSOwoQdHlwaW5nU3BlZWRWYWx1ZRgCIAEoDjIhLkFza3Vp";
          strArr[52] = "LkFQSS5UREt2MS5UeXBpbmdTcGVlZFZhbHVlEhgKC3R5cGluZ1NwZWVkGAMg";
          strArr[53] = "ASgNSACIAQFCDgoMX3R5cGluZ1NwZWVkIqABCilBY3Rpb25QYXJhbWV0ZXJz";
          strArr[54] = "X0tleWJvYXJkVHlwZV9Vbmljb2RlVGV4dBIMCgR0ZXh0GAEgASgMEjsKEHR5";
          strArr[55] = "cGluZ1NwZWVkVmFsdWUYAiABKA4yIS5Bc2t1aS5BUEkuVERLdjEuVHlwaW5n";
          strArr[56] = "U3BlZWRWYWx1ZRIYCgt0eXBpbmdTcGVlZBgDIAEoDUgAiAEBQg4KDF90eXBp";
          strArr[57] = "bmdTcGVlZCJsChtBY3Rpb25QYXJhbWV0ZXJzX1J1bkNvbW1hbmQSDwoHY29t";
          strArr[58] = "bWFuZBgBIAEoCRIiChV0aW1lb3V0SW5NaWxsaXNlY29uZHMYAiABKA1IAIgB";
          strArr[59] = "AUIYChZfdGltZW91dEluTWlsbGlzZWNvbmRzIvUKChBBY3Rpb25QYXJhbWV0";
          strArr[60] = "ZXJzEiUKBG5vbmUYASABKAsyFS5Bc2t1aS5BUEkuVERLdjEuVm9pZEgAEjYK";
          strArr[61] = "BHdhaXQYAiABKAsyJi5Bc2t1aS5BUEkuVERLdjEuQWN0aW9uUGFyYW1ldGVy";
          strArr[62] = "c19XYWl0SAASTwoQbW91c2VCdXR0b25QcmVzcxgDIAEoCzIzLkFza3VpLkFQ";
          strArr[63] = "SS5UREt2MS5BY3Rpb25QYXJhbWV0ZXJzX01vdXNlQnV0dG9uX1ByZXNzSAAS";
          strArr[64] = "UwoSbW91c2VCdXR0b25SZWxlYXNlGAQgASgLMjUuQXNrdWkuQVBJLlRES3Yx";
          strArr[65] = "LkFjdGlvblBhcmFtZXRlcnNfTW91c2VCdXR0b25fUmVsZWFzZUgAEmMKGm1v";
          strArr[66] = "dXNlQnV0dG9uUHJlc3NBbmRSZWxlYXNlGAUgASgLMj0uQXNrdWkuQVBJLlRE";
          strArr[67] = "S3YxLkFjdGlvblBhcmFtZXRlcnNfTW91c2VCdXR0b25fUHJlc3NBbmRSZWxl";
          strArr[68] = "YXNlSAASTgoQbW91c2VXaGVlbFNjcm9sbBgGIAEoCzIyLkFza3VpLkFQSS5U";
          strArr[69] = "REt2MS5BY3Rpb25QYXJhbWV0ZXJzX01vdXNlV2hlZWxTY3JvbGxIABJACglt";
          strArr[70] = "b3VzZU1vdmUYByABKAsyKy5Bc2t1aS5BUEkuVERLdjEuQWN0aW9uUGFyYW1l";
          strArr[71] = "dGVyc19Nb3VzZU1vdmVIABJLCg5tb3VzZU1vdmVEZWx0YRgIIAEoCzIxLkFz";
          strArr[72] = "a3VpLkFQSS5UREt2MS5BY3Rpb25QYXJhbWV0ZXJzX01vdXNlTW92ZV9EZWx0";
          strArr[73] = "YUgAEk8KEGtleWJvYXJkS2V5UHJlc3MYCSABKAsyMy5Bc2t1aS5BUEkuVERL";
          strArr[74] = "djEuQWN0aW9uUGFyYW1ldGVyc19LZXlib2FyZEtleV9QcmVzc0gAElMKEmtl";
          strArr[75] = "eWJvYXJkS2V5UmVsZWFzZRgKIAEoCzI1LkFza3VpLkFQSS5UREt2MS5BY3Rp";
          strArr[76] = "b25QYXJhbWV0ZXJzX0tleWJvYXJkS2V5X1JlbGVhc2VIABJjChprZXlib2Fy";
          strArr[77] = "ZEtleVByZXNzQW5kUmVsZWFzZRgLIAEoCzI9LkFza3VpLkFQSS5UREt2MS5B";
          strArr[78] = "Y3Rpb25QYXJhbWV0ZXJzX0tleWJvYXJkS2V5X1ByZXNzQW5kUmVsZWFzZUgA";
          strArr[79] = "ElEKEWtleWJvYXJkS2V5c1ByZXNzGAwgASgLMjQuQXNrdWkuQVBJLlRES3Yx";
          strArr[80] = "LkFjdGlvblBhcmFtZXRlcnNfS2V5Ym9hcmRLZXlzX1ByZXNzSAASVQoTa2V5";
          strArr[81] = "Ym9hcmRLZXlzUmVsZWFzZRgNIAEoCzI2LkFza3VpLkFQSS5UREt2MS5BY3Rp";
          strArr[82] = "b25QYXJhbWV0ZXJzX0tleWJvYXJkS2V5c19SZWxlYXNlSAASZQoba2V5Ym9h";
          strArr[83] = "cmRLZXlzUHJlc3NBbmRSZWxlYXNlGA4gASgLMj4uQXNrdWkuQVBJLlRES3Yx";
          strArr[84] = "LkFjdGlvblBhcmFtZXRlcnNfS2V5Ym9hcmRLZXlzX1ByZXNzQW5kUmVsZWFz";
          strArr[85] = "ZUgAEk8KEGtleWJvYXJkVHlwZVRleHQYDyABKAsyMy5Bc2t1aS5BUEkuVERL";
          strArr[86] = "djEuQWN0aW9uUGFyYW1ldGVyc19LZXlib2FyZFR5cGVfVGV4dEgAEl0KF2tl";
          strArr[87] = "eWJvYXJkVHlwZVVuaWNvZGVUZXh0GBAgASgLMjouQXNrdWkuQVBJLlRES3Yx";
          strArr[88] = "LkFjdGlvblBhcmFtZXRlcnNfS2V5Ym9hcmRUeXBlX1VuaWNvZGVUZXh0SAAS";
          strArr[89] = "QgoKcnVuY29tbWFuZBgRIAEoCzIsLkFza3VpLkFQSS5UREt2MS5BY3Rpb25Q";
          strArr[90] = "YXJhbWV0ZXJzX1J1bkNvbW1hbmRIAEIICgZkYXRhT2YiRwoUUmVxdWVzdF9T";
          strArr[91] = "dGFydFNlc3Npb24SEwoLc2Vzc2lvbkdVSUQYASABKAkSGgoSaW1tZWRpYXRl";
          strArr[92] = "RXhlY3V0aW9uGAIgASgIIkoKFVJlc3BvbnNlX1N0YXJ0U2Vzc2lvbhIxCgtz";
          strArr[93] = "ZXNzaW9uSW5mbxgBIAEoCzIcLkFza3VpLkFQSS5UREt2MS5TZXNzaW9uSW5m";
          strArr[94] = "byJHChJSZXF1ZXN0X0VuZFNlc3Npb24SMQoLc2Vzc2lvbkluZm8YASABKAsy";
          strArr[95] = "HC5Bc2t1aS5BUEkuVERLdjEuU2Vzc2lvbkluZm8iHwoMUmVxdWVzdF9TZW5k";
          strArr[96] = "Eg8KB21lc3NhZ2UYASABKAkidAoMUmVxdWVzdF9Qb2xsEjEKC3Nlc3Npb25J";
          strArr[97] = "bmZvGAEgASgLMhwuQXNrdWkuQVBJLlRES3YxLlNlc3Npb25JbmZvEjEKC3Bv";
          strArr[98] = "bGxFdmVudElEGAIgASgOMhwuQXNrdWkuQVBJLlRES3YxLlBvbGxFdmVudElE";
          strArr[99] = "IksKFlJlcXVlc3RfU3RhcnRFeGVjdXRpb24SMQoLc2Vzc2lvbkluZm8YASAB";
          strArr[100] = "KAsyHC5Bc2t1aS5BUEkuVERLdjEuU2Vzc2lvbkluZm8iSgoVUmVxdWVzdF9T";
          strArr[101] = "dG9wRXhlY3V0aW9uEjEKC3Nlc3Npb25JbmZvGAEgASgLMhwuQXNrdWkuQVBJ";
          strArr[102] = "LlRES3YxLlNlc3Npb25JbmZvIiAKDVJlc3BvbnNlX1NlbmQSDwoHbWVzc2Fn";
          strArr[103] = "ZRgBIAEoCSKFAQoNUmVzcG9uc2VfUG9sbBIxCgtwb2xsRXZlbnRJRBgBIAEo";
          strArr[104] = "DjIcLkFza3VpLkFQSS5UREt2MS5Qb2xsRXZlbnRJRBJBChNwb2xsRXZlbnRQ";
          strArr[105] = "YXJhbWV0ZXJzGAIgASgLMiQuQXNrdWkuQVBJLlRES3YxLlBvbGxFdmVudFBh";
          strArr[106] = "cmFtZXRlcnMiwgEKGVJlcXVlc3RfUnVuUmVjb3JkZWRBY3Rpb24SMQoLc2Vz";
          strArr[107] = "c2lvbkluZm8YASABKAsyHC5Bc2t1aS5BUEkuVERLdjEuU2Vzc2lvbkluZm8S";
          strArr[108] = "NQoNYWN0aW9uQ2xhc3NJRBgCIAEoDjIeLkFza3VpLkFQSS5UREt2MS5BY3Rp";
          strArr[109] = "b25DbGFzc0lEEjsKEGFjdGlvblBhcmFtZXRlcnMYAyABKAsyIS5Bc2t1aS5B";
          strArr[110] = "UEkuVERLdjEuQWN0aW9uUGFyYW1ldGVycyJMChpSZXNwb25zZV9SdW5SZWNv";
          strArr[111] = "cmRlZEFjdGlvbhIQCghhY3Rpb25JRBgBIAEoDRIcChRyZXF1aXJlZE1pbGxp";
          strArr[112] = "c2Vjb25kcxgCIAEoDSLGAQodUmVxdWVzdF9TY2hlZHVsZUJhdGNoZWRBY3Rp";
          strArr[113] = "b24SMQoLc2Vzc2lvbkluZm8YASABKAsyHC5Bc2t1aS5BUEkuVERLdjEuU2Vz";
          strArr[114] = "c2lvbkluZm8SNQoNYWN0aW9uQ2xhc3NJRBgCIAEoDjIeLkFza3VpLkFQSS5U";
          strArr[115] = "REt2MS5BY3Rpb25DbGFzc0lEEjsKEGFjdGlvblBhcmFtZXRlcnMYAyABKAsy";
          strArr[116] = "IS5Bc2t1aS5BUEkuVERLdjEuQWN0aW9uUGFyYW1ldGVycyIyCh5SZXNwb25z";
          strArr[117] = "ZV9TY2hlZHVsZUJhdGNoZWRBY3Rpb24SEAoIYWN0aW9uSUQYASABKA0iSwoW";
          strArr[118] = "UmVxdWVzdF9HZXRBY3Rpb25Db3VudBIxCgtzZXNzaW9uSW5mbxgBIAEoCzIc";
          strArr[119] = "LkFza3VpLkFQSS5UREt2MS5TZXNzaW9uSW5mbyIuChdSZXNwb25zZV9HZXRB";
          strArr[120] = "Y3Rpb25Db3VudBITCgthY3Rpb25Db3VudBgBIAEoDSJbChFSZXF1ZXN0X0dl";
          strArr[121] = "dEFjdGlvbhIxCgtzZXNzaW9uSW5mbxgBIAEoCzIcLkFza3VpLkFQSS5UREt2";
          strArr[122] = "MS5TZXNzaW9uSW5mbxITCgthY3Rpb25JbmRleBgCIAEoDSKaAQoSUmVzcG9u";
          strArr[123] = "c2VfR2V0QWN0aW9uEhAKCGFjdGlvbklEGAEgASgNEjUKDWFjdGlvbkNsYXNz";
          strArr[124] = "SUQYAiABKA4yHi5Bc2t1aS5BUEkuVERLdjEuQWN0aW9uQ2xhc3NJRBI7ChBh";
          strArr[125] = "Y3Rpb25QYXJhbWV0ZXJzGAMgASgLMiEuQXNrdWkuQVBJLlRES3YxLkFjdGlv";
          strArr[126] = "blBhcmFtZXRlcnMiWwoUUmVxdWVzdF9SZW1vdmVBY3Rpb24SMQoLc2Vzc2lv";
          strArr[127] = "bkluZm8YASABKAsyHC5Bc2t1aS5BUEkuVERLdjEuU2Vzc2lvbkluZm8SEAoI";
          strArr[128] = "YWN0aW9uSUQYAiABKA0iTQoYUmVxdWVzdF9SZW1vdmVBbGxBY3Rpb25zEjEK";
          strArr[129] = "C3Nlc3Npb25JbmZvGAEgASgLMhwuQXNrdWkuQVBJLlRES3YxLlNlc3Npb25J";
          strArr[130] = "bmZvIkoKFVJlcXVlc3RfU3RhcnRCYXRjaFJ1bhIxCgtzZXNzaW9uSW5mbxgB";
          strArr[131] = "IAEoCzIcLkFza3VpLkFQSS5UREt2MS5TZXNzaW9uSW5mbyJJChRSZXF1ZXN0";
          strArr[132] = "X1N0b3BCYXRjaFJ1bhIxCgtzZXNzaW9uSW5mbxgBIAEoCzIcLkFza3VpLkFQ";
          strArr[133] = "SS5UREt2MS5TZXNzaW9uSW5mbyKkAQoVUmVxdWVzdF9DYXB0dXJlU2NyZWVu";
          strArr[134] = "EjEKC3Nlc3Npb25JbmZvGAEgASgLMhwuQXNrdWkuQVBJLlRES3YxLlNlc3Np";
          strArr[135] = "b25JbmZvEkIKEWNhcHR1cmVQYXJhbWV0ZXJzGAIgASgLMiIuQXNrdWkuQVBJ";
          strArr[136] = "LlRES3YxLkNhcHR1cmVQYXJhbWV0ZXJzSACIAQFCFAoSX2NhcHR1cmVQYXJh";
          strArr[137] = "bWV0ZXJzIkEKFlJlc3BvbnNlX0NhcHR1cmVTY3JlZW4SJwoGYml0bWFwGAEg";
          strArr[138] = "ASgLMhcuQXNrdWkuQVBJLlRES3YxLkJpdG1hcCJPCiRSZXNwb25zZV9HZXRD";
          strArr[139] = "b250aW51b3VzQ2FwdHVyZWRTY3JlZW4SJwoGYml0bWFwGAEgASgLMhcuQXNr";
          strArr[140] = "dWkuQVBJLlRES3YxLkJpdG1hcCLeAQocUmV1cWVzdF9TZXRUZXN0Q29uZmln";
          strArr[141] = "dXJhdGlvbhIxCgtzZXNzaW9uSW5mbxgBIAEoCzIcLkFza3VpLkFQSS5UREt2";
          strArr[142] = "MS5TZXNzaW9uSW5mbxJEChhkZWZhdWx0Q2FwdHVyZVBhcmFtZXRlcnMYAiAB";
          strArr[143] = "KAsyIi5Bc2t1aS5BUEkuVERLdjEuQ2FwdHVyZVBhcmFtZXRlcnMSIAoYbW91";
          strArr[144] = "c2VEZWxheUluTWlsbGlzZWNvbmRzGAMgASgNEiMKG2tleWJvYXJkRGVsYXlJ";
          strArr[145] = "bk1pbGxpc2Vjb25kcxgEIAEoDSJnChVSZXF1ZXN0X1NldE1vdXNlRGVsYXkS";
          strArr[146] = "MQoLc2Vzc2lvbkluZm8YASABKAsyHC5Bc2t1aS5BUEkuVERLdjEuU2Vzc2lv";
          strArr[147] = "bkluZm8SGwoTZGVsYXlJbk1pbGxpc2Vjb25kcxgCIAEoDSJqChhSZXF1ZXN0";
          strArr[148] = "X1NldEtleWJvYXJkRGVsYXkSMQoLc2Vzc2lvbkluZm8YASABKAsyHC5Bc2t1";
          strArr[149] = "aS5BUEkuVERLdjEuU2Vzc2lvbkluZm8SGwoTZGVsYXlJbk1pbGxpc2Vjb25k";
          strArr[150] = "cxgCIAEoDSKfAQoSRGlzcGxheUluZm9ybWF0aW9uEhEKCWRpc3BsYXlJRBgB";
          strArr[151] = "IAEoDRIMCgRuYW1lGAIgASgJEiwKDHNpemVJblBpeGVscxgDIAEoCzIWLkFz";
          strArr[152] = "a3VpLkFQSS5UREt2MS5TaXplMhI6ChZ2aXJ0dWFsU2NyZWVuUmVjdGFuZ2xl";
          strArr[153] = "GAQgASgLMhouQXNrdWkuQVBJLlRES3YxLlJlY3RhbmdsZSKTAQoeUmVzcG9u";
          strArr[154] = "c2VfR2V0RGlzcGxheUluZm9ybWF0aW9uEjUKCGRpc3BsYXlzGAEgAygLMiMu";
          strArr[155] = "QXNrdWkuQVBJLlRES3YxLkRpc3BsYXlJbmZvcm1hdGlvbhI6ChZ2aXJ0dWFs";
          strArr[156] = "U2NyZWVuUmVjdGFuZ2xlGAIgASgLMhouQXNrdWkuQVBJLlRES3YxLlJlY3Rh";
          strArr[157] = "bmdsZSIxChlSZXNwb25zZV9HZXRNb3VzZVBvc2l0aW9uEgkKAXgYASABKAUS";
          strArr[158] = "CQoBeRgCIAEoBSIoChNQcm9jZXNzSW5mb0V4dGVuZGVkEhEKCWhhc1dpbmRv";
          strArr[159] = "dxgBIAEoCCJ5CgtQcm9jZXNzSW5mbxIKCgJJRBgBIAEoBBIMCgRuYW1lGAIg";
          strArr[160] = "ASgJEj8KDGV4dGVuZGVkSW5mbxgDIAEoCzIkLkFza3VpLkFQSS5UREt2MS5Q";
          strArr[161] = "cm9jZXNzSW5mb0V4dGVuZGVkSACIAQFCDwoNX2V4dGVuZGVkSW5mbyIxChZS";
          strArr[162] = "ZXF1ZXN0X0dldFByb2Nlc3NMaXN0EhcKD2dldEV4dGVuZGVkSW5mbxgBIAEo";
          strArr[163] = "CCJKChdSZXNwb25zZV9HZXRQcm9jZXNzTGlzdBIvCglwcm9jZXNzZXMYASAD";
          strArr[164] = "KAsyHC5Bc2t1aS5BUEkuVERLdjEuUHJvY2Vzc0luZm8iKgoVUmVxdWVzdF9H";
          strArr[165] = "ZXRXaW5kb3dMaXN0EhEKCXByb2Nlc3NJRBgBIAEoBCImCgpXaW5kb3dJbmZv";
          strArr[166] = "EgoKAklEGAEgASgEEgwKBG5hbWUYAiABKAkiRgoWUmVzcG9uc2VfR2V0V2lu";
          strArr[167] = "ZG93TGlzdBIsCgd3aW5kb3dzGAEgAygLMhsuQXNrdWkuQVBJLlRES3YxLldp";
          strArr[168] = "bmRvd0luZm8iLQoYUmVxdWVzdF9TZXRBY3RpdmVEaXNwbGF5EhEKCWRpc3Bs";
          strArr[169] = "YXlJRBgBIAEoDSI+ChdSZXF1ZXN0X1NldEFjdGl2ZVdpbmRvdxIRCglwcm9j";
          strArr[170] = "ZXNzSUQYASABKAQSEAoId2luZG93SUQYAiABKAQicQoQQXV0b21hdGlvblRh";
          strArr[171] = "cmdldBIKCgJJRBgBIAEoBBIzCgR0eXBlGAIgASgOMiUuQXNrdWkuQVBJLlRE";
          strArr[172] = "S3YxLkF1dG9tYXRpb25UYXJnZXRUeXBlEgwKBG5hbWUYAyABKAkSDgoGYWN0";
          strArr[173] = "aXZlGAQgASgIIlYKIFJlc3BvbnNlX0dldEF1dG9tYXRpb25UYXJnZXRMaXN0";
          strArr[174] = "EjIKB3RhcmdldHMYASADKAsyIS5Bc2t1aS5BUEkuVERLdjEuQXV0b21hdGlv";
          strArr[175] = "blRhcmdldCIvCiFSZXF1ZXN0X1NldEFjdGl2ZUF1dG9tYXRpb25UYXJnZXQS";
          strArr[176] = "CgoCSUQYASABKAQiUQoQUmVxdWVzdF9HZXRDb2xvchIJCgF4GAEgASgFEgkK";
          strArr[177] = "AXkYAiABKAUSJwoGYml0bWFwGAMgASgLMhcuQXNrdWkuQVBJLlRES3YxLkJp";
          strArr[178] = "dG1hcCI6ChFSZXNwb25zZV9HZXRDb2xvchIlCgVjb2xvchgBIAEoCzIWLkFz";
          strArr[179] = "a3VpLkFQSS5UREt2MS5Db2xvciItChVSZXF1ZXN0X0dldFBpeGVsQ29sb3IS";
          strArr[180] = "CQoBeBgBIAEoBRIJCgF5GAIgASgFIj8KFlJlc3BvbnNlX0dldFBpeGVsQ29s";
          strArr[181] = "b3ISJQoFY29sb3IYASABKAsyFi5Bc2t1aS5BUEkuVERLdjEuQ29sb3IibgoX";
          strArr[182] = "UmVxdWVzdF9TZXREaXNwbGF5TGFiZWwSMQoLc2Vzc2lvbkluZm8YASABKAsy";
          strArr[183] = "HC5Bc2t1aS5BUEkuVERLdjEuU2Vzc2lvbkluZm8SEQoJZGlzcGxheUlEGAIg";
          strArr[184] = "ASgNEg0KBWxhYmVsGAMgASgJKk4KC1BvbGxFdmVudElEEhkKFVBvbGxFdmVu";
          strArr[185] = "dElEX1VuZGVmaW5lZBAAEh4KGlBvbGxFdmVudElEX0FjdGlvbkZpbmlzaGVk";
          strArr[186] = "EAIiBAgBEAEqbQoLTW91c2VCdXR0b24SGQoVTW91c2VCdXR0b25fVW5kZWZp";
          strArr[187] = "bmVkEAASFAoQTW91c2VCdXR0b25fTGVmdBABEhUKEU1vdXNlQnV0dG9uX1Jp";
          strArr[188] = "Z2h0EAISFgoSTW91c2VCdXR0b25fTWlkZGxlEAMqiwUKDUFjdGlvbkNsYXNz";
          strArr[189] = "SUQSGwoXQWN0aW9uQ2xhc3NJRF9VbmRlZmluZWQQABIWChJBY3Rpb25DbGFz";
          strArr[190] = "c0lEX1dhaXQQARIjCh9BY3Rpb25DbGFzc0lEX01vdXNlQnV0dG9uX1ByZXNz";
          strArr[191] = "EAgSJQohQWN0aW9uQ2xhc3NJRF9Nb3VzZUJ1dHRvbl9SZWxlYXNlEAkSLQop";
          strArr[192] = "QWN0aW9uQ2xhc3NJRF9Nb3VzZUJ1dHRvbl9QcmVzc0FuZFJlbGVhc2UQChIi";
          strArr[193] = "Ch5BY3Rpb25DbGFzc0lEX01vdXNlV2hlZWxTY3JvbGwQCxIbChdBY3Rpb25D";
          strArr[194] = "bGFzc0lEX01vdXNlTW92ZRAMEiEKHUFjdGlvbkNsYXNzSURfTW91c2VNb3Zl";
          strArr[195] = "X0RlbHRhEA0SIwofQWN0aW9uQ2xhc3NJRF9LZXlib2FyZEtleV9QcmVzcxAO";
          strArr[196] = "EiUKIUFjdGlvbkNsYXNzSURfS2V5Ym9hcmRLZXlfUmVsZWFzZRAPEi0KKUFj";
          strArr[197] = "dGlvbkNsYXNzSURfS2V5Ym9hcmRLZXlfUHJlc3NBbmRSZWxlYXNlEBASJAog";
          strArr[198] = "QWN0aW9uQ2xhc3NJRF9LZXlib2FyZEtleXNfUHJlc3MQERImCiJBY3Rpb25D";
          strArr[199] = "bGFzc0lEX0tleWJvYXJkS2V5c19SZWxlYXNlEBISLgoqQWN0aW9uQ2xhc3NJ";
          strArr[200] = "RF9LZXlib2FyZEtleXNfUHJlc3NBbmRSZWxlYXNlEBMSIwofQWN0aW9uQ2xh";
          strArr[201] = "c3NJRF9LZXlib2FyZFR5cGVfVGV4dBAUEioKJkFjdGlvbkNsYXNzSURfS2V5";
          strArr[202] = "Ym9hcmRUeXBlX1VuaWNvZGVUZXh0EBUSHAoYQWN0aW9uQ2xhc3NJRF9SdW5D";
          strArr[203] = "b21tYW5kEBYqaQoTTW91c2VXaGVlbERlbHRhVHlwZRIdChlNb3VzZVdoZWVs";
          strArr[204] = "RGVsdGFfVW5kZWZpbmVkEAASFwoTTW91c2VXaGVlbERlbHRhX1JhdxABEhoK";
          strArr[205] = "Fk1vdXNlV2hlZWxEZWx0YV9EZXRlbnQQAiqWAQoZTW91c2VXaGVlbFNjcm9s";
          strArr[206] = "bERpcmVjdGlvbhInCiNNb3VzZVdoZWVsU2Nyb2xsRGlyZWN0aW9uX1VuZGVm";
          strArr[207] = "aW5lZBAAEiYKIk1vdXNlV2hlZWxTY3JvbGxEaXJlY3Rpb25fVmVydGljYWwQ";
          strArr[208] = "ARIoCiRNb3VzZVdoZWVsU2Nyb2xsRGlyZWN0aW9uX0hvcml6b250YWwQAip6";
          strArr[209] = "ChBUeXBpbmdTcGVlZFZhbHVlEh4KGlR5cGluZ1NwZWVkVmFsdWVfVW5kZWZp";
          strArr[210] = "bmVkEAASKAokVHlwaW5nU3BlZWRWYWx1ZV9DaGFyYWN0ZXJzUGVyU2Vjb25k";
          strArr[211] = "EAESHAoYVHlwaW5nU3BlZWRWYWx1ZV9TZWNvbmRzEAIqcwoUQXV0b21hdGlv";
          strArr[212] = "blRhcmdldFR5cGUSGgoWQXV0b21hdGlvblRhcmdldF9Mb2NhbBAAEh8KG0F1";
          strArr[213] = "dG9tYXRpb25UYXJnZXRfQmFja2dyb3VuZBABEh4KGkF1dG9tYXRpb25UYXJn";
          strArr[214] = "ZXRfQ29tcGFuaW9uEAIyghYKDUNvbnRyb2xsZXJBUEkSXwoMU3RhcnRTZXNz";
          strArr[215] = "aW9uEiUuQXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfU3RhcnRTZXNzaW9uGiYu";
          strArr[216] = "QXNrdWkuQVBJLlRES3YxLlJlc3BvbnNlX1N0YXJ0U2Vzc2lvbiIAElMKCkVu";
          strArr[217] = "ZFNlc3Npb24SIy5Bc2t1aS5BUEkuVERLdjEuUmVxdWVzdF9FbmRTZXNzaW9u";
          strArr[218] = "Gh4uQXNrdWkuQVBJLlRES3YxLlJlc3BvbnNlX1ZvaWQiABJHCgRTZW5kEh0u";
          strArr[219] = "QXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfU2VuZBoeLkFza3VpLkFQSS5UREt2";
          strArr[220] = "MS5SZXNwb25zZV9TZW5kIgASRwoEUG9sbBIdLkFza3VpLkFQSS5UREt2MS5S";
          strArr[221] = "ZXF1ZXN0X1BvbGwaHi5Bc2t1aS5BUEkuVERLdjEuUmVzcG9uc2VfUG9sbCIA";
          strArr[222] = "ElsKDlN0YXJ0RXhlY3V0aW9uEicuQXNrdWkuQVBJLlRES3YxLlJlcXVlc3Rf";
          strArr[223] = "U3RhcnRFeGVjdXRpb24aHi5Bc2t1aS5BUEkuVERLdjEuUmVzcG9uc2VfVm9p";
          strArr[224] = "ZCIAElkKDVN0b3BFeGVjdXRpb24SJi5Bc2t1aS5BUEkuVERLdjEuUmVxdWVz";
          strArr[225] = "dF9TdG9wRXhlY3V0aW9uGh4uQXNrdWkuQVBJLlRES3YxLlJlc3BvbnNlX1Zv";
          strArr[226] = "aWQiABJuChFSdW5SZWNvcmRlZEFjdGlvbhIqLkFza3VpLkFQSS5UREt2MS5S";
          strArr[227] = "ZXF1ZXN0X1J1blJlY29yZGVkQWN0aW9uGisuQXNrdWkuQVBJLlRES3YxLlJl";
          strArr[228] = "c3BvbnNlX1J1blJlY29yZGVkQWN0aW9uIgASegoVU2NoZWR1bGVCYXRjaGVk";
          strArr[229] = "QWN0aW9uEi4uQXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfU2NoZWR1bGVCYXRj";
          strArr[230] = "aGVkQWN0aW9uGi8uQXNrdWkuQVBJLlRES3YxLlJlc3BvbnNlX1NjaGVkdWxl";
          strArr[231] = "QmF0Y2hlZEFjdGlvbiIAElkKDVN0YXJ0QmF0Y2hSdW4SJi5Bc2t1aS5BUEku";
          strArr[232] = "VERLdjEuUmVxdWVzdF9TdGFydEJhdGNoUnVuGh4uQXNrdWkuQVBJLlRES3Yx";
          strArr[233] = "LlJlc3BvbnNlX1ZvaWQiABJXCgxTdG9wQmF0Y2hSdW4SJS5Bc2t1aS5BUEku";
          strArr[234] = "VERLdjEuUmVxdWVzdF9TdG9wQmF0Y2hSdW4aHi5Bc2t1aS5BUEkuVERLdjEu";
          strArr[235] = "UmVzcG9uc2VfVm9pZCIAEmUKDkdldEFjdGlvbkNvdW50EicuQXNrdWkuQVBJ";
          strArr[236] = "LlRES3YxLlJlcXVlc3RfR2V0QWN0aW9uQ291bnQaKC5Bc2t1aS5BUEkuVERL";
          strArr[237] = "djEuUmVzcG9uc2VfR2V0QWN0aW9uQ291bnQiABJWCglHZXRBY3Rpb24SIi5B";
          strArr[238] = "c2t1aS5BUEkuVERLdjEuUmVxdWVzdF9HZXRBY3Rpb24aIy5Bc2t1aS5BUEku";
          strArr[239] = "VERLdjEuUmVzcG9uc2VfR2V0QWN0aW9uIgASVwoMUmVtb3ZlQWN0aW9uEiUu";
          strArr[240] = "QXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfUmVtb3ZlQWN0aW9uGh4uQXNrdWku";
          strArr[241] = "QVBJLlRES3YxLlJlc3BvbnNlX1ZvaWQiABJfChBSZW1vdmVBbGxBY3Rpb25z";
          strArr[242] = "EikuQXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfUmVtb3ZlQWxsQWN0aW9ucxoe";
          strArr[243] = "LkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9Wb2lkIgASYgoNQ2FwdHVyZVNj";
          strArr[244] = "cmVlbhImLkFza3VpLkFQSS5UREt2MS5SZXF1ZXN0X0NhcHR1cmVTY3JlZW4a";
          strArr[245] = "Jy5Bc2t1aS5BUEkuVERLdjEuUmVzcG9uc2VfQ2FwdHVyZVNjcmVlbiIAEmcK";
          strArr[246] = "FFNldFRlc3RDb25maWd1cmF0aW9uEi0uQXNrdWkuQVBJLlRES3YxLlJldXFl";
          strArr[247] = "c3RfU2V0VGVzdENvbmZpZ3VyYXRpb24aHi5Bc2t1aS5BUEkuVERLdjEuUmVz";
          strArr[248] = "cG9uc2VfVm9pZCIAElkKDVNldE1vdXNlRGVsYXkSJi5Bc2t1aS5BUEkuVERL";
          strArr[249] = "djEuUmVxdWVzdF9TZXRNb3VzZURlbGF5Gh4uQXNrdWkuQVBJLlRES3YxLlJl";
          strArr[250] = "c3BvbnNlX1ZvaWQiABJfChBTZXRLZXlib2FyZERlbGF5EikuQXNrdWkuQVBJ";
          strArr[251] = "LlRES3YxLlJlcXVlc3RfU2V0S2V5Ym9hcmREZWxheRoeLkFza3VpLkFQSS5U";
          strArr[252] = "REt2MS5SZXNwb25zZV9Wb2lkIgASaQoVR2V0RGlzcGxheUluZm9ybWF0aW9u";
          strArr[253] = "Eh0uQXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfVm9pZBovLkFza3VpLkFQSS5U";
          strArr[254] = "REt2MS5SZXNwb25zZV9HZXREaXNwbGF5SW5mb3JtYXRpb24iABJfChBHZXRN";
          strArr[255] = "b3VzZVBvc2l0aW9uEh0uQXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfVm9pZBoq";
          strArr[256] = "LkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9HZXRNb3VzZVBvc2l0aW9uIgAS";
          strArr[257] = "ZQoOR2V0UHJvY2Vzc0xpc3QSJy5Bc2t1aS5BUEkuVERLdjEuUmVxdWVzdF9H";
          strArr[258] = "ZXRQcm9jZXNzTGlzdBooLkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9HZXRQ";
          strArr[259] = "cm9jZXNzTGlzdCIAEmIKDUdldFdpbmRvd0xpc3QSJi5Bc2t1aS5BUEkuVERL";
          strArr[260] = "djEuUmVxdWVzdF9HZXRXaW5kb3dMaXN0GicuQXNrdWkuQVBJLlRES3YxLlJl";
          strArr[261] = "c3BvbnNlX0dldFdpbmRvd0xpc3QiABJtChdHZXRBdXRvbWF0aW9uVGFyZ2V0";
          strArr[262] = "TGlzdBIdLkFza3VpLkFQSS5UREt2MS5SZXF1ZXN0X1ZvaWQaMS5Bc2t1aS5B";
          strArr[263] = "UEkuVERLdjEuUmVzcG9uc2VfR2V0QXV0b21hdGlvblRhcmdldExpc3QiABJf";
          strArr[264] = "ChBTZXRBY3RpdmVEaXNwbGF5EikuQXNrdWkuQVBJLlRES3YxLlJlcXVlc3Rf";
          strArr[265] = "U2V0QWN0aXZlRGlzcGxheRoeLkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9W";
          strArr[266] = "b2lkIgASXQoPU2V0QWN0aXZlV2luZG93EiguQXNrdWkuQVBJLlRES3YxLlJl";
          strArr[267] = "cXVlc3RfU2V0QWN0aXZlV2luZG93Gh4uQXNrdWkuQVBJLlRES3YxLlJlc3Bv";
          strArr[268] = "bnNlX1ZvaWQiABJxChlTZXRBY3RpdmVBdXRvbWF0aW9uVGFyZ2V0EjIuQXNr";
          strArr[269] = "dWkuQVBJLlRES3YxLlJlcXVlc3RfU2V0QWN0aXZlQXV0b21hdGlvblRhcmdl";
          strArr[270] = "dBoeLkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9Wb2lkIgASUwoIR2V0Q29s";
          strArr[271] = "b3ISIS5Bc2t1aS5BUEkuVERLdjEuUmVxdWVzdF9HZXRDb2xvchoiLkFza3Vp";
          strArr[272] = "LkFQSS5UREt2MS5SZXNwb25zZV9HZXRDb2xvciIAEmIKDUdldFBpeGVsQ29s";
          strArr[273] = "b3ISJi5Bc2t1aS5BUEkuVERLdjEuUmVxdWVzdF9HZXRQaXhlbENvbG9yGicu";
          strArr[274] = "QXNrdWkuQVBJLlRES3YxLlJlc3BvbnNlX0dldFBpeGVsQ29sb3IiABJdCg9T";
          strArr[275] = "ZXREaXNwbGF5TGFiZWwSKC5Bc2t1aS5BUEkuVERLdjEuUmVxdWVzdF9TZXRE";
          strArr[276] = "aXNwbGF5TGFiZWwaHi5Bc2t1aS5BUEkuVERLdjEuUmVzcG9uc2VfVm9pZCIA";
          strArr[277] = "Qh6qAhtBc2tVSS5JbnRlcm9wLkNvbnRyb2xsZXIuVjFiBnByb3RvMw==";
          // The steps run in a fixed order. First the chunks are concatenated into one string,
          // then Convert.FromBase64String turns that string into the serialized descriptor bytes,
          // and finally FromGeneratedCode parses those bytes and cross-links them with the CLR
          // types listed below. A malformed joined string makes FromBase64String throw a
          // FormatException before any parsing happens.
          descriptor = pbr::FileDescriptor.FromGeneratedCode(global::System.Convert.FromBase64String(string.Concat(strArr)),
              new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::BridaVan.Interop.Controller.V1.PollEventID), typeof(global::BridaVan.Interop.Controller.V1.MouseButton), typeof(global::BridaVan.Interop.Controller.V1.ActionClassID), typeof(global::BridaVan.Interop.Controller.V1.MouseWheelDeltaType), typeof(global::BridaVan.Interop.Controller.V1.MouseWheelScrollDirection), typeof(global::BridaVan.Interop.Controller.V1.TypingSpeedValue), typeof(global::BridaVan.Interop.Controller.V1.AutomationTargetType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Void), global::BridaVan.Interop.Controller.V1.Void.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_Void), global::BridaVan.Interop.Controller.V1.Request_Void.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_Void), global::BridaVan.Interop.Controller.V1.Response_Void.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Size2), global::BridaVan.Interop.Controller.V1.Size2.Parser, new[]{ "Width", "Height" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Delta2), global::BridaVan.Interop.Controller.V1.Delta2.Parser, new[]{ "X", "Y" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Coordinate2), global::BridaVan.Interop.Controller.V1.Coordinate2.Parser, new[]{ "X", "Y" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Rectangle), global::BridaVan.Interop.Controller.V1.Rectangle.Parser, new[]{ "Left", "Top", "Right", "Bottom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Bitmap), global::BridaVan.Interop.Controller.V1.Bitmap.Parser, new[]{ "Width", "Height", "LineWidth", "BitsPerPixel", "BytesPerPixel", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Color), global::BridaVan.Interop.Controller.V1.Color.Parser, new[]{ "R", "G", "B" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.GUID), global::BridaVan.Interop.Controller.V1.GUID.Parser, new[]{ "HighPart", "LowPart" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.SessionInfo), global::BridaVan.Interop.Controller.V1.SessionInfo.Parser, new[]{ "SessionGUID", "SessionID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.CaptureArea), global::BridaVan.Interop.Controller.V1.CaptureArea.Parser, new[]{ "Size", "Coordinate" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.CaptureParameters), global::BridaVan.Interop.Controller.V1.CaptureParameters.Parser, new[]{ "DisplayID", "CaptureArea" }, new[]{ "DisplayID", "CaptureArea" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.PollEventParameters_ActionFinished), global::BridaVan.Interop.Controller.V1.PollEventParameters_ActionFinished.Parser, new[]{ "ActionID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.PollEventParameters), global::BridaVan.Interop.Controller.V1.PollEventParameters.Parser, new[]{ "ActionFinished" }, new[]{ "DataOf" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_Wait), global::BridaVan.Interop.Controller.V1.ActionParameters_Wait.Parser, new[]{ "Milliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_MouseButton_Press), global::BridaVan.Interop.Controller.V1.ActionParameters_MouseButton_Press.Parser, new[]{ "MouseButton" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_MouseButton_Release), global::BridaVan.Interop.Controller.V1.ActionParameters_MouseButton_Release.Parser, new[]{ "MouseButton" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_MouseButton_PressAndRelease), global::BridaVan.Interop.Controller.V1.ActionParameters_MouseButton_PressAndRelease.Parser, new[]{ "MouseButton", "Count" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_MouseWheelScroll), global::BridaVan.Interop.Controller.V1.ActionParameters_MouseWheelScroll.Parser, new[]{ "Direction", "DeltaType", "Delta", "Milliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_MouseMove), global::BridaVan.Interop.Controller.V1.ActionParameters_MouseMove.Parser, new[]{ "Position", "Milliseconds" }, new[]{ "Milliseconds" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_MouseMove_Delta), global::BridaVan.Interop.Controller.V1.ActionParameters_MouseMove_Delta.Parser, new[]{ "Delta", "Milliseconds" }, new[]{ "Milliseconds" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKey_Press), global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKey_Press.Parser, new[]{ "KeyName", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKey_Release), global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKey_Release.Parser, new[]{ "KeyName", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKey_PressAndRelease), global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKey_PressAndRelease.Parser, new[]{ "KeyName", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKeys_Press), global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKeys_Press.Parser, new[]{ "KeyNames", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKeys_Release), global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKeys_Release.Parser, new[]{ "KeyNames", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKeys_PressAndRelease), global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardKeys_PressAndRelease.Parser, new[]{ "KeyNames", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardType_Text), global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardType_Text.Parser, new[]{ "Text", "TypingSpeedValue", "TypingSpeed" }, new[]{ "TypingSpeed" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardType_UnicodeText), global::BridaVan.Interop.Controller.V1.ActionParameters_KeyboardType_UnicodeText.Parser, new[]{ "Text", "TypingSpeedValue", "TypingSpeed" }, new[]{ "TypingSpeed" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters_RunCommand), global::BridaVan.Interop.Controller.V1.ActionParameters_RunCommand.Parser, new[]{ "Command", "TimeoutInMilliseconds" }, new[]{ "TimeoutInMilliseconds" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ActionParameters), global::BridaVan.Interop.Controller.V1.ActionParameters.Parser, new[]{ "None", "Wait", "MouseButtonPress", "MouseButtonRelease", "MouseButtonPressAndRelease", "MouseWheelScroll", "MouseMove", "MouseMoveDelta", "KeyboardKeyPress", "KeyboardKeyRelease", "KeyboardKeyPressAndRelease", "KeyboardKeysPress", "KeyboardKeysRelease", "KeyboardKeysPressAndRelease", "KeyboardTypeText", "KeyboardTypeUnicodeText", "Runcommand" }, new[]{ "DataOf" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_StartSession), global::BridaVan.Interop.Controller.V1.Request_StartSession.Parser, new[]{ "SessionGUID", "ImmediateExecution" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_StartSession), global::BridaVan.Interop.Controller.V1.Response_StartSession.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_EndSession), global::BridaVan.Interop.Controller.V1.Request_EndSession.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_Send), global::BridaVan.Interop.Controller.V1.Request_Send.Parser, new[]{ "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_Poll), global::BridaVan.Interop.Controller.V1.Request_Poll.Parser, new[]{ "SessionInfo", "PollEventID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_StartExecution), global::BridaVan.Interop.Controller.V1.Request_StartExecution.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_StopExecution), global::BridaVan.Interop.Controller.V1.Request_StopExecution.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_Send), global::BridaVan.Interop.Controller.V1.Response_Send.Parser, new[]{ "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_Poll), global::BridaVan.Interop.Controller.V1.Response_Poll.Parser, new[]{ "PollEventID", "PollEventParameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_RunRecordedAction), global::BridaVan.Interop.Controller.V1.Request_RunRecordedAction.Parser, new[]{ "SessionInfo", "ActionClassID", "ActionParameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_RunRecordedAction), global::BridaVan.Interop.Controller.V1.Response_RunRecordedAction.Parser, new[]{ "ActionID", "RequiredMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_ScheduleBatchedAction), global::BridaVan.Interop.Controller.V1.Request_ScheduleBatchedAction.Parser, new[]{ "SessionInfo", "ActionClassID", "ActionParameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_ScheduleBatchedAction), global::BridaVan.Interop.Controller.V1.Response_ScheduleBatchedAction.Parser, new[]{ "ActionID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_GetActionCount), global::BridaVan.Interop.Controller.V1.Request_GetActionCount.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetActionCount), global::BridaVan.Interop.Controller.V1.Response_GetActionCount.Parser, new[]{ "ActionCount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_GetAction), global::BridaVan.Interop.Controller.V1.Request_GetAction.Parser, new[]{ "SessionInfo", "ActionIndex" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetAction), global::BridaVan.Interop.Controller.V1.Response_GetAction.Parser, new[]{ "ActionID", "ActionClassID", "ActionParameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_RemoveAction), global::BridaVan.Interop.Controller.V1.Request_RemoveAction.Parser, new[]{ "SessionInfo", "ActionID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_RemoveAllActions), global::BridaVan.Interop.Controller.V1.Request_RemoveAllActions.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_StartBatchRun), global::BridaVan.Interop.Controller.V1.Request_StartBatchRun.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_StopBatchRun), global::BridaVan.Interop.Controller.V1.Request_StopBatchRun.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_CaptureScreen), global::BridaVan.Interop.Controller.V1.Request_CaptureScreen.Parser, new[]{ "SessionInfo", "CaptureParameters" }, new[]{ "CaptureParameters" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_CaptureScreen), global::BridaVan.Interop.Controller.V1.Response_CaptureScreen.Parser, new[]{ "Bitmap" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetContinuousCapturedScreen), global::BridaVan.Interop.Controller.V1.Response_GetContinuousCapturedScreen.Parser, new[]{ "Bitmap" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Reuqest_SetTestConfiguration), global::BridaVan.Interop.Controller.V1.Reuqest_SetTestConfiguration.Parser, new[]{ "SessionInfo", "DefaultCaptureParameters", "MouseDelayInMilliseconds", "KeyboardDelayInMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_SetMouseDelay), global::BridaVan.Interop.Controller.V1.Request_SetMouseDelay.Parser, new[]{ "SessionInfo", "DelayInMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_SetKeyboardDelay), global::BridaVan.Interop.Controller.V1.Request_SetKeyboardDelay.Parser, new[]{ "SessionInfo", "DelayInMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.DisplayInformation), global::BridaVan.Interop.Controller.V1.DisplayInformation.Parser, new[]{ "DisplayID", "Name", "SizeInPixels", "VirtualScreenRectangle" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetDisplayInformation), global::BridaVan.Interop.Controller.V1.Response_GetDisplayInformation.Parser, new[]{ "Displays", "VirtualScreenRectangle" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetMousePosition), global::BridaVan.Interop.Controller.V1.Response_GetMousePosition.Parser, new[]{ "X", "Y" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ProcessInfoExtended), global::BridaVan.Interop.Controller.V1.ProcessInfoExtended.Parser, new[]{ "HasWindow" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.ProcessInfo), global::BridaVan.Interop.Controller.V1.ProcessInfo.Parser, new[]{ "ID", "Name", "ExtendedInfo" }, new[]{ "ExtendedInfo" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_GetProcessList), global::BridaVan.Interop.Controller.V1.Request_GetProcessList.Parser, new[]{ "GetExtendedInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetProcessList), global::BridaVan.Interop.Controller.V1.Response_GetProcessList.Parser, new[]{ "Processes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_GetWindowList), global::BridaVan.Interop.Controller.V1.Request_GetWindowList.Parser, new[]{ "ProcessID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.WindowInfo), global::BridaVan.Interop.Controller.V1.WindowInfo.Parser, new[]{ "ID", "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetWindowList), global::BridaVan.Interop.Controller.V1.Response_GetWindowList.Parser, new[]{ "Windows" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_SetActiveDisplay), global::BridaVan.Interop.Controller.V1.Request_SetActiveDisplay.Parser, new[]{ "DisplayID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_SetActiveWindow), global::BridaVan.Interop.Controller.V1.Request_SetActiveWindow.Parser, new[]{ "ProcessID", "WindowID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.AutomationTarget), global::BridaVan.Interop.Controller.V1.AutomationTarget.Parser, new[]{ "ID", "Type", "Name", "Active" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetAutomationTargetList), global::BridaVan.Interop.Controller.V1.Response_GetAutomationTargetList.Parser, new[]{ "Targets" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_SetActiveAutomationTarget), global::BridaVan.Interop.Controller.V1.Request_SetActiveAutomationTarget.Parser, new[]{ "ID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_GetColor), global::BridaVan.Interop.Controller.V1.Request_GetColor.Parser, new[]{ "X", "Y", "Bitmap" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetColor), global::BridaVan.Interop.Controller.V1.Response_GetColor.Parser, new[]{ "Color" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_GetPixelColor), global::BridaVan.Interop.Controller.V1.Request_GetPixelColor.Parser, new[]{ "X", "Y" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Response_GetPixelColor), global::BridaVan.Interop.Controller.V1.Response_GetPixelColor.Parser, new[]{ "Color" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BridaVan.Interop.Controller.V1.Request_SetDisplayLabel), global::BridaVan.Interop.Controller.V1.Request_SetDisplayLabel.Parser, new[]{ "SessionInfo", "DisplayID", "Label" }, null, null, null, null)
          }));
        }
    #endregion

  }
}

#endregion Designer generated code
