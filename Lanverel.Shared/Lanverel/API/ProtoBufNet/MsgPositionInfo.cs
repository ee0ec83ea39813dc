/*
 * Defines the protobuf contract for a position: its contract and account, buy and sell counts,
 * averages, profit and loss, margin, prior-day counts and trading day. It also holds local-only
 * figures that are not serialized. pbPriceItem is a separate serializable pair of price text and
 * volume, with value equality.
 */
using System;
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    [ProtoContract]
    public class pbPositionInfo : pbMessage
    {
        /// <summary>
        /// The first seven members are required, so they are written even when they are null or
        /// zero.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }

        [ProtoMember(3, IsRequired = true)]
        public string ExchangeName { get; set; }

        [ProtoMember(4, IsRequired = true)]
        public string ContractName { get; set; }

        [ProtoMember(5, IsRequired = true)]
        public string ContractDate { get; set; }

        [ProtoMember(6, IsRequired = true)]
        public int Buys { get; set; }

        [ProtoMember(7, IsRequired = true)]
        public int Sells { get; set; }

        [ProtoMember(8)]
        public double BuyAveragePrice { get; set; }

        [ProtoMember(9)]
        public double SellAveragePrice { get; set; }

        [ProtoMember(10)]
        public string LastPrice { get; set; }

        [ProtoMember(11)]
        public double UnPL { get; set; }

        [ProtoMember(12)]
        public double ClosedPL { get; set; }

        [ProtoMember(13)]
        public double Commission { get; set; }

        [ProtoMember(14)]
        public double UsedMargin { get; set; }

        [ProtoMember(15)]
        public string TraderAccount { get; set; }

        [ProtoMember(16)]
        public int PrevBuys { get; set; }

        [ProtoMember(17)]
        public int PrevSells { get; set; }

        [ProtoMember(18)]
        public PositionType HedgeFlag { get; set; }

        [ProtoMember(19)]
        public DateTime TradingDay { get; set; }

        [ProtoMember(20)]
        public double TotalClosedPL { get; set; }

        [ProtoMember(21)]
        public double StlUsedMargin { get; set; }

        [ProtoMember(22)]
        public double StlUnPL { get; set; }

        /// <summary>
        /// These members have no ProtoMember, so they stay local and are reset to defaults on the
        /// receiving side.
        /// </summary>
        public double BuyUnPLRatio { get; set; }

        public double SellUnPLRatio { get; set; }

        public double Profit { get; set; }

        public int TempSells { get; set; }

        public int TempBuys { get; set; }

        public bool Dirty { get; set; }

        public bool ViewOnly { get; set; }

        /// <summary>
        /// MemberwiseClone copies every member, and the strings are immutable, so the copy can be
        /// edited without affecting the source's string fields.
        /// </summary>
        public pbPositionInfo GetCopy()
        {
            return (pbPositionInfo)MemberwiseClone();
        }
    }

    /// <summary>
    /// pbPriceItem does not derive from pbMessage, so pbMessageAdapter cannot send it alone. It can
    /// only be a member of another contract.
    /// </summary>
    [ProtoContract]
    public class pbPriceItem
    {
        /// <summary>
        /// Protobuf-net uses this parameterless constructor when it creates items during
        /// deserialization.
        /// </summary>
        public pbPriceItem() { }

        [ProtoMember(1)]
        public uint Volume;
        /// <summary>
        /// Price starts as an empty string rather than null, so a default-built item can be
        /// compared in Equals.
        /// </summary>
        [ProtoMember(2)]
        public string Price = "";

        public pbPriceItem(string p, uint v)
        {
            Price = p;
            Volume = v;
        }

        public pbPriceItem(string p)
        {
            Price = p;
            Volume = 0;
        }

        /// <summary>
        /// A volume-only item sets Price to an empty string instead of leaving it null, matching
        /// the other constructors.
        /// </summary>
        public pbPriceItem(uint v)
        {
            Price = "";
            Volume = v;
        }

        /// <summary>
        /// Equality requires the exact pbPriceItem type, so a derived instance is never equal. It
        /// compares the price text ordinally along with the volume, so ("1.5", 10) equals ("1.5",
        /// 10) but not ("1.50", 10).
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj.GetType() == typeof(pbPriceItem))
            {
                pbPriceItem item = (pbPriceItem)obj;
                return Price.Equals(item.Price) && Volume.Equals(item.Volume);
            }
            return false;
        }
    }
}
