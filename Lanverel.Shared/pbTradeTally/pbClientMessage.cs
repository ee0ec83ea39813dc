/*
 * Defines the envelope a client sends, which carries either trade data or a heartbeat, and turns
 * it into and back from bytes with protobuf-net. Decoding a bad buffer gives null rather than an
 * exception, so callers must check the result. A static prefix tags the client order IDs this side
 * creates, so incoming IDs can be recognised later.
 */
using ProtoBuf;
using System;
using System.IO;

namespace pbTradeTally
{
  [ProtoContract]
  public class pbClientMessage
  {
    public const int ClientOrderIDPrefix = 62869;
    public static readonly string ClientOrderIDPrefixString = ClientOrderIDPrefix.ToString();

    /// <summary>
    /// Built once when the type is first used: the fixed prefix, an underscore and a random number,
    /// e.g. "62869_4821".
    /// </summary>
    public static readonly string ClientOrderIDCQGPrefix = ClientOrderIDPrefix + "_" + RandomPrefix();

    public static string RandomPrefix()
    {
      // The cast keeps only the low 32 bits of the tick count as the seed. Next(100000000) gives 0
      // to 99999999 with no zero padding, so the suffix length varies.
      var num = new Random((int)DateTime.Now.Ticks).Next(100000000);
      return "" + num;
    }

    public static bool GetIsOurClientOrderID(string clientOrderID)
    {
      // Checks only the leading digits, so both plain and CQG-prefixed IDs match. A null argument
      // throws.
      return clientOrderID.StartsWith(ClientOrderIDPrefixString);
    }

    [ProtoMember(1)]
    public pbTradeData TradeData {get; set;}

    [ProtoMember(2)]
    public pbHeartbeat Heartbeat { get; set; }

    public byte[] ToBytes()
    {
      using (var ms = new MemoryStream())
      {
        ProtoBuf.Serializer.Serialize(ms, this);
        return ms.ToArray();
      }
    }

    public static pbClientMessage CreateMessageFromBytes(byte[] bytes, int offset, int count)
    {
      try
      {
        using (var ms = new MemoryStream(bytes, offset, count))
        {
          // Any failure here, including an offset or count outside the array, is caught below and
          // turned into null.
          return (pbClientMessage)ProtoBuf.Meta.RuntimeTypeModel.Default.Deserialize(ms, default(object), typeof(pbClientMessage));
        }
      }
      catch
      {
        return null;
      }
    }
    public static pbClientMessage CreateMessageFromBytes(byte[] bytes)
    {
      return CreateMessageFromBytes(bytes, 0, bytes.Length);
    }
    public static pbClientMessage CreateHeartBeatMessage()
    {
      // IsHeartbeat tests only Heartbeat, so TradeData is left null to keep the two kinds apart.
      return new pbClientMessage() { TradeData = null, Heartbeat = new pbHeartbeat() };
    }
    public bool IsHeartbeat { get { return Heartbeat != null; } }
  }
}
