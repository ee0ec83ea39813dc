/*
 * Defines protobuf-net messages for admin work on orders and position details. pbRelatedOrder
 * links a client order id to an ST order id for a group and user, with a sequence number. The
 * position-detail messages share one key: trader account, exchange, contract and contract date,
 * plus hedge flag and side. pbPositionDetail carries a full record with paired open and close
 * data. The comment-update, adjust and split messages target records by that key and by ID, or by
 * a start ID and offset. All key strings and IDs are marked required, so they are written even
 * when empty or zero.
 */
using System;
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    [ProtoContract]
    public class pbRelatedOrder : pbMessage
    {
        [ProtoMember(1)]
        public string Group { get; set; }

        [ProtoMember(2)]
        public String ClientOrderID { get; set; }

        [ProtoMember(3)]
        public String STOrderID { get; set; }

        [ProtoMember(4)]
        public String UserName { get; set; }

        [ProtoMember(5)]
        public Int64 SeqNo { get; set; }
    }

    /// <summary>
    /// Tags 1 to 7 match the first seven of pbSplitPositionDetail, so both target one
    /// position-detail record in the same way.
    /// </summary>
    [ProtoContract]
    public class pbUpdatePositionDetailComment : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string TraderAccount { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public long ID { get; set; }

        [ProtoMember(3, IsRequired = true)]
        public string ExchangeName { get; set; }

        [ProtoMember(4, IsRequired = true)]
        public string ContractName { get; set; }

        [ProtoMember(5, IsRequired = true)]
        public string ContractDate { get; set; }

        [ProtoMember(6)]
        public PositionType HedgeFlag { get; set; }

        [ProtoMember(7)]
        public OrderSides Side { get; set; }

        [ProtoMember(8)]
        public string Comment { get; set; }
    }

    /// <summary>
    /// Tags 3 to 13 describe one fill: APIID, FillID, hedge flag, open/close, side, lots, price and
    /// time. Tags 14 to 20 repeat that shape with a Close prefix, and ClosedPL follows them.
    /// </summary>
    [ProtoContract]
    public class pbPositionDetail : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string TraderAccount { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public Int64 ID { get; set; }

        [ProtoMember(3)]
        public string APIID { get; set; }

        [ProtoMember(4)]
        public string FillID { get; set; }

        [ProtoMember(5, IsRequired = true)]
        public string ExchangeName { get; set; }

        [ProtoMember(6, IsRequired = true)]
        public string ContractName { get; set; }

        [ProtoMember(7, IsRequired = true)]
        public string ContractDate { get; set; }

        [ProtoMember(8)]
        public PositionType HedgeFlag { get; set; }

        [ProtoMember(9)]
        public OrderOpenOrClose OpenClose { get; set; }

        [ProtoMember(10)]
        public OrderSides Side { get; set; }

        [ProtoMember(11)]
        public int Lots { get; set; }

        /// <summary>
        /// Price and ClosePrice are strings, while ClosedPL is a double.
        /// </summary>
        [ProtoMember(12)]
        public String Price { get; set; }

        [ProtoMember(13)]
        public DateTime FilledTime { get; set; }

        [ProtoMember(14)]
        public Int64 CloseID { get; set; }

        [ProtoMember(15)]
        public string CloseAPIID { get; set; }

        [ProtoMember(16)]
        public string CloseFillID { get; set; }

        [ProtoMember(17)]
        public PositionType CloseHedgeFlag { get; set; }

        [ProtoMember(18)]
        public OrderOpenOrClose CloseOpenClose { get; set; }

        [ProtoMember(19)]
        public String ClosePrice { get; set; }

        [ProtoMember(20)]
        public DateTime CloseFilledTime { get; set; }

        [ProtoMember(21)]
        public Double ClosedPL { get; set; }

        /// <summary>
        /// IsOld is omitted when false and read back as false when absent.
        /// </summary>
        [ProtoMember(22)]
        public bool IsOld { get; set; }

        [ProtoMember(23)]
        public string Comment { get; set; }
    }

    /// <summary>
    /// Identifies records by the shared key and shifts them by AdjustOffset from AdjustStartID;
    /// both are Int64 and are omitted when zero.
    /// </summary>
    [ProtoContract]
    public class pbPositionDetailAdjust : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string TraderAccount { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public string ExchangeName { get; set; }

        [ProtoMember(3, IsRequired = true)]
        public string ContractName { get; set; }

        [ProtoMember(4, IsRequired = true)]
        public string ContractDate { get; set; }

        [ProtoMember(5)]
        public PositionType HedgeFlag { get; set; }

        [ProtoMember(6)]
        public OrderSides Side { get; set; }

        [ProtoMember(7)]
        public Int64 AdjustStartID { get; set; }

        [ProtoMember(8)]
        public Int64 AdjustOffset { get; set; }
    }

    /// <summary>
    /// One type carries both the request inputs (Lots, SplitOption) and a Result field; the enums
    /// travel as integers.
    /// </summary>
    [ProtoContract]
    public class pbSplitPositionDetail : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string TraderAccount { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public Int64 ID { get; set; }

        [ProtoMember(3, IsRequired = true)]
        public string ExchangeName { get; set; }

        [ProtoMember(4, IsRequired = true)]
        public string ContractName { get; set; }

        [ProtoMember(5, IsRequired = true)]
        public string ContractDate { get; set; }

        [ProtoMember(6)]
        public PositionType HedgeFlag { get; set; }

        [ProtoMember(7)]
        public OrderSides Side { get; set; }

        [ProtoMember(8)]
        public int Lots { get; set; }

        [ProtoMember(9)]
        public SplitPositionDetailOption SplitOption { get; set; }

        [ProtoMember(10)]
        public SplitPositionDetailStatus Result { get; set; }
    }
}
