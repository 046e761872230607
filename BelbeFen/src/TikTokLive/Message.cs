/*
 * Holds one protobuf record with six fields and converts it to and from the protobuf wire format
 * through Google.Protobuf. The six fields are a string, a byte payload, two 64-bit integers, a
 * 32-bit integer and a flag. Parsing goes through the static Parser, which creates an empty
 * instance and fills it via InternalMergeFrom. Writing goes through WriteTo into InternalWriteTo,
 * and CalculateSize must predict that output byte for byte. Fields holding their default (empty
 * string or bytes, zero, false) are skipped when writing, hashing and merging. Tags this type does
 * not recognise are kept in _unknownFields, so they survive a read-then-write round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace TikTokLive {

  #region Messages
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class Message : pb::IMessage<Message>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser; its factory builds a fresh Message for every parse, so parsed instances
    /// share no state through it.
    /// </summary>
    private static readonly pb::MessageParser<Message> _parser = new pb::MessageParser<Message>(() => new Message());
    /// <summary>
    /// Stays null until an unrecognised field is parsed or merged in; Equals, GetHashCode,
    /// InternalWriteTo and CalculateSize each check for or tolerate null here.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Message> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Takes this type's schema from position 3 of TiktokReflection's message list; if that order
      // changes, reflection and ToString would describe the wrong fields.
      get { return global::TikTokLive.TiktokReflection.Descriptor.MessageTypes[3]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Message() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Message(Message other) : this() {
      // Strings and ByteString are immutable, so sharing the same instances with other does not
      // let a later change to one message appear in the other.
      method_ = other.method_;
      payload_ = other.payload_;
      msgId_ = other.msgId_;
      msgType_ = other.msgType_;
      offset_ = other.offset_;
      needWrdsStore_ = other.needWrdsStore_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Message Clone() {
      return new Message(this);
    }

    /// <summary>Field number for the "method" field.</summary>
    public const int MethodFieldNumber = 1;
    /// <summary>
    /// Never null: it starts empty and the setter throws ArgumentNullException on null. An empty
    /// value counts as unset and is not written.
    /// </summary>
    private string method_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Method {
      get { return method_; }
      set {
        method_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "payload" field.</summary>
    public const int PayloadFieldNumber = 2;
    /// <summary>
    /// Starts as ByteString.Empty so Payload.Length can be read without a null check; null is
    /// refused the same way as for Method.
    /// </summary>
    private pb::ByteString payload_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString Payload {
      get { return payload_; }
      set {
        payload_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "msgId" field.</summary>
    public const int MsgIdFieldNumber = 3;
    private long msgId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long MsgId {
      get { return msgId_; }
      set {
        msgId_ = value;
      }
    }

    /// <summary>Field number for the "msgType" field.</summary>
    public const int MsgTypeFieldNumber = 4;
    /// <summary>
    /// Encoded as a varint; a negative value is sign-extended to 64 bits, so -1 costs 10 bytes on
    /// the wire instead of 1.
    /// </summary>
    private int msgType_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MsgType {
      get { return msgType_; }
      set {
        msgType_ = value;
      }
    }

    /// <summary>Field number for the "offset" field.</summary>
    public const int OffsetFieldNumber = 5;
    private long offset_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Offset {
      get { return offset_; }
      set {
        offset_ = value;
      }
    }

    /// <summary>Field number for the "needWrdsStore" field.</summary>
    public const int NeedWrdsStoreFieldNumber = 6;
    private bool needWrdsStore_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool NeedWrdsStore {
      get { return needWrdsStore_; }
      set {
        needWrdsStore_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Anything that is not a Message, null included, becomes null through the as cast and so
      // compares unequal.
      return Equals(other as Message);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Message other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // ByteString's == compares contents, not references. Unknown fields must match as well, so
      // two messages that differ only in unrecognised fields are not equal.
      if (Method != other.Method) return false;
      if (Payload != other.Payload) return false;
      if (MsgId != other.MsgId) return false;
      if (MsgType != other.MsgType) return false;
      if (Offset != other.Offset) return false;
      if (NeedWrdsStore != other.NeedWrdsStore) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Default-valued fields add nothing, so a message with all defaults and no unknown fields
      // hashes to exactly 1.
      int hash = 1;
      if (Method.Length != 0) hash ^= Method.GetHashCode();
      if (Payload.Length != 0) hash ^= Payload.GetHashCode();
      if (MsgId != 0L) hash ^= MsgId.GetHashCode();
      if (MsgType != 0) hash ^= MsgType.GetHashCode();
      if (Offset != 0L) hash ^= Offset.GetHashCode();
      if (NeedWrdsStore != false) hash ^= NeedWrdsStore.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text for debugging; the DebuggerDisplay attribute on the class shows this
      // same string.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Passes the stream to the library, which calls InternalWriteTo below with a WriteContext
      // over the stream's buffer.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is (field number << 3) | wire type. Thus 10 is field 1 and 18 is field 2, both
      // length-delimited (2), while 24, 32, 40 and 48 are fields 3 to 6 as varints (0). Fields go
      // out in number order.
      if (Method.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Method);
      }
      if (Payload.Length != 0) {
        output.WriteRawTag(18);
        output.WriteBytes(Payload);
      }
      if (MsgId != 0L) {
        output.WriteRawTag(24);
        output.WriteInt64(MsgId);
      }
      if (MsgType != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(MsgType);
      }
      if (Offset != 0L) {
        output.WriteRawTag(40);
        output.WriteInt64(Offset);
      }
      if (NeedWrdsStore != false) {
        output.WriteRawTag(48);
        output.WriteBool(NeedWrdsStore);
      }
      // Unknown fields are appended last, re-emitting whatever a parse could not map to fields 1
      // to 6.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must equal what InternalWriteTo emits, because a containing message takes this record's
      // length prefix from it. Each present field costs a one-byte tag plus its value. For
      // example, Method "abc" adds 1 + 1 length byte + 3 = 5, MsgId 300 adds 1 + 2 = 3, and a true
      // flag adds 1 + 1 = 2.
      int size = 0;
      if (Method.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Method);
      }
      if (Payload.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(Payload);
      }
      if (MsgId != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(MsgId);
      }
      if (MsgType != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MsgType);
      }
      if (Offset != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Offset);
      }
      if (NeedWrdsStore != false) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Message other) {
      // A null source is ignored. Only non-default values overwrite, so merging can never reset a
      // field to empty, zero or false, and the unknown fields from both sides are combined.
      if (other == null) {
        return;
      }
      if (other.Method.Length != 0) {
        Method = other.Method;
      }
      if (other.Payload.Length != 0) {
        Payload = other.Payload;
      }
      if (other.MsgId != 0L) {
        MsgId = other.MsgId;
      }
      if (other.MsgType != 0) {
        MsgType = other.MsgType;
      }
      if (other.Offset != 0L) {
        Offset = other.Offset;
      }
      if (other.NeedWrdsStore != false) {
        NeedWrdsStore = other.NeedWrdsStore;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Fields absent from the input keep their current values, because parsing merges into this
      // instance rather than clearing it first.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reading stops when ReadTag returns 0 at the end of the input or of the current length
      // limit. If a field appears twice, the later value overwrites the earlier one.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag not listed is stored in _unknownFields instead of failing the parse. That
            // includes a known field sent with another wire type, such as field 3 as
            // length-delimited (tag 26).
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // The length-prefixed bytes are decoded as UTF-8 text.
            Method = input.ReadString();
            break;
          }
          case 18: {
            Payload = input.ReadBytes();
            break;
          }
          case 24: {
            MsgId = input.ReadInt64();
            break;
          }
          case 32: {
            MsgType = input.ReadInt32();
            break;
          }
          case 40: {
            Offset = input.ReadInt64();
            break;
          }
          case 48: {
            // Any nonzero varint reads as true.
            NeedWrdsStore = input.ReadBool();
            break;
          }
        }
      }
    }
  }
  #endregion
}

#endregion Designer generated code
