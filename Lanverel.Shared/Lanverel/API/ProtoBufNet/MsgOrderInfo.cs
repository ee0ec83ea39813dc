/*
 * Defines the protobuf contract for an order: its identity, contract, state, type, side, lots,
 * prices, times and link fields. After member 28 come local-only bookkeeping properties, which are
 * not serialized. FillLeg and OrderFillInfo are plain classes, not protobuf contracts. They keep
 * per-leg fill totals in arrays that line up by index with a list of legs, and pbOrderInfo holds
 * one of them locally through OrderFills.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    /// <summary>
    /// FillLeg has no ProtoContract, so it never travels over the wire on its own, and it has no
    /// parameterless constructor.
    /// </summary>
    public class FillLeg
    {
        public string ContractName { get; set; }
        public string ContractDate { get; set; }
        public int Value { get; set; }

        public FillLeg(string contractName, string contractDate, int value)
        {
            ContractName = contractName;
            ContractDate = contractDate;
            Value = value;
        }
    }

    /// <summary>
    /// Index i of each array refers to Legs[i]. The arrays are sized once, at construction, so legs
    /// added to the list later have no matching slots.
    /// </summary>
    public class OrderFillInfo
    {
        public List<FillLeg> Legs;
        public int LotsDivisor;
        public int[] AcceptedLots;
        public double[] AcceptedValue;
        public int[] RejectedLots;
        public double[] RejectedValue;

        /// <summary>
        /// l must not be null, because l.Count is read. For a list of 3 legs, all four arrays get
        /// length 3 and start filled with zeros.
        /// </summary>
        public OrderFillInfo(List<FillLeg> l, int ld)
        {
            Legs = l;
            LotsDivisor = ld;
            AcceptedLots = new int[l.Count];
            AcceptedValue = new double[l.Count];
            RejectedLots = new int[l.Count];
            RejectedValue = new double[l.Count];
        }
    }

    [ProtoContract]
    public class pbOrderInfo : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }

        [ProtoMember(3)]
        public string UserName { get; set; }

        [ProtoMember(4)]
        public string TraderAccount { get; set; }

        [ProtoMember(5)]
        public string ExchangeName { get; set; }

        [ProtoMember(6)]
        public string ContractName { get; set; }

        [ProtoMember(7)]
        public string ContractDate { get; set; }

        /// <summary>
        /// OrderID is marked required, so it is written even when it is null. Type, Side and Lots
        /// are also written even when they hold their default values.
        /// </summary>
        [ProtoMember(8, IsRequired = true)]
        public string OrderID { get; set; }

        [ProtoMember(9)]
        public string OldOrderID { get; set; }

        [ProtoMember(10)]
        public OrderStates Status { get; set; }

        [ProtoMember(11, IsRequired = true)]
        public OrderTypes Type { get; set; }

        [ProtoMember(12, IsRequired = true)]
        public OrderSides Side { get; set; }

        [ProtoMember(13, IsRequired = true)]
        public int Lots { get; set; }

        [ProtoMember(14)]
        public int AmountFilled { get; set; }

        [ProtoMember(15)]
        public string Price1 { get; set; }

        [ProtoMember(16)]
        public string Price2 { get; set; }

        [ProtoMember(17)]
        public string AveragePrice { get; set; }

        [ProtoMember(18)]
        public string NonExecReason { get; set; }

        [ProtoMember(19)]
        public DateTime LastUpdateTime { get; set; }

        [ProtoMember(20)]
        public DateTime SubmitTime { get; set; }

        [ProtoMember(21)]
        public DateTime GoodTillDate { get; set; }

        [ProtoMember(22)]
        public int SeqNo { get; set; }

        [ProtoMember(23)]
        public string ClientOrderID { get; set; }

        [ProtoMember(24)]
        public OrderOpenOrClose OpenClose { get; set; }

        [ProtoMember(25)]
        public PositionType HedgeFlag { get; set; }

        [ProtoMember(26)]
        public int SystemOrder { get; set; }

        [ProtoMember(27)]
        public string IDB { get; set; }

        [ProtoMember(28)]
        public string RelatedOrder { get; set; }
        /// <summary>
        /// From here on, the members have no ProtoMember, so they are kept only in this process and
        /// arrive as defaults on the receiving side.
        /// </summary>
        public bool IsPrimaryOrder { get; set; }

        public double FilledValue { get; set; }

        public int AmountPending { get; set; }

        public string PendingAveragePrice { get; set; }

        public int AmountRejected { get; set; }

        public string RejectedAveragePrice { get; set; }

        /// <summary>
        /// OrderFills is local only and is null until something assigns it.
        /// </summary>
        public OrderFillInfo OrderFills { get; set; }

        public int TotalAmountFilled { get; set; }

        /// <summary>
        /// The clone is shallow, so the original and the copy share one OrderFillInfo, and changing
        /// its arrays through either one changes both.
        /// </summary>
        public pbOrderInfo GetCopy()
        {
            return (pbOrderInfo)MemberwiseClone();
        }
    }
}
