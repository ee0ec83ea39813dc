/*
 * Defines the protobuf-net contracts for adapter traffic: order state, commodity, currency and
 * exchange reference data, commissions and margins, login and permission status, account, position
 * and fill history, and strategy contract operations. Each class binds its properties to fixed
 * field tags through ProtoMember. protobuf-net reads and writes only those tagged members, so
 * untagged properties stay inside the process. Most classes derive from pbMessage; the three
 * history record types do not, and are carried in the lists of pbHistoryData. Several types offer
 * GetCopy, a shallow MemberwiseClone that lets callers change scalar fields without touching the
 * original.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    /// <summary>
    /// The tag numbers are the wire identity of each field, so renumbering or reusing one breaks
    /// compatibility with peers built against the current layout. Adding a new tag is the
    /// compatible way to extend the message.
    /// </summary>
    [ProtoContract]
    public class pbStrategyOrderInfo : pbMessage
    {
        /// <summary>
        /// IsRequired makes protobuf-net write the field even when it holds its default, so Lots =
        /// 0 or the first enum value still goes on the wire. Fields without it are left out at
        /// their default and read back as the default.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public string Group { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }

        [ProtoMember(3)]
        public String UserName { get; set; }

        [ProtoMember(4)]
        public string TraderAccount { get; set; }

        [ProtoMember(5)]
        public String ExchangeName { get; set; }

        [ProtoMember(6)]
        public String ContractName { get; set; }

        [ProtoMember(7)]
        public String ContractDate { get; set; }

        [ProtoMember(8, IsRequired = true)]
        public string OrderID { get; set; }

        [ProtoMember(9)]
        public String OldOrderID { get; set; }

        /// <summary>
        /// Enums such as Status, Type and Side are encoded as their integer values, so renumbering
        /// an enum member changes what the other side decodes.
        /// </summary>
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

        /// <summary>
        /// Prices travel as strings, not numbers, so any arithmetic on them needs parsing by the
        /// caller.
        /// </summary>
        [ProtoMember(15)]
        public String Price1 { get; set; }

        [ProtoMember(16)]
        public String Price2 { get; set; }

        [ProtoMember(17)]
        public String AveragePrice { get; set; }

        [ProtoMember(18)]
        public String NonExecReason { get; set; }

        [ProtoMember(19)]
        public DateTime LastUpdateTime { get; set; }

        [ProtoMember(20)]
        public DateTime SubmitTime { get; set; }

        [ProtoMember(21)]
        public DateTime GoodTillDate { get; set; }

        [ProtoMember(22)]
        public Int64 SeqNo { get; set; }

        /// <summary>
        /// IsPrimaryOrder, FilledValue and Index carry no ProtoMember, so they are never serialized
        /// and a received message always has them at their defaults (false, 0.0, 0).
        /// </summary>
        public bool IsPrimaryOrder { get; set; }

        public double FilledValue { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// Numbering resumes at 23 after the untagged members; the order of properties in the class
        /// has no bearing on the tags.
        /// </summary>
        [ProtoMember(23)]
        public String ClientOrderID { get; set; }

        [ProtoMember(24)]
        public String OpenClose { get; set; }

        [ProtoMember(25)]
        public String HedgeFlag { get; set; }

        [ProtoMember(26)]
        public Int32 SystemOrder { get; set; }

        [ProtoMember(27)]
        public String IDB { get; set; }

        [ProtoMember(28)]
        public String Condition { get; set; }

        /// <summary>
        /// A null Options dictionary is not written at all, and a received message without entries
        /// may come back with it null, so check before use.
        /// </summary>
        [ProtoMember(29)]
        public Dictionary<string, string> Options { get; set; }

        [ProtoMember(30)]
        public string AutoClosePrice { get; set; }

        [ProtoMember(31)]
        public DateTime AutoCancelTime { get; set; }

        /// <summary>
        /// MemberwiseClone copies fields shallowly: strings and value fields are independent
        /// afterwards, but the copy and the original share the same Options dictionary, so adding
        /// to one shows up in the other.
        /// </summary>
        public pbStrategyOrderInfo GetCopy()
        {
            return (pbStrategyOrderInfo)(this.MemberwiseClone());
        }
    }

    /// <summary>
    /// Only tags 1 to 8 are exchanged; PointValue and TickSize are strings while TicksPerPoint is
    /// an int.
    /// </summary>
    [ProtoContract]
    public class pbCommodityInfo : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }

        [ProtoMember(3)]
        public string ExchangeName { get; set; }

        [ProtoMember(4)]
        public String ContractName { get; set; }

        [ProtoMember(5)]
        public String Currency { get; set; }

        [ProtoMember(6)]
        public String PointValue { get; set; }

        [ProtoMember(7)]
        public int TicksPerPoint { get; set; }

        [ProtoMember(8)]
        public string TickSize { get; set; }

        /// <summary>
        /// EnableLSM has no tag, so it is local state only and is false on every received instance.
        /// </summary>
        public bool EnableLSM { get; set; }

        /// <summary>
        /// Shallow copy; this class holds only strings, enums and value types, so the copy is fully
        /// independent.
        /// </summary>
        public pbCommodityInfo GetCopy()
        {
            return (pbCommodityInfo)(this.MemberwiseClone());
        }
    }

    /// <summary>
    /// Each payload is an opaque byte array here; nothing in the message records how it was
    /// encoded, so the sender and receiver must agree on that themselves.
    /// </summary>
    [ProtoContract]
    public class pbCompressedBulkData : pbMessage
    {
        [ProtoMember(1)]
        public byte[] Data { get; set; }

        [ProtoMember(2)]
        public byte[] STContractData { get; set; }

        [ProtoMember(3)]
        public byte[] STOrderData { get; set; }

        /// <summary>
        /// A null set is left off the wire; duplicates collapse because it is a HashSet.
        /// </summary>
        [ProtoMember(4)]
        public HashSet<string> DisconnectedUserIDs { get; set; }

        [ProtoMember(5)]
        public byte[] RelatedOrderData { get; set; }
    }

    /// <summary>
    /// LastDataIndex, DataList and TypeList are sent side by side with no checks tying their
    /// lengths or positions together.
    /// </summary>
    [ProtoContract]
    public class pbCompressedReferenceData : pbMessage
    {
        [ProtoMember(1)]
        public int LastDataIndex { get; set; }

        [ProtoMember(2)]
        public List<byte[]> DataList { get; set; }

        [ProtoMember(3)]
        public List<int> TypeList { get; set; }
    }

    /// <summary>
    /// Open, close and CT charges each come as a rate and a per-lot amount, all doubles, keyed by
    /// exchange, contract and contract date.
    /// </summary>
    [ProtoContract]
    public class pbContractCommission : pbMessage
    {
        [ProtoMember(1)]
        public string ExchangeName { get; set; }

        [ProtoMember(2)]
        public string ContractName { get; set; }

        [ProtoMember(3)]
        public string ContractDate { get; set; }

        [ProtoMember(4)]
        public Double OpenCommissionRate { get; set; }

        [ProtoMember(5)]
        public Double OpenCommissionPerLot { get; set; }

        [ProtoMember(6)]
        public Double CloseCommissionRate { get; set; }

        [ProtoMember(7)]
        public Double CloseCommissionPerLot { get; set; }

        [ProtoMember(8)]
        public Double CTCommissionRate { get; set; }

        [ProtoMember(9)]
        public Double CTCommissionPerLot { get; set; }

        /// <summary>
        /// Shallow copy; every field is a string or double, so the copy shares nothing mutable.
        /// </summary>
        public pbContractCommission GetCopy()
        {
            return (pbContractCommission)(this.MemberwiseClone());
        }
    }

    /// <summary>
    /// Long and short margins each come as a rate and a per-lot amount, keyed the same way as
    /// pbContractCommission.
    /// </summary>
    [ProtoContract]
    public class pbContractMargin : pbMessage
    {
        [ProtoMember(1)]
        public string ExchangeName { get; set; }

        [ProtoMember(2)]
        public string ContractName { get; set; }

        [ProtoMember(3)]
        public string ContractDate { get; set; }

        [ProtoMember(4)]
        public Double LongMarginRate { get; set; }

        [ProtoMember(5)]
        public Double ShortMarginRate { get; set; }

        [ProtoMember(6)]
        public Double LongMarginPerLot { get; set; }

        [ProtoMember(7)]
        public Double ShortMarginPerLot { get; set; }

        public pbContractMargin GetCopy()
        {
            return (pbContractMargin)(this.MemberwiseClone());
        }
    }

    /// <summary>
    /// APIID and APIType are required, so they are always written; ExchangeRate is omitted when it
    /// is 0.
    /// </summary>
    [ProtoContract]
    public class pbCurrencyInfo : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }

        [ProtoMember(3)]
        public String Currency { get; set; }

        [ProtoMember(4)]
        public Double ExchangeRate { get; set; }
    }

    /// <summary>
    /// All three fields are required and are written even when empty or default.
    /// </summary>
    [ProtoContract]
    public class pbExchangeInfo : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }

        [ProtoMember(3, IsRequired = true)]
        public string ExchangeName { get; set; }
    }

    /// <summary>
    /// The only payload is a timestamp.
    /// </summary>
    [ProtoContract]
    public class pbForceLogout : pbMessage
    {
        [ProtoMember(1)]
        public DateTime TimeStamp { get; set; }
    }

    /// <summary>
    /// Groups three history lists with the account they belong to; any list may be null when not
    /// sent.
    /// </summary>
    [ProtoContract]
    public class pbHistoryData : pbMessage
    {
        [ProtoMember(1)]
        public List<pbAccountHistory> AccountData { get; set; }

        [ProtoMember(2)]
        public List<pbPositionHistory> PositionData { get; set; }

        [ProtoMember(3)]
        public List<pbFillHistory> FillData { get; set; }
        
        [ProtoMember(4)]
        public string TraderAccount { get; set; }
    }

    /// <summary>
    /// Not derived from pbMessage; it is serialized as an element of pbHistoryData.AccountData.
    /// </summary>
    [ProtoContract]
    public class pbAccountHistory
    {
        [ProtoMember(1)]
        public DateTime RecordTime { get; set; }

        [ProtoMember(2)]
        public string TraderAccount { get; set; }

        [ProtoMember(3)]
        public string Currency { get; set; }

        [ProtoMember(4)]
        public Double Equity { get; set; }

        [ProtoMember(5)]
        public Double Finance { get; set; }

        [ProtoMember(6)]
        public Double Deposit { get; set; }

        [ProtoMember(7)]
        public Double TotalMargin { get; set; }

        [ProtoMember(8)]
        public Double TotalCommission { get; set; }

        [ProtoMember(9)]
        public Double TotalUnPL { get; set; }

        [ProtoMember(10)]
        public Double TotalClosedPL { get; set; }

    }

    [ProtoContract]
    public class pbPositionHistory
    {
        [ProtoMember(1)]
        public DateTime RecordTime { get; set; }

        [ProtoMember(2)]
        public PositionType HedgeFlag { get; set; }

        [ProtoMember(3)]
        public string ExchangeName { get; set; }

        [ProtoMember(4)]
        public string ContractName { get; set; }

        [ProtoMember(5)]
        public string ContractDate { get; set; }

        /// <summary>
        /// Buys lacks IsRequired while Sells has it: Buys = 0 is omitted and Sells = 0 is written.
        /// Either way the receiver sees 0.
        /// </summary>
        [ProtoMember(6)]
        public Int32 Buys { get; set; }

        [ProtoMember(7, IsRequired = true)]
        public Int32 Sells { get; set; }

        [ProtoMember(8)]
        public Double BuyAveragePrice { get; set; }

        [ProtoMember(9)]
        public Double SellAveragePrice { get; set; }

        /// <summary>
        /// SettlementPrice and LastPrice are strings, while the average prices and P/L values are
        /// doubles.
        /// </summary>
        [ProtoMember(10)]
        public string SettlementPrice { get; set; }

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
        public string LastPrice { get; set; }

        [ProtoMember(17)]
        public string Currency { get; set; }
    }

    /// <summary>
    /// Not derived from pbMessage; APIID and APIType are still marked required and are always
    /// written inside FillData.
    /// </summary>
    [ProtoContract]
    public class pbFillHistory
    {
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }

        [ProtoMember(3)]
        public string ExchangeName { get; set; }

        [ProtoMember(4)]
        public String ContractName { get; set; }

        [ProtoMember(5)]
        public String ContractDate { get; set; }

        [ProtoMember(6)]
        public string TraderAccount { get; set; }

        [ProtoMember(7)]
        public String FillID { get; set; }

        [ProtoMember(8)]
        public String OrderID { get; set; }

        [ProtoMember(9)]
        public string ClientOrderID { get; set; }

        [ProtoMember(10)]
        public OrderSides Side { get; set; }

        [ProtoMember(11)]
        public int Lots { get; set; }

        [ProtoMember(12)]
        public String Price { get; set; }

        [ProtoMember(13)]
        public DateTime FilledTime { get; set; }

        [ProtoMember(14)]
        public OrderOpenOrClose OpenClose { get; set; }

        [ProtoMember(15)]
        public PositionType HedgeFlag { get; set; }

        [ProtoMember(16)]
        public double Commission { get; set; }

        [ProtoMember(17)]
        public string UserID { get; set; }

        [ProtoMember(18)]
        public DateTime RecordTime { get; set; }
    }

    /// <summary>
    /// Status is an enum sent as its integer value alongside a per-instrument timestamp.
    /// </summary>
    [ProtoContract]
    public class pbInstrumentStatus : pbMessage
    {
        [ProtoMember(1)]
        public string ExchangeName { get; set; }

        [ProtoMember(2)]
        public string ContractName { get; set; }

        [ProtoMember(3)]
        public string ContractDate { get; set; }

        [ProtoMember(4)]
        public InstrumentStatus Status { get; set; }

        [ProtoMember(5)]
        public DateTime Timestamp { get; set; }
    }

    [ProtoContract]
    public class pbLoginPermissions : pbMessage
    {
        /// <summary>
        /// Rights is a public field, not a property; protobuf-net serializes it just the same.
        /// </summary>
        [ProtoMember(1)]
        public HashSet<string> Rights;
    }

    /// <summary>
    /// Carries session data (SessionID, LastSeqNo) and limits (RestrictCommodity, NumAllowedTA);
    /// zero values are omitted on the wire.
    /// </summary>
    [ProtoContract]
    public class pbLoginStatus : pbMessage
    {
        [ProtoMember(1)]
        public LoginStates Status { get; set; }

        [ProtoMember(2)]
        public Int64 SessionID { get; set; }

        [ProtoMember(3)]
        public String STGroup { get; set; }

        [ProtoMember(4)]
        public Int64 LastSeqNo { get; set; }

        [ProtoMember(5)]
        public int RestrictCommodity { get; set; }

        [ProtoMember(6)]
        public string WarningMessage { get; set; }

        [ProtoMember(7)]
        public int NumAllowedTA { get; set; }

        [ProtoMember(8)]
        public String IDB { get; set; }
    }

    /// <summary>
    /// Carries only an index, matching LastDataIndex in pbCompressedReferenceData.
    /// </summary>
    [ProtoContract]
    public class pbReferenceDataUpdated : pbMessage
    {
        [ProtoMember(1)]
        public int LastDataIndex { get; set; }
    }

    /// <summary>
    /// The only payload is a timestamp.
    /// </summary>
    [ProtoContract]
    public class pbServerAckTest : pbMessage
    {
        [ProtoMember(1)]
        public DateTime TimeStamp { get; set; }
    }

    /// <summary>
    /// Holds both the current exchange, contract and date and a New* set of the same three, plus an
    /// operation code, an opaque Data payload and a return code.
    /// </summary>
    [ProtoContract]
    public class pbStrategyContract : pbMessage
    {
        [ProtoMember(1)]
        public String ExchangeName { get; set; }

        [ProtoMember(2)]
        public String ContractName { get; set; }

        [ProtoMember(3)]
        public String ContractDate { get; set; }

        [ProtoMember(4)]
        public String NewExchangeName { get; set; }

        [ProtoMember(5)]
        public String NewContractName { get; set; }

        [ProtoMember(6)]
        public String NewContractDate { get; set; }

        [ProtoMember(7)]
        public STOperation Op { get; set; }

        [ProtoMember(8)]
        public byte[] Data { get; set; }

        [ProtoMember(9)]
        public STReturnCode ReturnCode { get; set; }
    }
}
