/*
 * Defines the protobuf contracts for a contract's description: exchange, name, date, currency,
 * point and tick details, expiry, and an optional list of legs, each pairing a leg contract with a
 * volume. GetCopy gives a shallow clone, so the copy shares the same Currency object and Legs list
 * as the source.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    /// <summary>
    /// This is a contract name and volume pair, serialized as a nested protobuf message inside
    /// pbContractInfo.Legs.
    /// </summary>
    [ProtoContract]
    public class Leg
    {
        [ProtoMember(1)]
        public string LegContract { get; set; }
        [ProtoMember(2)]
        public int LegVol { get; set; }

        public Leg(string lc, int lv)
        {
            LegContract = lc;
            LegVol = lv;
        }

        /// <summary>
        /// Protobuf-net needs a parameterless constructor to create Leg instances when it
        /// deserializes.
        /// </summary>
        public Leg() { }
    }


    [ProtoContract]
    public class pbContractInfo : pbMessage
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
        public pbCurrencyInfo Currency { get; set; }

        [ProtoMember(7)]
        public decimal OnePoint { get; set; }

        [ProtoMember(8)]
        public string TickSize { get; set; }

        [ProtoMember(9)]
        public int TicksPerPoint { get; set; }

        [ProtoMember(10)]
        public string LastTradeDate { get; set; }

        [ProtoMember(11)]
        public string ExpiryDate { get; set; }

        [ProtoMember(12)]
        public int GTStatus { get; set; }

        /// <summary>
        /// NumberOfLegs is a separate member, and nothing here keeps it equal to Legs.Count.
        /// </summary>
        [ProtoMember(13)]
        public int NumberOfLegs { get; set; }

        /// <summary>
        /// Legs is never initialized here, so it is null unless a sender sets it or a received
        /// message contains legs.
        /// </summary>
        [ProtoMember(14)]
        public List<Leg> Legs { get; set; }

        /// <summary>
        /// The clone is shallow, so adding to copy.Legs or changing copy.Currency's members also
        /// changes the original.
        /// </summary>
        public pbContractInfo GetCopy()
        {
            return (pbContractInfo)MemberwiseClone();
        }
    }
}
