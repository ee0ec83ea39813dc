/*
 * Defines the envelope the server sends and its payloads: a trade confirmation, the API types the
 * server requires, or a heartbeat reply. Bytes are handled as on the client side: ToBytes writes
 * with protobuf-net, and CreateMessageFromBytes returns null on any decoding failure. The
 * ProtoMember numbers are the wire contract between both ends. Changing them would make older
 * messages decode into the wrong properties or be dropped.
 */
using ProtoBuf;
using System;
using System.IO;

namespace pbTradeTally
{
  [ProtoContract]
  public class pbServerMessage
  {
    [ProtoMember(1)]
    public pbTradeDataConfirmation Confirmation { get; set; }

    [ProtoMember(2)]
    public pbRequiredAPITypes RequiredAPITypes { get; set; }

    [ProtoMember(3)]
    public pbHeartbeatReply HeartbeatReply { get; set; }

    public byte[] ToBytes()
    {
      using (var ms = new MemoryStream())
      {
        ProtoBuf.Serializer.Serialize(ms, this);
        return ms.ToArray();
      }
    }

    public static pbServerMessage CreateMessageFromBytes(byte[] bytes, int offset, int count)
    {
      try
      {
        using (var ms = new MemoryStream(bytes, offset, count))
        {
          // A count past the end of the array or a malformed payload lands in the catch and gives
          // null.
          return (pbServerMessage)ProtoBuf.Meta.RuntimeTypeModel.Default.Deserialize(ms, default(object), typeof(pbServerMessage));
        }
      }
      catch
      {
        return null;
      }
    }
    public static pbServerMessage CreateMessageFromBytes(byte[] bytes)
    {
      return CreateMessageFromBytes(bytes, 0, bytes.Length);
    }
    public static pbServerMessage CreateHeartBeatReplyMessage()
    {
      // IsHeartbeatReply checks only HeartbeatReply, so a message with both set would count as a
      // reply.
      return new pbServerMessage() { Confirmation = null, HeartbeatReply = new pbHeartbeatReply() };
    }
    public bool IsHeartbeatReply { get { return HeartbeatReply != null; } }
  }
  [ProtoContract]
  public class pbTradeDataConfirmation
  {
    [ProtoMember(1)]
    public string TradeID { get; set; }

    [ProtoMember(2)]
    public string APIType { get; set; }

    [ProtoMember(3)]
    public DateTime SendTime { get; set; }

    [ProtoMember(4)]
    public DateTime ReceiveTime { get; set; }

    [ProtoMember(5)]
    public DateTime ReplyTime { get; set; }
  }
  [ProtoContract]
  public class pbRequiredAPITypes
  {
    [ProtoMember(1)]
    public bool CQGRequired { get; set; }
    [ProtoMember(2)]
    public bool CTPRequired { get; set; }
    [ProtoMember(3)]
    public bool PATSRequired { get; set; }
    [ProtoMember(4)]
    public ulong ExtendedFlags { get; set; }
  }
  /// <summary>
  /// Has no fields. A set instance is still written as an empty field 3, so the receiver gets a
  /// non-null HeartbeatReply.
  /// </summary>
  [ProtoContract]
  public class pbHeartbeatReply
  {

  } 
}
