/*
 * Holds one protobuf response made of a repeated list of Message records, several numeric and
 * string fields, a string-to-string map and two flags, and converts it to and from the protobuf
 * wire format. Parsing runs through the static Parser into InternalMergeFrom, which hands each
 * field-1 record to Message.Parser. As a result, every nested Message is decoded by that class's
 * own InternalMergeFrom. Writing runs WriteTo into InternalWriteTo, and CalculateSize must match
 * that output exactly, including the nested records' sizes. Scalar fields at their default are
 * skipped, while the list and map are appended to or merged rather than replaced. Unrecognised
 * tags are kept and written back after the known fields.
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
  public sealed class WebcastResponse : pb::IMessage<WebcastResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser whose factory returns a new empty WebcastResponse for each parse.
    /// </summary>
    private static readonly pb::MessageParser<WebcastResponse> _parser = new pb::MessageParser<WebcastResponse>(() => new WebcastResponse());
    /// <summary>
    /// Null until an unrecognised tag is parsed or merged in; every member that reads it checks for
    /// null or uses the null-tolerant static Equals.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<WebcastResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Takes the schema from position 2 of TiktokReflection's message list, one place before
      // Message's entry 3. The index must follow that descriptor's order.
      get { return global::TikTokLive.TiktokReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WebcastResponse() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WebcastResponse(WebcastResponse other) : this() {
      // The list and map are copied through their Clone methods, so adding, removing or replacing
      // entries in the copy leaves the original's collections unchanged. Strings are immutable and
      // can be shared.
      messages_ = other.messages_.Clone();
      cursor_ = other.cursor_;
      fetchInterval_ = other.fetchInterval_;
      now_ = other.now_;
      internalExt_ = other.internalExt_;
      fetchType_ = other.fetchType_;
      routeParams_ = other.routeParams_.Clone();
      heartbeatDuration_ = other.heartbeatDuration_;
      needAck_ = other.needAck_;
      pushServer_ = other.pushServer_;
      liveCursor_ = other.liveCursor_;
      historyNoMore_ = other.historyNoMore_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WebcastResponse Clone() {
      return new WebcastResponse(this);
    }

    /// <summary>Field number for the "messages" field.</summary>
    public const int MessagesFieldNumber = 1;
    /// <summary>
    /// Codec for field 1. Each element is written as tag 10 (field 1, length-delimited), then the
    /// element's size and bytes, and is read back with Message.Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::TikTokLive.Message> _repeated_messages_codec
        = pb::FieldCodec.ForMessage(10, global::TikTokLive.Message.Parser);
    /// <summary>
    /// Exposed without a setter and never null; callers edit the list in place, and it is empty
    /// when the input has no field-1 records.
    /// </summary>
    private readonly pbc::RepeatedField<global::TikTokLive.Message> messages_ = new pbc::RepeatedField<global::TikTokLive.Message>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::TikTokLive.Message> Messages {
      get { return messages_; }
    }

    /// <summary>Field number for the "cursor" field.</summary>
    public const int CursorFieldNumber = 2;
    /// <summary>
    /// Never null: it defaults to empty and the setter throws on null. An empty value is treated as
    /// unset and not written.
    /// </summary>
    private string cursor_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Cursor {
      get { return cursor_; }
      set {
        cursor_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "fetchInterval" field.</summary>
    public const int FetchIntervalFieldNumber = 3;
    /// <summary>
    /// Unsigned varint: values below 128 take one byte, and the largest possible value takes ten.
    /// </summary>
    private ulong fetchInterval_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong FetchInterval {
      get { return fetchInterval_; }
      set {
        fetchInterval_ = value;
      }
    }

    /// <summary>Field number for the "now" field.</summary>
    public const int NowFieldNumber = 4;
    private ulong now_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong Now {
      get { return now_; }
      set {
        now_ = value;
      }
    }

    /// <summary>Field number for the "internalExt" field.</summary>
    public const int InternalExtFieldNumber = 5;
    private string internalExt_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string InternalExt {
      get { return internalExt_; }
      set {
        internalExt_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "fetchType" field.</summary>
    public const int FetchTypeFieldNumber = 6;
    /// <summary>
    /// Unsigned 32-bit varint, so unlike a negative Message.MsgType it never needs more than five
    /// bytes.
    /// </summary>
    private uint fetchType_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint FetchType {
      get { return fetchType_; }
      set {
        fetchType_ = value;
      }
    }

    /// <summary>Field number for the "routeParams" field.</summary>
    public const int RouteParamsFieldNumber = 7;
    /// <summary>
    /// Map entries travel as field 7 with tag 58 (7 &lt;&lt; 3 | 2). Inside each entry the key uses
    /// tag 10 and the value tag 18, and a missing key or value becomes the empty string.
    /// </summary>
    private static readonly pbc::MapField<string, string>.Codec _map_routeParams_codec
        = new pbc::MapField<string, string>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForString(18, ""), 58);
    /// <summary>
    /// Like Messages, there is no setter and it is never null. When the wire repeats a key, the
    /// later entry replaces the earlier one.
    /// </summary>
    private readonly pbc::MapField<string, string> routeParams_ = new pbc::MapField<string, string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<string, string> RouteParams {
      get { return routeParams_; }
    }

    /// <summary>Field number for the "heartbeatDuration" field.</summary>
    public const int HeartbeatDurationFieldNumber = 8;
    private ulong heartbeatDuration_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong HeartbeatDuration {
      get { return heartbeatDuration_; }
      set {
        heartbeatDuration_ = value;
      }
    }

    /// <summary>Field number for the "needAck" field.</summary>
    public const int NeedAckFieldNumber = 9;
    /// <summary>
    /// Written as the single varint byte 1 only when true; false is never written.
    /// </summary>
    private bool needAck_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool NeedAck {
      get { return needAck_; }
      set {
        needAck_ = value;
      }
    }

    /// <summary>Field number for the "pushServer" field.</summary>
    public const int PushServerFieldNumber = 10;
    private string pushServer_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string PushServer {
      get { return pushServer_; }
      set {
        pushServer_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "liveCursor" field.</summary>
    public const int LiveCursorFieldNumber = 11;
    private string liveCursor_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string LiveCursor {
      get { return liveCursor_; }
      set {
        liveCursor_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "historyNoMore" field.</summary>
    public const int HistoryNoMoreFieldNumber = 12;
    private bool historyNoMore_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HistoryNoMore {
      get { return historyNoMore_; }
      set {
        historyNoMore_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Anything that is not a WebcastResponse, null included, becomes null through the as cast
      // and so compares unequal.
      return Equals(other as WebcastResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(WebcastResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The list is compared element by element in order, using Message.Equals for each pair. One
      // extra, missing or reordered record makes the responses unequal.
      if(!messages_.Equals(other.messages_)) return false;
      if (Cursor != other.Cursor) return false;
      if (FetchInterval != other.FetchInterval) return false;
      if (Now != other.Now) return false;
      if (InternalExt != other.InternalExt) return false;
      if (FetchType != other.FetchType) return false;
      // Map equality compares keys and values, not insertion order.
      if (!RouteParams.Equals(other.RouteParams)) return false;
      if (HeartbeatDuration != other.HeartbeatDuration) return false;
      if (NeedAck != other.NeedAck) return false;
      if (PushServer != other.PushServer) return false;
      if (LiveCursor != other.LiveCursor) return false;
      if (HistoryNoMore != other.HistoryNoMore) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // The list and map are XORed in even when empty, while each scalar field adds nothing while
      // it holds its default.
      hash ^= messages_.GetHashCode();
      if (Cursor.Length != 0) hash ^= Cursor.GetHashCode();
      if (FetchInterval != 0UL) hash ^= FetchInterval.GetHashCode();
      if (Now != 0UL) hash ^= Now.GetHashCode();
      if (InternalExt.Length != 0) hash ^= InternalExt.GetHashCode();
      if (FetchType != 0) hash ^= FetchType.GetHashCode();
      hash ^= RouteParams.GetHashCode();
      if (HeartbeatDuration != 0UL) hash ^= HeartbeatDuration.GetHashCode();
      if (NeedAck != false) hash ^= NeedAck.GetHashCode();
      if (PushServer.Length != 0) hash ^= PushServer.GetHashCode();
      if (LiveCursor.Length != 0) hash ^= LiveCursor.GetHashCode();
      if (HistoryNoMore != false) hash ^= HistoryNoMore.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes one tag-10 record per element, each prefixed with that Message's CalculateSize, and
      // nothing at all for an empty list.
      messages_.WriteTo(ref output, _repeated_messages_codec);
      if (Cursor.Length != 0) {
        // Tags follow (field << 3) | wire type. Thus 18, 42, 82 and 90 are fields 2, 5, 10 and 11
        // as strings, while 24, 32, 48, 64, 72 and 96 are fields 3, 4, 6, 8, 9 and 12 as varints.
        output.WriteRawTag(18);
        output.WriteString(Cursor);
      }
      if (FetchInterval != 0UL) {
        output.WriteRawTag(24);
        output.WriteUInt64(FetchInterval);
      }
      if (Now != 0UL) {
        output.WriteRawTag(32);
        output.WriteUInt64(Now);
      }
      if (InternalExt.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(InternalExt);
      }
      if (FetchType != 0) {
        output.WriteRawTag(48);
        output.WriteUInt32(FetchType);
      }
      // The map is written at field 7's place in number order, with one tag-58 record per entry
      // and nothing for an empty map.
      routeParams_.WriteTo(ref output, _map_routeParams_codec);
      if (HeartbeatDuration != 0UL) {
        output.WriteRawTag(64);
        output.WriteUInt64(HeartbeatDuration);
      }
      if (NeedAck != false) {
        output.WriteRawTag(72);
        output.WriteBool(NeedAck);
      }
      if (PushServer.Length != 0) {
        output.WriteRawTag(82);
        output.WriteString(PushServer);
      }
      if (LiveCursor.Length != 0) {
        output.WriteRawTag(90);
        output.WriteString(LiveCursor);
      }
      if (HistoryNoMore != false) {
        output.WriteRawTag(96);
        output.WriteBool(HistoryNoMore);
      }
      // Unrecognised fields go last, after all twelve known fields.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Must equal what InternalWriteTo writes. The list is sized with the same codec used to
      // write it. For example, one Message whose own size is 5 adds 1 tag byte + 1 length byte + 5
      // = 7.
      size += messages_.CalculateSize(_repeated_messages_codec);
      if (Cursor.Length != 0) {
        // Every field number here is at most 12, so each tag fits in one byte. Cursor "ab"
        // therefore adds 1 + 1 + 2 = 4.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Cursor);
      }
      if (FetchInterval != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(FetchInterval);
      }
      if (Now != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(Now);
      }
      if (InternalExt.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InternalExt);
      }
      if (FetchType != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(FetchType);
      }
      // The map is sized per entry through its codec, mirroring the tag-58 records written above.
      size += routeParams_.CalculateSize(_map_routeParams_codec);
      if (HeartbeatDuration != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(HeartbeatDuration);
      }
      if (NeedAck != false) {
        // One tag byte plus the single byte for true.
        size += 1 + 1;
      }
      if (PushServer.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PushServer);
      }
      if (LiveCursor.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LiveCursor);
      }
      if (HistoryNoMore != false) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(WebcastResponse other) {
      // A null source is ignored and leaves this response unchanged.
      if (other == null) {
        return;
      }
      // Records from other are appended after the existing ones rather than replacing them, so
      // merging twice doubles them.
      messages_.Add(other.messages_);
      // Only non-default values overwrite, so a merge cannot clear a string to empty or reset a
      // number to zero.
      if (other.Cursor.Length != 0) {
        Cursor = other.Cursor;
      }
      if (other.FetchInterval != 0UL) {
        FetchInterval = other.FetchInterval;
      }
      if (other.Now != 0UL) {
        Now = other.Now;
      }
      if (other.InternalExt.Length != 0) {
        InternalExt = other.InternalExt;
      }
      if (other.FetchType != 0) {
        FetchType = other.FetchType;
      }
      // Entries from other are added, and a key present in both ends up with other's value.
      routeParams_.MergeFrom(other.routeParams_);
      if (other.HeartbeatDuration != 0UL) {
        HeartbeatDuration = other.HeartbeatDuration;
      }
      if (other.NeedAck != false) {
        NeedAck = other.NeedAck;
      }
      if (other.PushServer.Length != 0) {
        PushServer = other.PushServer;
      }
      if (other.LiveCursor.Length != 0) {
        LiveCursor = other.LiveCursor;
      }
      if (other.HistoryNoMore != false) {
        HistoryNoMore = other.HistoryNoMore;
      }
      // Unknown fields from both responses are combined rather than one set replacing the other.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Existing list entries, map entries and field values stay, and the parsed input is merged
      // on top of them.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reading stops when ReadTag returns 0 at the end of the input or current length limit. For
      // singular fields the last occurrence wins, while fields 1 and 7 accumulate.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unlisted tags are kept in _unknownFields instead of failing the parse. That includes
            // a known field with another wire type, such as field 2 sent as a varint (tag 16).
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each tag-10 record is one length-delimited Message parsed by Message.Parser and
            // appended. AddEntriesFrom also consumes directly following records with the same tag.
            messages_.AddEntriesFrom(ref input, _repeated_messages_codec);
            break;
          }
          case 18: {
            Cursor = input.ReadString();
            break;
          }
          case 24: {
            FetchInterval = input.ReadUInt64();
            break;
          }
          case 32: {
            Now = input.ReadUInt64();
            break;
          }
          case 42: {
            InternalExt = input.ReadString();
            break;
          }
          case 48: {
            FetchType = input.ReadUInt32();
            break;
          }
          case 58: {
            // Reads one key/value entry from the tag-58 record and stores it under its key.
            routeParams_.AddEntriesFrom(ref input, _map_routeParams_codec);
            break;
          }
          case 64: {
            HeartbeatDuration = input.ReadUInt64();
            break;
          }
          case 72: {
            // Any nonzero varint is read as true; zero reads as false.
            NeedAck = input.ReadBool();
            break;
          }
          case 82: {
            PushServer = input.ReadString();
            break;
          }
          case 90: {
            LiveCursor = input.ReadString();
            break;
          }
          case 96: {
            HistoryNoMore = input.ReadBool();
            break;
          }
        }
      }
    }
  }
  #endregion
}

#endregion Designer generated code
