/*
 * Holds one fill: the two order IDs and two accounts it links, the dated contract, an unsigned lot
 * count, the price kept as text, the fill time, and a FillStates value with its request ID, return
 * code and rejection text.
 */
using System;

namespace TradingPlatformCommons.Data
{
    public enum FillStates { Queued, Sent, Cannot_Submit, Accepted, Accepted_With_Error, Rejected, ConfirmedRejected, Unknown };

    public class FillInfo
    {
        public UInt64 FillID { get; set; }

        public UInt64 OrderID1 { get; set; }
        public UInt64 OrderID2 { get; set; }

        public string Account1 { get; set; }
        public string Account2 { get; set; }

        public string ExchangeName { get; set; }
        public string ContractName { get; set; }
        public string ContractDate { get; set; }

        public UInt32 Lots { get; set; }
        public string Price { get; set; }

        public DateTime FilledTime { get; set; }
        public FillStates Status { get; set; }
        public string RequestID { get; set; }
        public string ReturnCode { get; set; }
        public string RejectionTxt { get; set; }
    }
}
