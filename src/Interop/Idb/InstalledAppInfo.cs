#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace BridaVan.Interop.Idb {
  #region Messages

  /// <summary>
  /// Provides information on the application that's installed
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class InstalledAppInfo : pb::IMessage<InstalledAppInfo>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<InstalledAppInfo> _parser = new pb::MessageParser<InstalledAppInfo>(() => new InstalledAppInfo());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pb::MessageParser<InstalledAppInfo> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 11 is this message's position among the message types in the file descriptor, so it
      // has to match the order of messages in the schema.
      get { return global::BridaVan.Interop.Idb.IdbReflection.Descriptor.MessageTypes[11]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    #region Nested types
    /// <summary>
    /// The current running state of a process that is associated with an application.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static partial class Types {
      /// <summary>
      /// Unknown = 0 is the value an unset field reads as, which is why writes, merges and hashing
      /// treat it as absent.
      /// </summary>
      public enum AppProcessState {
        /// <summary>
        /// Default enum value. Value used if the `ProcessState` field is unset or if the app is UNKNOWN.
        /// </summary>
        [pbr::OriginalName("UNKNOWN")] Unknown = 0,
        /// <summary>
        /// If the app is in the NOT_RUNNING state, SBApplication.processIdentifier is set to 0 and SBApplication.running is set to false.
        /// </summary>
        [pbr::OriginalName("NOT_RUNNING")] NotRunning = 1,
        /// <summary>
        /// If the app is in the RUNNING state and has no pid, SBApplication.processIdentifier is set to 0 and SBApplication.running is set to true.
        /// This state is applicable for most iOS apps that do not have an explicit process associated with it.
        /// You can ignore this state for most iOS apps.
        /// </summary>
        [pbr::OriginalName("RUNNING")] Running = 2,
      }

    }
    #endregion

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public InstalledAppInfo() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public InstalledAppInfo(InstalledAppInfo other) : this() {
      bundleId_ = other.bundleId_;
      name_ = other.name_;
      // The list is cloned so the copy and the source never share one RepeatedField, while the
      // strings themselves are immutable and can be shared.
      architectures_ = other.architectures_.Clone();
      installType_ = other.installType_;
      processState_ = other.processState_;
      debuggable_ = other.debuggable_;
      processIdentifier_ = other.processIdentifier_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public InstalledAppInfo Clone() {
      return new InstalledAppInfo(this);
    }

    /// <summary>Field number for the "bundle_id" field.</summary>
    public const int BundleIdFieldNumber = 1;
    private string bundleId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public string BundleId {
      get { return bundleId_; }
      set {
        // A null value throws, which keeps every string field non-null so the Length checks
        // elsewhere never fail on null.
        bundleId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "name" field.</summary>
    public const int NameFieldNumber = 2;
    private string name_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public string Name {
      get { return name_; }
      set {
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "architectures" field.</summary>
    public const int ArchitecturesFieldNumber = 3;
    /// <summary>
    /// 26 is the full tag for field 3 with wire type 2, with each string written under its own tag.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_architectures_codec
        = pb::FieldCodec.ForString(26);
    private readonly pbc::RepeatedField<string> architectures_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<string> Architectures {
      get { return architectures_; }
    }

    /// <summary>Field number for the "install_type" field.</summary>
    public const int InstallTypeFieldNumber = 4;
    private string installType_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public string InstallType {
      get { return installType_; }
      set {
        installType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "process_state" field.</summary>
    public const int ProcessStateFieldNumber = 5;
    private global::BridaVan.Interop.Idb.InstalledAppInfo.Types.AppProcessState processState_ = global::BridaVan.Interop.Idb.InstalledAppInfo.Types.AppProcessState.Unknown;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::BridaVan.Interop.Idb.InstalledAppInfo.Types.AppProcessState ProcessState {
      get { return processState_; }
      set {
        processState_ = value;
      }
    }

    /// <summary>Field number for the "debuggable" field.</summary>
    public const int DebuggableFieldNumber = 6;
    private bool debuggable_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Debuggable {
      get { return debuggable_; }
      set {
        debuggable_ = value;
      }
    }

    /// <summary>Field number for the "process_identifier" field.</summary>
    public const int ProcessIdentifierFieldNumber = 7;
    private ulong processIdentifier_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public ulong ProcessIdentifier {
      get { return processIdentifier_; }
      set {
        processIdentifier_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as InstalledAppInfo);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Equals(InstalledAppInfo other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (BundleId != other.BundleId) return false;
      if (Name != other.Name) return false;
      // Element order matters, so ["a","b"] and ["b","a"] are not equal.
      if(!architectures_.Equals(other.architectures_)) return false;
      if (InstallType != other.InstallType) return false;
      if (ProcessState != other.ProcessState) return false;
      if (Debuggable != other.Debuggable) return false;
      if (ProcessIdentifier != other.ProcessIdentifier) return false;
      // Unknown fields take part in equality, so two messages with equal known fields can still
      // differ.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Default values are skipped, which keeps the hash the same for messages that Equals treats
      // as equal.
      if (BundleId.Length != 0) hash ^= BundleId.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      hash ^= architectures_.GetHashCode();
      if (InstallType.Length != 0) hash ^= InstallType.GetHashCode();
      if (ProcessState != global::BridaVan.Interop.Idb.InstalledAppInfo.Types.AppProcessState.Unknown) hash ^= ProcessState.GetHashCode();
      if (Debuggable != false) hash ^= Debuggable.GetHashCode();
      if (ProcessIdentifier != 0UL) hash ^= ProcessIdentifier.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields holding their default value ("", Unknown, false, 0) are not written, so a reader
      // cannot tell an unset field from one set to its default.
      if (BundleId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(BundleId);
      }
      if (Name.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Name);
      }
      architectures_.WriteTo(ref output, _repeated_architectures_codec);
      if (InstallType.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(InstallType);
      }
      if (ProcessState != global::BridaVan.Interop.Idb.InstalledAppInfo.Types.AppProcessState.Unknown) {
        output.WriteRawTag(40);
        output.WriteEnum((int) ProcessState);
      }
      if (Debuggable != false) {
        output.WriteRawTag(48);
        output.WriteBool(Debuggable);
      }
      if (ProcessIdentifier != 0UL) {
        output.WriteRawTag(56);
        output.WriteUInt64(ProcessIdentifier);
      }
      // Unknown fields are written last, after all known fields in ascending field-number order.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// This must count exactly the bytes InternalWriteTo emits, with the same default-value skips.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Every tag here fits in one byte because all field numbers are below 16. For example, a
      // 5-character ASCII BundleId adds 1 tag byte + 1 length byte + 5 bytes = 7.
      if (BundleId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(BundleId);
      }
      if (Name.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      size += architectures_.CalculateSize(_repeated_architectures_codec);
      if (InstallType.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InstallType);
      }
      if (ProcessState != global::BridaVan.Interop.Idb.InstalledAppInfo.Types.AppProcessState.Unknown) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ProcessState);
      }
      if (Debuggable != false) {
        // One byte for tag 48 plus one byte for the bool varint.
        size += 1 + 1;
      }
      if (ProcessIdentifier != 0UL) {
        // A ulong varint takes from 1 to 10 bytes, so a large process identifier can cost up to 11
        // bytes with its tag.
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(ProcessIdentifier);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(InstalledAppInfo other) {
      // Merging null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // An empty or default field in other leaves this message's value alone, so MergeFrom can
      // never reset a field to its default.
      if (other.BundleId.Length != 0) {
        BundleId = other.BundleId;
      }
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      // Architectures from other are appended after the existing entries, so merging the same
      // message twice doubles them.
      architectures_.Add(other.architectures_);
      if (other.InstallType.Length != 0) {
        InstallType = other.InstallType;
      }
      if (other.ProcessState != global::BridaVan.Interop.Idb.InstalledAppInfo.Types.AppProcessState.Unknown) {
        ProcessState = other.ProcessState;
      }
      if (other.Debuggable != false) {
        Debuggable = other.Debuggable;
      }
      if (other.ProcessIdentifier != 0UL) {
        ProcessIdentifier = other.ProcessIdentifier;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag yields 0 only at the end of the input or of the current length-limited message,
      // which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group, so returning here leaves that tag for the enclosing
      // group's parser instead of reading past it.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognized tags are kept rather than dropped, so a parse followed by a write
            // carries them through unchanged.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // Each tag is the field number shifted left by 3 plus the wire type: 10 is field 1 with
          // wire type 2 (length-delimited), and 40 is field 5 with wire type 0 (varint).
          case 10: {
            BundleId = input.ReadString();
            break;
          }
          case 18: {
            Name = input.ReadString();
            break;
          }
          case 26: {
            // A string entry appends and never replaces, so repeated tag 26 entries accumulate in
            // order, while a repeated single-value tag such as 10 overwrites and the last one
            // wins.
            architectures_.AddEntriesFrom(ref input, _repeated_architectures_codec);
            break;
          }
          case 34: {
            InstallType = input.ReadString();
            break;
          }
          case 40: {
            // The raw number is cast without a range check, so a value outside Unknown, NotRunning
            // and Running stays as its number and is written back unchanged.
            ProcessState = (global::BridaVan.Interop.Idb.InstalledAppInfo.Types.AppProcessState) input.ReadEnum();
            break;
          }
          case 48: {
            Debuggable = input.ReadBool();
            break;
          }
          case 56: {
            ProcessIdentifier = input.ReadUInt64();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
