/*
 * Defines the order enums and OrderInfo, which keeps prices as strings and holds filled, pending
 * and rejected amounts as separate counts beside their average prices. OrderTypes here is a
 * different enum from the protobuf OrderTypes that ITradeAPI uses.
 */
namespace TradingPlatformCommons.Data
{
    public enum OrderTypes { Market, Limit, Stop, StopLimit, Others };
    public enum OrderBuyOrSell { Buy, Sell };
    public enum OrderStates { Submitted, Queued, Sent, Working, AmendPending, CancelPending, Filled, Cancelled, Rejected, Others };

    // data transfer object for order submission, order updates and snapshots
    public class OrderInfo
    {
        public string OldOrderID { get; set; }
        
        public string OrderID { get; set; }
        
        public string TraderAccount { get; set; }
        
        public OrderTypes OrderTypeID { get; set; }
        public string ExchangeName { get; set; }
        public string ContractName { get; set; }
        public string ContractDate { get; set; }
        
        public OrderBuyOrSell BuyOrSell { get; set; }

        public string Price1 { get; set; }
        public string Price2 { get; set; }

        public int Lots { get; set; }

        public int AmountFilled { get; set; }
        
        public string AveragePrice { get; set; }
        
        public OrderStates OrderStatus { get; set; }
        
        public string NonExecReason { get; set; }
        
        public int SeqNo { get; set; }
        
        public int AmountPending { get; set; }
        
        public string PendingAveragePrice { get; set; }
        
        public int AmountRejected        { get; set; }
        
        public string RejectedAveragePrice { get; set; }
        
        public bool IsPrimaryOrder { get; set; }

        public double FilledValue { get; set; }

        /// <summary>
        /// True for the six in-flight states Submitted, Queued, Sent, Working, AmendPending and
        /// CancelPending; Filled, Cancelled, Rejected and Others return false, so an order marked
        /// Others counts as not pending.
        /// </summary>
        public static bool IsOrderPending(OrderStates orderStatus)
        {
            return (orderStatus == OrderStates.Submitted || orderStatus == OrderStates.Queued || orderStatus == OrderStates.Sent
                || orderStatus == OrderStates.Working || orderStatus == OrderStates.AmendPending || orderStatus == OrderStates.CancelPending);
        }
    }
}
