/*
 * Defines the protobuf contract for a single fill: the API, contract and account it belongs to,
 * the fill and order identifiers, side, lot count, price, time, open/close flag and hedge flag.
 * Status is kept locally and is not serialized. GetCopy returns a memberwise clone.
 */
using System;
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    [ProtoContract]
    public class pbFillInfo : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }

        [ProtoMember(3)]
        public string ExchangeName { get; set; }

        [ProtoMember(4)]
        public string ContractName { get; set; }

        [ProtoMember(5)]
        public string ContractDate { get; set; }

        [ProtoMember(6)]
        public string TraderAccount { get; set; }

        [ProtoMember(7)]
        public string FillID { get; set; }

        [ProtoMember(8)]
        public string OrderID { get; set; }

        [ProtoMember(9)]
        public string ClientOrderID { get; set; }

        [ProtoMember(10)]
        public OrderSides Side { get; set; }

        [ProtoMember(11)]
        public int Lots { get; set; }

        /// <summary>
        /// The price travels as text, not as a number.
        /// </summary>
        [ProtoMember(12)]
        public string Price { get; set; }

        [ProtoMember(13)]
        public DateTime FilledTime { get; set; }

        [ProtoMember(14)]
        public OrderOpenOrClose OpenClose { get; set; }

        [ProtoMember(15)]
        public PositionType HedgeFlag { get; set; }

        [ProtoMember(16)]
        public string BrokerFillID { get; set; }

        /// <summary>
        /// Status has no ProtoMember, so it is never sent, and a received fill keeps its default
        /// value.
        /// </summary>
        public FillStates Status { get; set; }

        /// <summary>
        /// MemberwiseClone copies every member's value, and the string members are immutable, so
        /// the clone can be reassigned independently.
        /// </summary>
        public pbFillInfo GetCopy()
        {
            return (pbFillInfo)MemberwiseClone();
        }
    }
}
