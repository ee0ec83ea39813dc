/*
 * Defines the protobuf contract for an account snapshot: its identity, its limits and flags, its
 * cash and profit figures, and a string-keyed map of equities. Members without a ProtoMember
 * attribute are ordinary properties and never go over the wire, so a receiver sees their defaults.
 * GetCopy clones the object and gives the copy its own dictionary, so the copy's map can be
 * changed without touching the original.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    [ProtoContract]
    public class pbAccountInfo : pbMessage
    {
        /// <summary>
        /// With IsRequired, protobuf-net writes the member even when it holds its default value,
        /// such as null, 0 or false, instead of leaving it out.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }

        [ProtoMember(3, IsRequired = true)]
        public string TraderAccount { get; set; }

        [ProtoMember(4, IsRequired = true)]
        public double LossLimit { get; set; }

        [ProtoMember(5)]
        public string BackOfficeID { get; set; }

        [ProtoMember(6)]
        public string Currency { get; set; }

        [ProtoMember(7)]
        public bool Tradable { get; set; }

        [ProtoMember(8)]
        public double Deposit { get; set; }

        [ProtoMember(9)]
        public double Finance { get; set; }

        /// <summary>
        /// Member numbers jump from 9 to 21. Protobuf only needs each number to be unique within
        /// the contract and stable, because renumbering a member breaks compatibility with peers
        /// that still use the old number.
        /// </summary>
        [ProtoMember(21)]
        public double MarginCallLevel { get; set; }

        [ProtoMember(22)]
        public double CutLevel { get; set; }

        [ProtoMember(23)]
        public bool Enabled { get; set; }

        [ProtoMember(24)]
        public ClientStates Status { get; set; }

        [ProtoMember(25)]
        public sbyte EnableMarginCallLevel { get; set; }

        [ProtoMember(26)]
        public sbyte EnableCutLevel { get; set; }

        [ProtoMember(27)]
        public double Balance { get; set; }

        [ProtoMember(28)]
        public double UsedMargin { get; set; }

        [ProtoMember(29)]
        public double Cash { get; set; }

        [ProtoMember(30)]
        public double ClosedPL { get; set; }

        [ProtoMember(31)]
        public double UnPL { get; set; }

        [ProtoMember(32)]
        public double Commission { get; set; }

        /// <summary>
        /// Protobuf-net sends the dictionary as repeated key/value entries. A duplicate key cannot
        /// occur, because a Dictionary never holds one.
        /// </summary>
        [ProtoMember(33)]
        public Dictionary<string, double> HardEquities { get; set; }

        [ProtoMember(34)]
        public double WithdrawQuota { get; set; }

        [ProtoMember(35)]
        public string LinkedAPI { get; set; }

        [ProtoMember(36)]
        public string LinkedAccount { get; set; }

        /// <summary>
        /// Each new instance starts with an empty map, so GetCopy's dictionary copy has a non-null
        /// source unless a caller later sets the property to null.
        /// </summary>
        public pbAccountInfo()
        {
            HardEquities = new Dictionary<string, double>();
        }

        /// <summary>
        /// MemberwiseClone copies every property value. Strings are immutable, so sharing them is
        /// harmless, but the dictionary would be shared, so it is copied. For example, after
        /// copy.HardEquities["USD"] = 5, the original's map is unchanged.
        /// </summary>
        public pbAccountInfo GetCopy()
        {
            pbAccountInfo copy = (pbAccountInfo)MemberwiseClone();
            copy.HardEquities = new Dictionary<string, double>(HardEquities);
            return copy;
        }

        /// <summary>
        /// From here on, the properties have no ProtoMember, so they exist only in this process and
        /// are reset to defaults on the receiving side.
        /// </summary>
        public double USD { get; set; }
        public double SGD { get; set; }
        public double HKD { get; set; }
        public double EUR { get; set; }
        public double GBP { get; set; }
        public double JPY { get; set; }
        public double CAD { get; set; }
        public double AUD { get; set; }
        public double CHF { get; set; }

        public double NZD { get; set; }
        public int TradeLimit { get; set; }
        public int DayBuys { get; set; }
        public int DaySells { get; set; }
        public bool Dirty { get; set; }
        public int Access { get; set; }
    }
}
