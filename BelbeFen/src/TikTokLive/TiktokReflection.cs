/*
 * Builds the protobuf FileDescriptor for the TikTokLive message schema and exposes it for
 * reflection. A static constructor decodes an embedded base64 blob into a serialized file
 * descriptor. It passes those bytes to FileDescriptor.FromGeneratedCode with a table that links
 * each message to its CLR class, its static Parser and its property names. The table covers twelve
 * messages, from PushFrame and WebcastResponse to the chat, like, gift, member and social
 * messages, plus the User, AvatarImage and GiftStruct types. The encoded schema and that table
 * must stay in step, since the library pairs them by position.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace TikTokLive {

  /// <summary>Holder for reflection information generated from tiktok.proto</summary>
  public static class TiktokReflection {

    #region Descriptor
    /// <summary>
    /// Assigned only by the static constructor. The runtime runs that constructor before any static
    /// member is first used, so a reader never sees this unset. If construction throws, every later
    /// access to the class fails with TypeInitializationException.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Returns the same descriptor instance on every call. Use it for schema-level work such as
    /// finding a message type by name or reading field metadata.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }

    /// <summary>
    /// The runtime runs this once per process, and thread-safely, before the first use of the
    /// class. The steps must stay in this order because the descriptor can only be built after its
    /// bytes are decoded.
    /// </summary>
    static TiktokReflection() {
      // The chunks are joined into one string before decoding because base64 is decoded as a
      // whole. The result is the serialized schema of tiktok.proto, not message data. Changing any
      // chunk makes decoding or descriptor parsing throw, and then the class cannot initialize.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cgx0aWt0b2sucHJvdG8SClRpa1Rva0xpdmUirgEKCVB1c2hGcmFtZRINCgVz",
            "ZXFJZBgBIAEoBBINCgVsb2dJZBgCIAEoBBIPCgdzZXJ2aWNlGAMgASgEEg4K",
            "Bm1ldGhvZBgEIAEoBBIjCgdoZWFkZXJzGAUgAygLMhIuVGlrVG9rTGl2ZS5I",
            "ZWFkZXISFwoPcGF5bG9hZEVuY29kaW5nGAYgASgJEhMKC3BheWxvYWRUeXBl",
            "GAcgASgJEg8KB3BheWxvYWQYCCABKAwiJAoGSGVhZGVyEgsKA2tleRgBIAEo",
            "CRINCgV2YWx1ZRgCIAEoCSL2AgoPV2ViY2FzdFJlc3BvbnNlEiUKCG1lc3Nh",
            "Z2VzGAEgAygLMhMuVGlrVG9rTGl2ZS5NZXNzYWdlEg4KBmN1cnNvchgCIAEo",
            "CRIVCg1mZXRjaEludGVydmFsGAMgASgEEgsKA25vdxgEIAEoBBITCgtpbnRl",
            "cm5hbEV4dBgFIAEoCRIRCglmZXRjaFR5cGUYBiABKA0SQQoLcm91dGVQYXJh",
            "bXMYByADKAsyLC5UaWtUb2tMaXZlLldlYmNhc3RSZXNwb25zZS5Sb3V0ZVBh",
            "cmFtc0VudHJ5EhkKEWhlYXJ0YmVhdER1cmF0aW9uGAggASgEEg8KB25lZWRB",
            "Y2sYCSABKAgSEgoKcHVzaFNlcnZlchgKIAEoCRISCgpsaXZlQ3Vyc29yGAsg",
            "ASgJEhUKDWhpc3RvcnlOb01vcmUYDCABKAgaMgoQUm91dGVQYXJhbXNFbnRy",
            "eRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAk6AjgBInEKB01lc3NhZ2US",
            "DgoGbWV0aG9kGAEgASgJEg8KB3BheWxvYWQYAiABKAwSDQoFbXNnSWQYAyAB",
            "KAMSDwoHbXNnVHlwZRgEIAEoBRIOCgZvZmZzZXQYBSABKAMSFQoNbmVlZFdy",
            "ZHNTdG9yZRgGIAEoCCKGAgoEVXNlchIKCgJpZBgBIAEoBBIPCgdzaG9ydElk",
            "GAIgASgJEhAKCG5pY2tuYW1lGAMgASgJEg4KBmdlbmRlchgEIAEoDRIRCglz",
            "aWduYXR1cmUYBSABKAkSLAoLYXZhdGFyVGh1bWIYCSABKAsyFy5UaWtUb2tM",
            "aXZlLkF2YXRhckltYWdlEi0KDGF2YXRhck1lZGl1bRgKIAEoCzIXLlRpa1Rv",
            "a0xpdmUuQXZhdGFySW1hZ2USLAoLYXZhdGFyTGFyZ2UYCyABKAsyFy5UaWtU",
            "b2tMaXZlLkF2YXRhckltYWdlEhEKCWRpc3BsYXlJZBgmIAEoCRIOCgZzZWNV",
            "aWQYLiABKAkiHgoLQXZhdGFySW1hZ2USDwoHdXJsTGlzdBgBIAMoCSJcCgpH",
            "aWZ0U3RydWN0EhAKCGRlc2NyaWJlGAIgASgJEgoKAmlkGAUgASgDEgwKBHR5",
            "cGUYCyABKAUSFAoMZGlhbW9uZENvdW50GAwgASgFEgwKBG5hbWUYECABKAki",
            "XgoSV2ViY2FzdENoYXRNZXNzYWdlEh4KBHVzZXIYAiABKAsyEC5UaWtUb2tM",
            "aXZlLlVzZXISDwoHY29udGVudBgDIAEoCRIXCg92aXNpYmxlVG9TZW5kZXIY",
            "BCABKAgiUgoSV2ViY2FzdExpa2VNZXNzYWdlEg0KBWNvdW50GAIgASgDEg0K",
            "BXRvdGFsGAMgASgDEh4KBHVzZXIYBSABKAsyEC5UaWtUb2tMaXZlLlVzZXIi",
            "owEKEldlYmNhc3RHaWZ0TWVzc2FnZRIOCgZnaWZ0SWQYAiABKAMSEwoLcmVw",
            "ZWF0Q291bnQYBSABKAMSHgoEdXNlchgHIAEoCzIQLlRpa1Rva0xpdmUuVXNl",
            "chIRCglyZXBlYXRFbmQYCSABKAUSDwoHZ3JvdXBJZBgLIAEoAxIkCgRnaWZ0",
            "GA8gASgLMhYuVGlrVG9rTGl2ZS5HaWZ0U3RydWN0IksKFFdlYmNhc3RNZW1i",
            "ZXJNZXNzYWdlEh4KBHVzZXIYAiABKAsyEC5UaWtUb2tMaXZlLlVzZXISEwoL",
            "bWVtYmVyQ291bnQYAyABKAMiRgoUV2ViY2FzdFNvY2lhbE1lc3NhZ2USHgoE",
            "dXNlchgCIAEoCzIQLlRpa1Rva0xpdmUuVXNlchIOCgZhY3Rpb24YBCABKANi",
            "BnByb3RvMw=="));
      // The empty array means the schema depends on no other descriptor files. The nulls in the
      // outer info mean the file has no top-level enums or extensions. Its nested list is matched
      // by position to the messages in the encoded schema, so adding, removing or reordering a
      // message requires the same change here. Each name array lines up with its message's fields
      // in order, and the nulls after it stand for no oneofs, enums, extensions or nested types.
      // The single null in WebcastResponse's nested list stands for one nested message type that
      // has no class of its own.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.PushFrame), global::TikTokLive.PushFrame.Parser, new[]{ "SeqId", "LogId", "Service", "Method", "Headers", "PayloadEncoding", "PayloadType", "Payload" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.Header), global::TikTokLive.Header.Parser, new[]{ "Key", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.WebcastResponse), global::TikTokLive.WebcastResponse.Parser, new[]{ "Messages", "Cursor", "FetchInterval", "Now", "InternalExt", "FetchType", "RouteParams", "HeartbeatDuration", "NeedAck", "PushServer", "LiveCursor", "HistoryNoMore" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.Message), global::TikTokLive.Message.Parser, new[]{ "Method", "Payload", "MsgId", "MsgType", "Offset", "NeedWrdsStore" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.User), global::TikTokLive.User.Parser, new[]{ "Id", "ShortId", "Nickname", "Gender", "Signature", "AvatarThumb", "AvatarMedium", "AvatarLarge", "DisplayId", "SecUid" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.AvatarImage), global::TikTokLive.AvatarImage.Parser, new[]{ "UrlList" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.GiftStruct), global::TikTokLive.GiftStruct.Parser, new[]{ "Describe", "Id", "Type", "DiamondCount", "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.WebcastChatMessage), global::TikTokLive.WebcastChatMessage.Parser, new[]{ "User", "Content", "VisibleToSender" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.WebcastLikeMessage), global::TikTokLive.WebcastLikeMessage.Parser, new[]{ "Count", "Total", "User" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.WebcastGiftMessage), global::TikTokLive.WebcastGiftMessage.Parser, new[]{ "GiftId", "RepeatCount", "User", "RepeatEnd", "GroupId", "Gift" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.WebcastMemberMessage), global::TikTokLive.WebcastMemberMessage.Parser, new[]{ "User", "MemberCount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TikTokLive.WebcastSocialMessage), global::TikTokLive.WebcastSocialMessage.Parser, new[]{ "User", "Action" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
