#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace BridaVan.Interop.Controller.V1 {

  /// <summary>Holder for reflection information generated from Protos/Controller_V1.proto</summary>
  public static class ControllerV1Reflection {
    #region Descriptor
    /// <summary>
    /// Set exactly once, by the static constructor below, and never reassigned. Once that
    /// constructor has finished without throwing, the field is never null.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    /// <summary>
    /// Reading this property runs the static constructor first if it has not run yet. Callers
    /// always get the fully built descriptor, never a partly built one. If construction failed,
    /// every access throws TypeInitializationException.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the one shared instance, so reflection callers all see the same object. A new
      // descriptor is never built per call.
      get { return descriptor; }
    }
    /// <summary>
    /// The runtime runs this constructor at most once per application domain and blocks other
    /// threads until it finishes. This makes building the descriptor thread-safe without any
    /// explicit locking. If anything in here throws, the type stays unusable for the life of the
    /// process. Every later access then rethrows the same TypeInitializationException, and nothing
    /// retries.
    /// </summary>
    static ControllerV1Reflection() {
      // The concatenated text is a base64 serialized file descriptor, and it is treated as opaque
      // data. It must be replaced as a whole when the contract changes, never edited piece by
      // piece. Splitting or joining the string pieces differently is harmless, because only the
      // joined text is decoded. Changing any character alters the encoded bytes, and may make the
      // descriptor unreadable or inconsistent with the type list below. Convert.FromBase64String
      // throws FormatException on malformed input, which surfaces here as a type initialization
      // failure.
      byte[] descriptorData = global::System.Convert.FromBase64String(
              "ChpQcm90b3MvQ29udHJvbGxlcl9WMS5wcm90bxIPQXNrdWkuQVBJLlRES3Yx" +
              "IgYKBFZvaWQiDgoMUmVxdWVzdF9Wb2lkIg8KDVJlc3BvbnNlX1ZvaWQiJgoF" +
              "U2l6ZTISDQoFd2lkdGgYASABKA0SDgoGaGVpZ2h0GAIgASgNIh4KBkRlbHRh" +
              "MhIJCgF4GAEgASgFEgkKAXkYAiABKAUiIwoLQ29vcmRpbmF0ZTISCQoBeBgB" +
              "IAEoBRIJCgF5GAIgASgFIkUKCVJlY3RhbmdsZRIMCgRsZWZ0GAEgASgFEgsK" +
              "A3RvcBgCIAEoBRINCgVyaWdodBgDIAEoBRIOCgZib3R0b20YBCABKAUidQoG" +
              "Qml0bWFwEg0KBXdpZHRoGAEgASgNEg4KBmhlaWdodBgCIAEoDRIRCglsaW5l" +
              "V2lkdGgYAyABKA0SFAoMYml0c1BlclBpeGVsGAQgASgNEhUKDWJ5dGVzUGVy" +
              "UGl4ZWwYBSABKA0SDAoEZGF0YRgGIAEoDCIoCgVDb2xvchIJCgFyGAEgASgN" +
              "EgkKAWcYAiABKA0SCQoBYhgDIAEoDSIpCgRHVUlEEhAKCGhpZ2hQYXJ0GAEg" +
              "ASgEEg8KB2xvd1BhcnQYAiABKAQiTAoLU2Vzc2lvbkluZm8SKgoLc2Vzc2lv" +
              "bkdVSUQYASABKAsyFS5Bc2t1aS5BUEkuVERLdjEuR1VJRBIRCglzZXNzaW9u" +
              "SUQYAiABKAQiZQoLQ2FwdHVyZUFyZWESJAoEc2l6ZRgDIAEoCzIWLkFza3Vp" +
              "LkFQSS5UREt2MS5TaXplMhIwCgpjb29yZGluYXRlGAIgASgLMhwuQXNrdWku" +
              "QVBJLlRES3YxLkNvb3JkaW5hdGUyIoEBChFDYXB0dXJlUGFyYW1ldGVycxIW" +
              "CglkaXNwbGF5SUQYASABKA1IAIgBARI2CgtjYXB0dXJlQXJlYRgCIAEoCzIc" +
              "LkFza3VpLkFQSS5UREt2MS5DYXB0dXJlQXJlYUgBiAEBQgwKCl9kaXNwbGF5" +
              "SURCDgoMX2NhcHR1cmVBcmVhIjYKIlBvbGxFdmVudFBhcmFtZXRlcnNfQWN0" +
              "aW9uRmluaXNoZWQSEAoIYWN0aW9uSUQYASABKA0ibgoTUG9sbEV2ZW50UGFy" +
              "YW1ldGVycxJNCg5hY3Rpb25GaW5pc2hlZBgBIAEoCzIzLkFza3VpLkFQSS5U" +
              "REt2MS5Qb2xsRXZlbnRQYXJhbWV0ZXJzX0FjdGlvbkZpbmlzaGVkSABCCAoG" +
              "ZGF0YU9mIi0KFUFjdGlvblBhcmFtZXRlcnNfV2FpdBIUCgxtaWxsaXNlY29u" +
              "ZHMYASABKA0iVwoiQWN0aW9uUGFyYW1ldGVyc19Nb3VzZUJ1dHRvbl9QcmVz" +
              "cxIxCgttb3VzZUJ1dHRvbhgBIAEoDjIcLkFza3VpLkFQSS5UREt2MS5Nb3Vz" +
              "ZUJ1dHRvbiJZCiRBY3Rpb25QYXJhbWV0ZXJzX01vdXNlQnV0dG9uX1JlbGVh" +
              "c2USMQoLbW91c2VCdXR0b24YASABKA4yHC5Bc2t1aS5BUEkuVERLdjEuTW91" +
              "c2VCdXR0b24icAosQWN0aW9uUGFyYW1ldGVyc19Nb3VzZUJ1dHRvbl9QcmVz" +
              "c0FuZFJlbGVhc2USMQoLbW91c2VCdXR0b24YASABKA4yHC5Bc2t1aS5BUEku" +
              "VERLdjEuTW91c2VCdXR0b24SDQoFY291bnQYAiABKA0iwAEKIUFjdGlvblBh" +
              "cmFtZXRlcnNfTW91c2VXaGVlbFNjcm9sbBI9CglkaXJlY3Rpb24YASABKA4y" +
              "Ki5Bc2t1aS5BUEkuVERLdjEuTW91c2VXaGVlbFNjcm9sbERpcmVjdGlvbhI3" +
              "CglkZWx0YVR5cGUYAiABKA4yJC5Bc2t1aS5BUEkuVERLdjEuTW91c2VXaGVl" +
              "bERlbHRhVHlwZRINCgVkZWx0YRgDIAEoBRIUCgxtaWxsaXNlY29uZHMYBCAB" +
              "KAUieAoaQWN0aW9uUGFyYW1ldGVyc19Nb3VzZU1vdmUSLgoIcG9zaXRpb24Y" +
              "ASABKAsyHC5Bc2t1aS5BUEkuVERLdjEuQ29vcmRpbmF0ZTISGQoMbWlsbGlz" +
              "ZWNvbmRzGAIgASgNSACIAQFCDwoNX21pbGxpc2Vjb25kcyJ2CiBBY3Rpb25Q" +
              "YXJhbWV0ZXJzX01vdXNlTW92ZV9EZWx0YRImCgVkZWx0YRgBIAEoCzIXLkFz" +
              "a3VpLkFQSS5UREt2MS5EZWx0YTISGQoMbWlsbGlzZWNvbmRzGAIgASgNSACI" +
              "AQFCDwoNX21pbGxpc2Vjb25kcyJPCiJBY3Rpb25QYXJhbWV0ZXJzX0tleWJv" +
              "YXJkS2V5X1ByZXNzEg8KB2tleU5hbWUYASABKAkSGAoQbW9kaWZpZXJLZXlO" +
              "YW1lcxgCIAMoCSJRCiRBY3Rpb25QYXJhbWV0ZXJzX0tleWJvYXJkS2V5X1Jl" +
              "bGVhc2USDwoHa2V5TmFtZRgBIAEoCRIYChBtb2RpZmllcktleU5hbWVzGAIg" +
              "AygJIlkKLEFjdGlvblBhcmFtZXRlcnNfS2V5Ym9hcmRLZXlfUHJlc3NBbmRS" +
              "ZWxlYXNlEg8KB2tleU5hbWUYASABKAkSGAoQbW9kaWZpZXJLZXlOYW1lcxgC" +
              "IAMoCSJRCiNBY3Rpb25QYXJhbWV0ZXJzX0tleWJvYXJkS2V5c19QcmVzcxIQ" +
              "CghrZXlOYW1lcxgBIAMoCRIYChBtb2RpZmllcktleU5hbWVzGAIgAygJIlMK" +
              "JUFjdGlvblBhcmFtZXRlcnNfS2V5Ym9hcmRLZXlzX1JlbGVhc2USEAoIa2V5" +
              "TmFtZXMYASADKAkSGAoQbW9kaWZpZXJLZXlOYW1lcxgCIAMoCSJbCi1BY3Rp" +
              "b25QYXJhbWV0ZXJzX0tleWJvYXJkS2V5c19QcmVzc0FuZFJlbGVhc2USEAoI" +
              "a2V5TmFtZXMYASADKAkSGAoQbW9kaWZpZXJLZXlOYW1lcxgCIAMoCSKZAQoi" +
              "QWN0aW9uUGFyYW1ldGVyc19LZXlib2FyZFR5cGVfVGV4dBIMCgR0ZXh0GAEg" +
              "ASgJEjsKEHR5cGluZ1NwZWVkVmFsdWUYAiABKA4yIS5Bc2t1aS5BUEkuVERL" +
              "djEuVHlwaW5nU3BlZWRWYWx1ZRIYCgt0eXBpbmdTcGVlZBgDIAEoDUgAiAEB" +
              "Qg4KDF90eXBpbmdTcGVlZCKgAQopQWN0aW9uUGFyYW1ldGVyc19LZXlib2Fy" +
              "ZFR5cGVfVW5pY29kZVRleHQSDAoEdGV4dBgBIAEoDBI7ChB0eXBpbmdTcGVl" +
              "ZFZhbHVlGAIgASgOMiEuQXNrdWkuQVBJLlRES3YxLlR5cGluZ1NwZWVkVmFs" +
              "dWUSGAoLdHlwaW5nU3BlZWQYAyABKA1IAIgBAUIOCgxfdHlwaW5nU3BlZWQi" +
              "bAobQWN0aW9uUGFyYW1ldGVyc19SdW5Db21tYW5kEg8KB2NvbW1hbmQYASAB" +
              "KAkSIgoVdGltZW91dEluTWlsbGlzZWNvbmRzGAIgASgNSACIAQFCGAoWX3Rp" +
              "bWVvdXRJbk1pbGxpc2Vjb25kcyL1CgoQQWN0aW9uUGFyYW1ldGVycxIlCgRu" +
              "b25lGAEgASgLMhUuQXNrdWkuQVBJLlRES3YxLlZvaWRIABI2CgR3YWl0GAIg" +
              "ASgLMiYuQXNrdWkuQVBJLlRES3YxLkFjdGlvblBhcmFtZXRlcnNfV2FpdEgA" +
              "Ek8KEG1vdXNlQnV0dG9uUHJlc3MYAyABKAsyMy5Bc2t1aS5BUEkuVERLdjEu" +
              "QWN0aW9uUGFyYW1ldGVyc19Nb3VzZUJ1dHRvbl9QcmVzc0gAElMKEm1vdXNl" +
              "QnV0dG9uUmVsZWFzZRgEIAEoCzI1LkFza3VpLkFQSS5UREt2MS5BY3Rpb25Q" +
              "YXJhbWV0ZXJzX01vdXNlQnV0dG9uX1JlbGVhc2VIABJjChptb3VzZUJ1dHRv" +
              "blByZXNzQW5kUmVsZWFzZRgFIAEoCzI9LkFza3VpLkFQSS5UREt2MS5BY3Rp" +
              "b25QYXJhbWV0ZXJzX01vdXNlQnV0dG9uX1ByZXNzQW5kUmVsZWFzZUgAEk4K" +
              "EG1vdXNlV2hlZWxTY3JvbGwYBiABKAsyMi5Bc2t1aS5BUEkuVERLdjEuQWN0" +
              "aW9uUGFyYW1ldGVyc19Nb3VzZVdoZWVsU2Nyb2xsSAASQAoJbW91c2VNb3Zl" +
              "GAcgASgLMisuQXNrdWkuQVBJLlRES3YxLkFjdGlvblBhcmFtZXRlcnNfTW91" +
              "c2VNb3ZlSAASSwoObW91c2VNb3ZlRGVsdGEYCCABKAsyMS5Bc2t1aS5BUEku" +
              "VERLdjEuQWN0aW9uUGFyYW1ldGVyc19Nb3VzZU1vdmVfRGVsdGFIABJPChBr" +
              "ZXlib2FyZEtleVByZXNzGAkgASgLMjMuQXNrdWkuQVBJLlRES3YxLkFjdGlv" +
              "blBhcmFtZXRlcnNfS2V5Ym9hcmRLZXlfUHJlc3NIABJTChJrZXlib2FyZEtl" +
              "eVJlbGVhc2UYCiABKAsyNS5Bc2t1aS5BUEkuVERLdjEuQWN0aW9uUGFyYW1l" +
              "dGVyc19LZXlib2FyZEtleV9SZWxlYXNlSAASYwoaa2V5Ym9hcmRLZXlQcmVz" +
              "c0FuZFJlbGVhc2UYCyABKAsyPS5Bc2t1aS5BUEkuVERLdjEuQWN0aW9uUGFy" +
              "YW1ldGVyc19LZXlib2FyZEtleV9QcmVzc0FuZFJlbGVhc2VIABJRChFrZXli" +
              "b2FyZEtleXNQcmVzcxgMIAEoCzI0LkFza3VpLkFQSS5UREt2MS5BY3Rpb25Q" +
              "YXJhbWV0ZXJzX0tleWJvYXJkS2V5c19QcmVzc0gAElUKE2tleWJvYXJkS2V5" +
              "c1JlbGVhc2UYDSABKAsyNi5Bc2t1aS5BUEkuVERLdjEuQWN0aW9uUGFyYW1l" +
              "dGVyc19LZXlib2FyZEtleXNfUmVsZWFzZUgAEmUKG2tleWJvYXJkS2V5c1By" +
              "ZXNzQW5kUmVsZWFzZRgOIAEoCzI+LkFza3VpLkFQSS5UREt2MS5BY3Rpb25Q" +
              "YXJhbWV0ZXJzX0tleWJvYXJkS2V5c19QcmVzc0FuZFJlbGVhc2VIABJPChBr" +
              "ZXlib2FyZFR5cGVUZXh0GA8gASgLMjMuQXNrdWkuQVBJLlRES3YxLkFjdGlv" +
              "blBhcmFtZXRlcnNfS2V5Ym9hcmRUeXBlX1RleHRIABJdChdrZXlib2FyZFR5" +
              "cGVVbmljb2RlVGV4dBgQIAEoCzI6LkFza3VpLkFQSS5UREt2MS5BY3Rpb25Q" +
              "YXJhbWV0ZXJzX0tleWJvYXJkVHlwZV9Vbmljb2RlVGV4dEgAEkIKCnJ1bmNv" +
              "bW1hbmQYESABKAsyLC5Bc2t1aS5BUEkuVERLdjEuQWN0aW9uUGFyYW1ldGVy" +
              "c19SdW5Db21tYW5kSABCCAoGZGF0YU9mIkcKFFJlcXVlc3RfU3RhcnRTZXNz" +
              "aW9uEhMKC3Nlc3Npb25HVUlEGAEgASgJEhoKEmltbWVkaWF0ZUV4ZWN1dGlv" +
              "bhgCIAEoCCJKChVSZXNwb25zZV9TdGFydFNlc3Npb24SMQoLc2Vzc2lvbklu" +
              "Zm8YASABKAsyHC5Bc2t1aS5BUEkuVERLdjEuU2Vzc2lvbkluZm8iRwoSUmVx" +
              "dWVzdF9FbmRTZXNzaW9uEjEKC3Nlc3Npb25JbmZvGAEgASgLMhwuQXNrdWku" +
              "QVBJLlRES3YxLlNlc3Npb25JbmZvIh8KDFJlcXVlc3RfU2VuZBIPCgdtZXNz" +
              "YWdlGAEgASgJInQKDFJlcXVlc3RfUG9sbBIxCgtzZXNzaW9uSW5mbxgBIAEo" +
              "CzIcLkFza3VpLkFQSS5UREt2MS5TZXNzaW9uSW5mbxIxCgtwb2xsRXZlbnRJ" +
              "RBgCIAEoDjIcLkFza3VpLkFQSS5UREt2MS5Qb2xsRXZlbnRJRCJLChZSZXF1" +
              "ZXN0X1N0YXJ0RXhlY3V0aW9uEjEKC3Nlc3Npb25JbmZvGAEgASgLMhwuQXNr" +
              "dWkuQVBJLlRES3YxLlNlc3Npb25JbmZvIkoKFVJlcXVlc3RfU3RvcEV4ZWN1" +
              "dGlvbhIxCgtzZXNzaW9uSW5mbxgBIAEoCzIcLkFza3VpLkFQSS5UREt2MS5T" +
              "ZXNzaW9uSW5mbyIgCg1SZXNwb25zZV9TZW5kEg8KB21lc3NhZ2UYASABKAki" +
              "hQEKDVJlc3BvbnNlX1BvbGwSMQoLcG9sbEV2ZW50SUQYASABKA4yHC5Bc2t1" +
              "aS5BUEkuVERLdjEuUG9sbEV2ZW50SUQSQQoTcG9sbEV2ZW50UGFyYW1ldGVy" +
              "cxgCIAEoCzIkLkFza3VpLkFQSS5UREt2MS5Qb2xsRXZlbnRQYXJhbWV0ZXJz" +
              "IsIBChlSZXF1ZXN0X1J1blJlY29yZGVkQWN0aW9uEjEKC3Nlc3Npb25JbmZv" +
              "GAEgASgLMhwuQXNrdWkuQVBJLlRES3YxLlNlc3Npb25JbmZvEjUKDWFjdGlv" +
              "bkNsYXNzSUQYAiABKA4yHi5Bc2t1aS5BUEkuVERLdjEuQWN0aW9uQ2xhc3NJ" +
              "RBI7ChBhY3Rpb25QYXJhbWV0ZXJzGAMgASgLMiEuQXNrdWkuQVBJLlRES3Yx" +
              "LkFjdGlvblBhcmFtZXRlcnMiTAoaUmVzcG9uc2VfUnVuUmVjb3JkZWRBY3Rp" +
              "b24SEAoIYWN0aW9uSUQYASABKA0SHAoUcmVxdWlyZWRNaWxsaXNlY29uZHMY" +
              "AiABKA0ixgEKHVJlcXVlc3RfU2NoZWR1bGVCYXRjaGVkQWN0aW9uEjEKC3Nl" +
              "c3Npb25JbmZvGAEgASgLMhwuQXNrdWkuQVBJLlRES3YxLlNlc3Npb25JbmZv" +
              "EjUKDWFjdGlvbkNsYXNzSUQYAiABKA4yHi5Bc2t1aS5BUEkuVERLdjEuQWN0" +
              "aW9uQ2xhc3NJRBI7ChBhY3Rpb25QYXJhbWV0ZXJzGAMgASgLMiEuQXNrdWku" +
              "QVBJLlRES3YxLkFjdGlvblBhcmFtZXRlcnMiMgoeUmVzcG9uc2VfU2NoZWR1" +
              "bGVCYXRjaGVkQWN0aW9uEhAKCGFjdGlvbklEGAEgASgNIksKFlJlcXVlc3Rf" +
              "R2V0QWN0aW9uQ291bnQSMQoLc2Vzc2lvbkluZm8YASABKAsyHC5Bc2t1aS5B" +
              "UEkuVERLdjEuU2Vzc2lvbkluZm8iLgoXUmVzcG9uc2VfR2V0QWN0aW9uQ291" +
              "bnQSEwoLYWN0aW9uQ291bnQYASABKA0iWwoRUmVxdWVzdF9HZXRBY3Rpb24S" +
              "MQoLc2Vzc2lvbkluZm8YASABKAsyHC5Bc2t1aS5BUEkuVERLdjEuU2Vzc2lv" +
              "bkluZm8SEwoLYWN0aW9uSW5kZXgYAiABKA0imgEKElJlc3BvbnNlX0dldEFj" +
              "dGlvbhIQCghhY3Rpb25JRBgBIAEoDRI1Cg1hY3Rpb25DbGFzc0lEGAIgASgO" +
              "Mh4uQXNrdWkuQVBJLlRES3YxLkFjdGlvbkNsYXNzSUQSOwoQYWN0aW9uUGFy" +
              "YW1ldGVycxgDIAEoCzIhLkFza3VpLkFQSS5UREt2MS5BY3Rpb25QYXJhbWV0" +
              "ZXJzIlsKFFJlcXVlc3RfUmVtb3ZlQWN0aW9uEjEKC3Nlc3Npb25JbmZvGAEg" +
              "ASgLMhwuQXNrdWkuQVBJLlRES3YxLlNlc3Npb25JbmZvEhAKCGFjdGlvbklE" +
              "GAIgASgNIk0KGFJlcXVlc3RfUmVtb3ZlQWxsQWN0aW9ucxIxCgtzZXNzaW9u" +
              "SW5mbxgBIAEoCzIcLkFza3VpLkFQSS5UREt2MS5TZXNzaW9uSW5mbyJKChVS" +
              "ZXF1ZXN0X1N0YXJ0QmF0Y2hSdW4SMQoLc2Vzc2lvbkluZm8YASABKAsyHC5B" +
              "c2t1aS5BUEkuVERLdjEuU2Vzc2lvbkluZm8iSQoUUmVxdWVzdF9TdG9wQmF0" +
              "Y2hSdW4SMQoLc2Vzc2lvbkluZm8YASABKAsyHC5Bc2t1aS5BUEkuVERLdjEu" +
              "U2Vzc2lvbkluZm8ipAEKFVJlcXVlc3RfQ2FwdHVyZVNjcmVlbhIxCgtzZXNz" +
              "aW9uSW5mbxgBIAEoCzIcLkFza3VpLkFQSS5UREt2MS5TZXNzaW9uSW5mbxJC" +
              "ChFjYXB0dXJlUGFyYW1ldGVycxgCIAEoCzIiLkFza3VpLkFQSS5UREt2MS5D" +
              "YXB0dXJlUGFyYW1ldGVyc0gAiAEBQhQKEl9jYXB0dXJlUGFyYW1ldGVycyJB" +
              "ChZSZXNwb25zZV9DYXB0dXJlU2NyZWVuEicKBmJpdG1hcBgBIAEoCzIXLkFz" +
              "a3VpLkFQSS5UREt2MS5CaXRtYXAiTwokUmVzcG9uc2VfR2V0Q29udGludW91" +
              "c0NhcHR1cmVkU2NyZWVuEicKBmJpdG1hcBgBIAEoCzIXLkFza3VpLkFQSS5U" +
              "REt2MS5CaXRtYXAi3gEKHFJldXFlc3RfU2V0VGVzdENvbmZpZ3VyYXRpb24S" +
              "MQoLc2Vzc2lvbkluZm8YASABKAsyHC5Bc2t1aS5BUEkuVERLdjEuU2Vzc2lv" +
              "bkluZm8SRAoYZGVmYXVsdENhcHR1cmVQYXJhbWV0ZXJzGAIgASgLMiIuQXNr" +
              "dWkuQVBJLlRES3YxLkNhcHR1cmVQYXJhbWV0ZXJzEiAKGG1vdXNlRGVsYXlJ" +
              "bk1pbGxpc2Vjb25kcxgDIAEoDRIjChtrZXlib2FyZERlbGF5SW5NaWxsaXNl" +
              "Y29uZHMYBCABKA0iZwoVUmVxdWVzdF9TZXRNb3VzZURlbGF5EjEKC3Nlc3Np" +
              "b25JbmZvGAEgASgLMhwuQXNrdWkuQVBJLlRES3YxLlNlc3Npb25JbmZvEhsK" +
              "E2RlbGF5SW5NaWxsaXNlY29uZHMYAiABKA0iagoYUmVxdWVzdF9TZXRLZXli" +
              "b2FyZERlbGF5EjEKC3Nlc3Npb25JbmZvGAEgASgLMhwuQXNrdWkuQVBJLlRE" +
              "S3YxLlNlc3Npb25JbmZvEhsKE2RlbGF5SW5NaWxsaXNlY29uZHMYAiABKA0i" +
              "nwEKEkRpc3BsYXlJbmZvcm1hdGlvbhIRCglkaXNwbGF5SUQYASABKA0SDAoE" +
              "bmFtZRgCIAEoCRIsCgxzaXplSW5QaXhlbHMYAyABKAsyFi5Bc2t1aS5BUEku" +
              "VERLdjEuU2l6ZTISOgoWdmlydHVhbFNjcmVlblJlY3RhbmdsZRgEIAEoCzIa" +
              "LkFza3VpLkFQSS5UREt2MS5SZWN0YW5nbGUikwEKHlJlc3BvbnNlX0dldERp" +
              "c3BsYXlJbmZvcm1hdGlvbhI1CghkaXNwbGF5cxgBIAMoCzIjLkFza3VpLkFQ" +
              "SS5UREt2MS5EaXNwbGF5SW5mb3JtYXRpb24SOgoWdmlydHVhbFNjcmVlblJl" +
              "Y3RhbmdsZRgCIAEoCzIaLkFza3VpLkFQSS5UREt2MS5SZWN0YW5nbGUiMQoZ" +
              "UmVzcG9uc2VfR2V0TW91c2VQb3NpdGlvbhIJCgF4GAEgASgFEgkKAXkYAiAB" +
              "KAUiKAoTUHJvY2Vzc0luZm9FeHRlbmRlZBIRCgloYXNXaW5kb3cYASABKAgi" +
              "eQoLUHJvY2Vzc0luZm8SCgoCSUQYASABKAQSDAoEbmFtZRgCIAEoCRI/Cgxl" +
              "eHRlbmRlZEluZm8YAyABKAsyJC5Bc2t1aS5BUEkuVERLdjEuUHJvY2Vzc0lu" +
              "Zm9FeHRlbmRlZEgAiAEBQg8KDV9leHRlbmRlZEluZm8iMQoWUmVxdWVzdF9H" +
              "ZXRQcm9jZXNzTGlzdBIXCg9nZXRFeHRlbmRlZEluZm8YASABKAgiSgoXUmVz" +
              "cG9uc2VfR2V0UHJvY2Vzc0xpc3QSLwoJcHJvY2Vzc2VzGAEgAygLMhwuQXNr" +
              "dWkuQVBJLlRES3YxLlByb2Nlc3NJbmZvIioKFVJlcXVlc3RfR2V0V2luZG93" +
              "TGlzdBIRCglwcm9jZXNzSUQYASABKAQiJgoKV2luZG93SW5mbxIKCgJJRBgB" +
              "IAEoBBIMCgRuYW1lGAIgASgJIkYKFlJlc3BvbnNlX0dldFdpbmRvd0xpc3QS" +
              "LAoHd2luZG93cxgBIAMoCzIbLkFza3VpLkFQSS5UREt2MS5XaW5kb3dJbmZv" +
              "Ii0KGFJlcXVlc3RfU2V0QWN0aXZlRGlzcGxheRIRCglkaXNwbGF5SUQYASAB" +
              "KA0iPgoXUmVxdWVzdF9TZXRBY3RpdmVXaW5kb3cSEQoJcHJvY2Vzc0lEGAEg" +
              "ASgEEhAKCHdpbmRvd0lEGAIgASgEInEKEEF1dG9tYXRpb25UYXJnZXQSCgoC" +
              "SUQYASABKAQSMwoEdHlwZRgCIAEoDjIlLkFza3VpLkFQSS5UREt2MS5BdXRv" +
              "bWF0aW9uVGFyZ2V0VHlwZRIMCgRuYW1lGAMgASgJEg4KBmFjdGl2ZRgEIAEo" +
              "CCJWCiBSZXNwb25zZV9HZXRBdXRvbWF0aW9uVGFyZ2V0TGlzdBIyCgd0YXJn" +
              "ZXRzGAEgAygLMiEuQXNrdWkuQVBJLlRES3YxLkF1dG9tYXRpb25UYXJnZXQi" +
              "LwohUmVxdWVzdF9TZXRBY3RpdmVBdXRvbWF0aW9uVGFyZ2V0EgoKAklEGAEg" +
              "ASgEIlEKEFJlcXVlc3RfR2V0Q29sb3ISCQoBeBgBIAEoBRIJCgF5GAIgASgF" +
              "EicKBmJpdG1hcBgDIAEoCzIXLkFza3VpLkFQSS5UREt2MS5CaXRtYXAiOgoR" +
              "UmVzcG9uc2VfR2V0Q29sb3ISJQoFY29sb3IYASABKAsyFi5Bc2t1aS5BUEku" +
              "VERLdjEuQ29sb3IiLQoVUmVxdWVzdF9HZXRQaXhlbENvbG9yEgkKAXgYASAB" +
              "KAUSCQoBeRgCIAEoBSI/ChZSZXNwb25zZV9HZXRQaXhlbENvbG9yEiUKBWNv" +
              "bG9yGAEgASgLMhYuQXNrdWkuQVBJLlRES3YxLkNvbG9yIm4KF1JlcXVlc3Rf" +
              "U2V0RGlzcGxheUxhYmVsEjEKC3Nlc3Npb25JbmZvGAEgASgLMhwuQXNrdWku" +
              "QVBJLlRES3YxLlNlc3Npb25JbmZvEhEKCWRpc3BsYXlJRBgCIAEoDRINCgVs" +
              "YWJlbBgDIAEoCSpOCgtQb2xsRXZlbnRJRBIZChVQb2xsRXZlbnRJRF9VbmRl" +
              "ZmluZWQQABIeChpQb2xsRXZlbnRJRF9BY3Rpb25GaW5pc2hlZBACIgQIARAB" +
              "Km0KC01vdXNlQnV0dG9uEhkKFU1vdXNlQnV0dG9uX1VuZGVmaW5lZBAAEhQK" +
              "EE1vdXNlQnV0dG9uX0xlZnQQARIVChFNb3VzZUJ1dHRvbl9SaWdodBACEhYK" +
              "Ek1vdXNlQnV0dG9uX01pZGRsZRADKosFCg1BY3Rpb25DbGFzc0lEEhsKF0Fj" +
              "dGlvbkNsYXNzSURfVW5kZWZpbmVkEAASFgoSQWN0aW9uQ2xhc3NJRF9XYWl0" +
              "EAESIwofQWN0aW9uQ2xhc3NJRF9Nb3VzZUJ1dHRvbl9QcmVzcxAIEiUKIUFj" +
              "dGlvbkNsYXNzSURfTW91c2VCdXR0b25fUmVsZWFzZRAJEi0KKUFjdGlvbkNs" +
              "YXNzSURfTW91c2VCdXR0b25fUHJlc3NBbmRSZWxlYXNlEAoSIgoeQWN0aW9u" +
              "Q2xhc3NJRF9Nb3VzZVdoZWVsU2Nyb2xsEAsSGwoXQWN0aW9uQ2xhc3NJRF9N" +
              "b3VzZU1vdmUQDBIhCh1BY3Rpb25DbGFzc0lEX01vdXNlTW92ZV9EZWx0YRAN" +
              "EiMKH0FjdGlvbkNsYXNzSURfS2V5Ym9hcmRLZXlfUHJlc3MQDhIlCiFBY3Rp" +
              "b25DbGFzc0lEX0tleWJvYXJkS2V5X1JlbGVhc2UQDxItCilBY3Rpb25DbGFz" +
              "c0lEX0tleWJvYXJkS2V5X1ByZXNzQW5kUmVsZWFzZRAQEiQKIEFjdGlvbkNs" +
              "YXNzSURfS2V5Ym9hcmRLZXlzX1ByZXNzEBESJgoiQWN0aW9uQ2xhc3NJRF9L" +
              "ZXlib2FyZEtleXNfUmVsZWFzZRASEi4KKkFjdGlvbkNsYXNzSURfS2V5Ym9h" +
              "cmRLZXlzX1ByZXNzQW5kUmVsZWFzZRATEiMKH0FjdGlvbkNsYXNzSURfS2V5" +
              "Ym9hcmRUeXBlX1RleHQQFBIqCiZBY3Rpb25DbGFzc0lEX0tleWJvYXJkVHlw" +
              "ZV9Vbmljb2RlVGV4dBAVEhwKGEFjdGlvbkNsYXNzSURfUnVuQ29tbWFuZBAW" +
              "KmkKE01vdXNlV2hlZWxEZWx0YVR5cGUSHQoZTW91c2VXaGVlbERlbHRhX1Vu" +
              "ZGVmaW5lZBAAEhcKE01vdXNlV2hlZWxEZWx0YV9SYXcQARIaChZNb3VzZVdo" +
              "ZWVsRGVsdGFfRGV0ZW50EAIqlgEKGU1vdXNlV2hlZWxTY3JvbGxEaXJlY3Rp" +
              "b24SJwojTW91c2VXaGVlbFNjcm9sbERpcmVjdGlvbl9VbmRlZmluZWQQABIm" +
              "CiJNb3VzZVdoZWVsU2Nyb2xsRGlyZWN0aW9uX1ZlcnRpY2FsEAESKAokTW91" +
              "c2VXaGVlbFNjcm9sbERpcmVjdGlvbl9Ib3Jpem9udGFsEAIqegoQVHlwaW5n" +
              "U3BlZWRWYWx1ZRIeChpUeXBpbmdTcGVlZFZhbHVlX1VuZGVmaW5lZBAAEigK" +
              "JFR5cGluZ1NwZWVkVmFsdWVfQ2hhcmFjdGVyc1BlclNlY29uZBABEhwKGFR5" +
              "cGluZ1NwZWVkVmFsdWVfU2Vjb25kcxACKnMKFEF1dG9tYXRpb25UYXJnZXRU" +
              "eXBlEhoKFkF1dG9tYXRpb25UYXJnZXRfTG9jYWwQABIfChtBdXRvbWF0aW9u" +
              "VGFyZ2V0X0JhY2tncm91bmQQARIeChpBdXRvbWF0aW9uVGFyZ2V0X0NvbXBh" +
              "bmlvbhACMoIWCg1Db250cm9sbGVyQVBJEl8KDFN0YXJ0U2Vzc2lvbhIlLkFz" +
              "a3VpLkFQSS5UREt2MS5SZXF1ZXN0X1N0YXJ0U2Vzc2lvbhomLkFza3VpLkFQ" +
              "SS5UREt2MS5SZXNwb25zZV9TdGFydFNlc3Npb24iABJTCgpFbmRTZXNzaW9u" +
              "EiMuQXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfRW5kU2Vzc2lvbhoeLkFza3Vp" +
              "LkFQSS5UREt2MS5SZXNwb25zZV9Wb2lkIgASRwoEU2VuZBIdLkFza3VpLkFQ" +
              "SS5UREt2MS5SZXF1ZXN0X1NlbmQaHi5Bc2t1aS5BUEkuVERLdjEuUmVzcG9u" +
              "c2VfU2VuZCIAEkcKBFBvbGwSHS5Bc2t1aS5BUEkuVERLdjEuUmVxdWVzdF9Q" +
              "b2xsGh4uQXNrdWkuQVBJLlRES3YxLlJlc3BvbnNlX1BvbGwiABJbCg5TdGFy" +
              "dEV4ZWN1dGlvbhInLkFza3VpLkFQSS5UREt2MS5SZXF1ZXN0X1N0YXJ0RXhl" +
              "Y3V0aW9uGh4uQXNrdWkuQVBJLlRES3YxLlJlc3BvbnNlX1ZvaWQiABJZCg1T" +
              "dG9wRXhlY3V0aW9uEiYuQXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfU3RvcEV4" +
              "ZWN1dGlvbhoeLkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9Wb2lkIgASbgoR" +
              "UnVuUmVjb3JkZWRBY3Rpb24SKi5Bc2t1aS5BUEkuVERLdjEuUmVxdWVzdF9S" +
              "dW5SZWNvcmRlZEFjdGlvbhorLkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9S" +
              "dW5SZWNvcmRlZEFjdGlvbiIAEnoKFVNjaGVkdWxlQmF0Y2hlZEFjdGlvbhIu" +
              "LkFza3VpLkFQSS5UREt2MS5SZXF1ZXN0X1NjaGVkdWxlQmF0Y2hlZEFjdGlv" +
              "bhovLkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9TY2hlZHVsZUJhdGNoZWRB" +
              "Y3Rpb24iABJZCg1TdGFydEJhdGNoUnVuEiYuQXNrdWkuQVBJLlRES3YxLlJl" +
              "cXVlc3RfU3RhcnRCYXRjaFJ1bhoeLkFza3VpLkFQSS5UREt2MS5SZXNwb25z" +
              "ZV9Wb2lkIgASVwoMU3RvcEJhdGNoUnVuEiUuQXNrdWkuQVBJLlRES3YxLlJl" +
              "cXVlc3RfU3RvcEJhdGNoUnVuGh4uQXNrdWkuQVBJLlRES3YxLlJlc3BvbnNl" +
              "X1ZvaWQiABJlCg5HZXRBY3Rpb25Db3VudBInLkFza3VpLkFQSS5UREt2MS5S" +
              "ZXF1ZXN0X0dldEFjdGlvbkNvdW50GiguQXNrdWkuQVBJLlRES3YxLlJlc3Bv" +
              "bnNlX0dldEFjdGlvbkNvdW50IgASVgoJR2V0QWN0aW9uEiIuQXNrdWkuQVBJ" +
              "LlRES3YxLlJlcXVlc3RfR2V0QWN0aW9uGiMuQXNrdWkuQVBJLlRES3YxLlJl" +
              "c3BvbnNlX0dldEFjdGlvbiIAElcKDFJlbW92ZUFjdGlvbhIlLkFza3VpLkFQ" +
              "SS5UREt2MS5SZXF1ZXN0X1JlbW92ZUFjdGlvbhoeLkFza3VpLkFQSS5UREt2" +
              "MS5SZXNwb25zZV9Wb2lkIgASXwoQUmVtb3ZlQWxsQWN0aW9ucxIpLkFza3Vp" +
              "LkFQSS5UREt2MS5SZXF1ZXN0X1JlbW92ZUFsbEFjdGlvbnMaHi5Bc2t1aS5B" +
              "UEkuVERLdjEuUmVzcG9uc2VfVm9pZCIAEmIKDUNhcHR1cmVTY3JlZW4SJi5B" +
              "c2t1aS5BUEkuVERLdjEuUmVxdWVzdF9DYXB0dXJlU2NyZWVuGicuQXNrdWku" +
              "QVBJLlRES3YxLlJlc3BvbnNlX0NhcHR1cmVTY3JlZW4iABJnChRTZXRUZXN0" +
              "Q29uZmlndXJhdGlvbhItLkFza3VpLkFQSS5UREt2MS5SZXVxZXN0X1NldFRl" +
              "c3RDb25maWd1cmF0aW9uGh4uQXNrdWkuQVBJLlRES3YxLlJlc3BvbnNlX1Zv" +
              "aWQiABJZCg1TZXRNb3VzZURlbGF5EiYuQXNrdWkuQVBJLlRES3YxLlJlcXVl" +
              "c3RfU2V0TW91c2VEZWxheRoeLkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9W" +
              "b2lkIgASXwoQU2V0S2V5Ym9hcmREZWxheRIpLkFza3VpLkFQSS5UREt2MS5S" +
              "ZXF1ZXN0X1NldEtleWJvYXJkRGVsYXkaHi5Bc2t1aS5BUEkuVERLdjEuUmVz" +
              "cG9uc2VfVm9pZCIAEmkKFUdldERpc3BsYXlJbmZvcm1hdGlvbhIdLkFza3Vp" +
              "LkFQSS5UREt2MS5SZXF1ZXN0X1ZvaWQaLy5Bc2t1aS5BUEkuVERLdjEuUmVz" +
              "cG9uc2VfR2V0RGlzcGxheUluZm9ybWF0aW9uIgASXwoQR2V0TW91c2VQb3Np" +
              "dGlvbhIdLkFza3VpLkFQSS5UREt2MS5SZXF1ZXN0X1ZvaWQaKi5Bc2t1aS5B" +
              "UEkuVERLdjEuUmVzcG9uc2VfR2V0TW91c2VQb3NpdGlvbiIAEmUKDkdldFBy" +
              "b2Nlc3NMaXN0EicuQXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfR2V0UHJvY2Vz" +
              "c0xpc3QaKC5Bc2t1aS5BUEkuVERLdjEuUmVzcG9uc2VfR2V0UHJvY2Vzc0xp" +
              "c3QiABJiCg1HZXRXaW5kb3dMaXN0EiYuQXNrdWkuQVBJLlRES3YxLlJlcXVl" +
              "c3RfR2V0V2luZG93TGlzdBonLkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9H" +
              "ZXRXaW5kb3dMaXN0IgASbQoXR2V0QXV0b21hdGlvblRhcmdldExpc3QSHS5B" +
              "c2t1aS5BUEkuVERLdjEuUmVxdWVzdF9Wb2lkGjEuQXNrdWkuQVBJLlRES3Yx" +
              "LlJlc3BvbnNlX0dldEF1dG9tYXRpb25UYXJnZXRMaXN0IgASXwoQU2V0QWN0" +
              "aXZlRGlzcGxheRIpLkFza3VpLkFQSS5UREt2MS5SZXF1ZXN0X1NldEFjdGl2" +
              "ZURpc3BsYXkaHi5Bc2t1aS5BUEkuVERLdjEuUmVzcG9uc2VfVm9pZCIAEl0K" +
              "D1NldEFjdGl2ZVdpbmRvdxIoLkFza3VpLkFQSS5UREt2MS5SZXF1ZXN0X1Nl" +
              "dEFjdGl2ZVdpbmRvdxoeLkFza3VpLkFQSS5UREt2MS5SZXNwb25zZV9Wb2lk" +
              "IgAScQoZU2V0QWN0aXZlQXV0b21hdGlvblRhcmdldBIyLkFza3VpLkFQSS5U" +
              "REt2MS5SZXF1ZXN0X1NldEFjdGl2ZUF1dG9tYXRpb25UYXJnZXQaHi5Bc2t1" +
              "aS5BUEkuVERLdjEuUmVzcG9uc2VfVm9pZCIAElMKCEdldENvbG9yEiEuQXNr" +
              "dWkuQVBJLlRES3YxLlJlcXVlc3RfR2V0Q29sb3IaIi5Bc2t1aS5BUEkuVERL" +
              "djEuUmVzcG9uc2VfR2V0Q29sb3IiABJiCg1HZXRQaXhlbENvbG9yEiYuQXNr" +
              "dWkuQVBJLlRES3YxLlJlcXVlc3RfR2V0UGl4ZWxDb2xvchonLkFza3VpLkFQ" +
              "SS5UREt2MS5SZXNwb25zZV9HZXRQaXhlbENvbG9yIgASXQoPU2V0RGlzcGxh" +
              "eUxhYmVsEiguQXNrdWkuQVBJLlRES3YxLlJlcXVlc3RfU2V0RGlzcGxheUxh" +
              "YmVsGh4uQXNrdWkuQVBJLlRES3YxLlJlc3BvbnNlX1ZvaWQiAEIeqgIbQXNr" +
              "VUkuSW50ZXJvcC5Db250cm9sbGVyLlYxYgZwcm90bzM=");
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(PollEventID), typeof(MouseButton), typeof(ActionClassID), typeof(MouseWheelDeltaType), typeof(MouseWheelScrollDirection), typeof(TypingSpeedValue), typeof(AutomationTargetType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(Void), Void.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_Void), Request_Void.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_Void), Response_Void.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Size2), Size2.Parser, new[]{ "Width", "Height" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Delta2), Delta2.Parser, new[]{ "X", "Y" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Coordinate2), Coordinate2.Parser, new[]{ "X", "Y" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Rectangle), Rectangle.Parser, new[]{ "Left", "Top", "Right", "Bottom" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Bitmap), Bitmap.Parser, new[]{ "Width", "Height", "LineWidth", "BitsPerPixel", "BytesPerPixel", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Color), Color.Parser, new[]{ "R", "G", "B" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(GUID), GUID.Parser, new[]{ "HighPart", "LowPart" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SessionInfo), SessionInfo.Parser, new[]{ "SessionGUID", "SessionID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(CaptureArea), CaptureArea.Parser, new[]{ "Size", "Coordinate" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(CaptureParameters), CaptureParameters.Parser, new[]{ "DisplayID", "CaptureArea" }, new[]{ "DisplayID", "CaptureArea" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(PollEventParameters_ActionFinished), PollEventParameters_ActionFinished.Parser, new[]{ "ActionID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(PollEventParameters), PollEventParameters.Parser, new[]{ "ActionFinished" }, new[]{ "DataOf" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_Wait), ActionParameters_Wait.Parser, new[]{ "Milliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_MouseButton_Press), ActionParameters_MouseButton_Press.Parser, new[]{ "MouseButton" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_MouseButton_Release), ActionParameters_MouseButton_Release.Parser, new[]{ "MouseButton" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_MouseButton_PressAndRelease), ActionParameters_MouseButton_PressAndRelease.Parser, new[]{ "MouseButton", "Count" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_MouseWheelScroll), ActionParameters_MouseWheelScroll.Parser, new[]{ "Direction", "DeltaType", "Delta", "Milliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_MouseMove), ActionParameters_MouseMove.Parser, new[]{ "Position", "Milliseconds" }, new[]{ "Milliseconds" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_MouseMove_Delta), ActionParameters_MouseMove_Delta.Parser, new[]{ "Delta", "Milliseconds" }, new[]{ "Milliseconds" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_KeyboardKey_Press), ActionParameters_KeyboardKey_Press.Parser, new[]{ "KeyName", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_KeyboardKey_Release), ActionParameters_KeyboardKey_Release.Parser, new[]{ "KeyName", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_KeyboardKey_PressAndRelease), ActionParameters_KeyboardKey_PressAndRelease.Parser, new[]{ "KeyName", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_KeyboardKeys_Press), ActionParameters_KeyboardKeys_Press.Parser, new[]{ "KeyNames", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_KeyboardKeys_Release), ActionParameters_KeyboardKeys_Release.Parser, new[]{ "KeyNames", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_KeyboardKeys_PressAndRelease), ActionParameters_KeyboardKeys_PressAndRelease.Parser, new[]{ "KeyNames", "ModifierKeyNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_KeyboardType_Text), ActionParameters_KeyboardType_Text.Parser, new[]{ "Text", "TypingSpeedValue", "TypingSpeed" }, new[]{ "TypingSpeed" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_KeyboardType_UnicodeText), ActionParameters_KeyboardType_UnicodeText.Parser, new[]{ "Text", "TypingSpeedValue", "TypingSpeed" }, new[]{ "TypingSpeed" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters_RunCommand), ActionParameters_RunCommand.Parser, new[]{ "Command", "TimeoutInMilliseconds" }, new[]{ "TimeoutInMilliseconds" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ActionParameters), ActionParameters.Parser, new[]{ "None", "Wait", "MouseButtonPress", "MouseButtonRelease", "MouseButtonPressAndRelease", "MouseWheelScroll", "MouseMove", "MouseMoveDelta", "KeyboardKeyPress", "KeyboardKeyRelease", "KeyboardKeyPressAndRelease", "KeyboardKeysPress", "KeyboardKeysRelease", "KeyboardKeysPressAndRelease", "KeyboardTypeText", "KeyboardTypeUnicodeText", "Runcommand" }, new[]{ "DataOf" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_StartSession), Request_StartSession.Parser, new[]{ "SessionGUID", "ImmediateExecution" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_StartSession), Response_StartSession.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_EndSession), Request_EndSession.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_Send), Request_Send.Parser, new[]{ "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_Poll), Request_Poll.Parser, new[]{ "SessionInfo", "PollEventID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_StartExecution), Request_StartExecution.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_StopExecution), Request_StopExecution.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_Send), Response_Send.Parser, new[]{ "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_Poll), Response_Poll.Parser, new[]{ "PollEventID", "PollEventParameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_RunRecordedAction), Request_RunRecordedAction.Parser, new[]{ "SessionInfo", "ActionClassID", "ActionParameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_RunRecordedAction), Response_RunRecordedAction.Parser, new[]{ "ActionID", "RequiredMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_ScheduleBatchedAction), Request_ScheduleBatchedAction.Parser, new[]{ "SessionInfo", "ActionClassID", "ActionParameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_ScheduleBatchedAction), Response_ScheduleBatchedAction.Parser, new[]{ "ActionID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_GetActionCount), Request_GetActionCount.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetActionCount), Response_GetActionCount.Parser, new[]{ "ActionCount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_GetAction), Request_GetAction.Parser, new[]{ "SessionInfo", "ActionIndex" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetAction), Response_GetAction.Parser, new[]{ "ActionID", "ActionClassID", "ActionParameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_RemoveAction), Request_RemoveAction.Parser, new[]{ "SessionInfo", "ActionID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_RemoveAllActions), Request_RemoveAllActions.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_StartBatchRun), Request_StartBatchRun.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_StopBatchRun), Request_StopBatchRun.Parser, new[]{ "SessionInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_CaptureScreen), Request_CaptureScreen.Parser, new[]{ "SessionInfo", "CaptureParameters" }, new[]{ "CaptureParameters" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_CaptureScreen), Response_CaptureScreen.Parser, new[]{ "Bitmap" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetContinuousCapturedScreen), Response_GetContinuousCapturedScreen.Parser, new[]{ "Bitmap" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Reuqest_SetTestConfiguration), Reuqest_SetTestConfiguration.Parser, new[]{ "SessionInfo", "DefaultCaptureParameters", "MouseDelayInMilliseconds", "KeyboardDelayInMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_SetMouseDelay), Request_SetMouseDelay.Parser, new[]{ "SessionInfo", "DelayInMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_SetKeyboardDelay), Request_SetKeyboardDelay.Parser, new[]{ "SessionInfo", "DelayInMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DisplayInformation), DisplayInformation.Parser, new[]{ "DisplayID", "Name", "SizeInPixels", "VirtualScreenRectangle" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetDisplayInformation), Response_GetDisplayInformation.Parser, new[]{ "Displays", "VirtualScreenRectangle" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetMousePosition), Response_GetMousePosition.Parser, new[]{ "X", "Y" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ProcessInfoExtended), ProcessInfoExtended.Parser, new[]{ "HasWindow" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ProcessInfo), ProcessInfo.Parser, new[]{ "ID", "Name", "ExtendedInfo" }, new[]{ "ExtendedInfo" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_GetProcessList), Request_GetProcessList.Parser, new[]{ "GetExtendedInfo" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetProcessList), Response_GetProcessList.Parser, new[]{ "Processes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_GetWindowList), Request_GetWindowList.Parser, new[]{ "ProcessID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(WindowInfo), WindowInfo.Parser, new[]{ "ID", "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetWindowList), Response_GetWindowList.Parser, new[]{ "Windows" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_SetActiveDisplay), Request_SetActiveDisplay.Parser, new[]{ "DisplayID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_SetActiveWindow), Request_SetActiveWindow.Parser, new[]{ "ProcessID", "WindowID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(AutomationTarget), AutomationTarget.Parser, new[]{ "ID", "Type", "Name", "Active" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetAutomationTargetList), Response_GetAutomationTargetList.Parser, new[]{ "Targets" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_SetActiveAutomationTarget), Request_SetActiveAutomationTarget.Parser, new[]{ "ID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_GetColor), Request_GetColor.Parser, new[]{ "X", "Y", "Bitmap" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetColor), Response_GetColor.Parser, new[]{ "Color" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_GetPixelColor), Request_GetPixelColor.Parser, new[]{ "X", "Y" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Response_GetPixelColor), Response_GetPixelColor.Parser, new[]{ "Color" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(Request_SetDisplayLabel), Request_SetDisplayLabel.Parser, new[]{ "SessionInfo", "DisplayID", "Label" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
