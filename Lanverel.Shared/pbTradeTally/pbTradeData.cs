/*
 * Defines the trade record a client sends inside its envelope, plus the empty heartbeat marker.
 * The numbered ProtoMember fields must match what the server reads. Renumbering them breaks
 * decoding.
 */
using ProtoBuf;
using System;

namespace pbTradeTally
{
  [ProtoContract]
  public class pbTradeData
  {
    [ProtoMember(1)]
    public string ActivationCode { get; set; }

    [ProtoMember(2)]
    public string APIType { get; set; }

    [ProtoMember(3)]
    public string TradeID { get; set; }

    [ProtoMember(4)]
    public string OrderID { get; set; }

    [ProtoMember(5)]
    public string ClientOrderID { get; set; }

    [ProtoMember(6)]
    public int Lots { get; set; }

    [ProtoMember(7)]
    public DateTime TradeTime { get; set; }

    [ProtoMember(8)]
    public DateTime SendTime { get; set; }

    [ProtoMember(9)]
    public string Contract { get; set; }

    [ProtoMember(10)]
    public double TradeValue { get; set; }
  }
  /// <summary>
  /// Has no fields. Its presence alone marks a message as a heartbeat.
  /// </summary>
  [ProtoContract]
  public class pbHeartbeat
  {

  }
}
