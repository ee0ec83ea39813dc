/*
 * Receives order and fill events from a trading API connection and buffers them for Excel-side
 * callers. The constructor creates the API client with itself as the listener, builds the stores
 * and connects to a local host. OnOrderUpdated and OnFillReceived then keep the latest record per
 * ID in the dictionaries and queue each new ID once, so a consumer can drain a queue and look up
 * the current state by ID. A reset event is set when the API reports ready and cleared when the
 * host disconnects. The delegates at the end describe VBA callbacks that take either one string
 * per field or a single delimited string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using TradingPlatformCommons;
using Lanverel.API.ProtoBufNet;
using CSharpLib;
using Lanverel.API;
using System.Runtime.InteropServices;
using ExcelDna.Integration;

namespace ExcelPriceRTD
{
    /// <summary>
    /// Listener handed to Tradexapi, whose On* callbacks land here; only the order, fill, ready and
    /// host-disconnect handlers change any state.
    /// </summary>
    public class MTTrade: ITradeAPIListener
    {
        public Tradexapi LanverelAPI { get; set; }
        public Delegate VBAOrderFunction { get; set; }
        public Delegate VBAFillFunction { get; set; }
        public bool RunningOrderFunction = false;
        public bool RunningFillFunction = false;

        /// <summary>
        /// Names of the order fields, 37 entries, kept beside the callback delegates;
        /// CallBackOrderUpdate itself takes 17 named parameters.
        /// </summary>
        public string[] OrderFunctionArgs = new string[37] 
        { "Status", "OrderID", "traderAcc", "clientOrderID", "ExchangeName", "contractName", "contractDate", "side", "type", "lots", "price1", "price2", "fillLots", "fillAveragePrice", "currentLots", "openClose", "HedgeFlag", "IsAutoClose", "IsTradeClose", "StopLoss", "TakeProfit", "bluePrice", "bidPrice", "offerPrice", "redPrice", "magicNumber", "acceptedPrice", "comment", "orderSentTime", "submittedTime", "acceptedTime", "rejectedTime", "timestamp", "rejectedType", "rejectReasonCode", "isLot", "atMarket" };

        public string[] FillFunctionArgs = new string[14]
        {"fillID", "orderID", "clientOrderID", "account", "exchange", "commodity", "maturity", "side", "lots", "price", "fillTime", "openClose", "hedgeFlag", "isCloseAtLossRate"};

        /// <summary>
        /// True when the order callback takes one delimited string instead of one argument per
        /// field; also false when no callback is set, since a null reference fails the is test.
        /// </summary>
        public bool UsingShortOrderFunction
        {
            get
            {
                return VBAOrderFunction is CallBackShortSyntax;
            }
        }
        

        public bool UsingShortFillFunction
        {
            get
            {
                return VBAFillFunction is CallBackShortSyntax;
            }
        }

        /// <summary>
        /// Keyed by ClientOrderID and holding the most recent pbOrderInfo for each, to be read
        /// together with QueueOrders.
        /// </summary>
        public ConcurrentDictionary<string, pbOrderInfo> DicOrders { get; set; }
        public ConcurrentDictionary<string, pbFillInfo> DicFills { get; set; }

        /// <summary>
        /// IDs in first-seen order; the handlers here enqueue an ID only when its dictionary entry
        /// is first created, so later updates change only the dictionary.
        /// </summary>
        public ConcurrentQueue<string> QueueOrders { get; set; }
        public ConcurrentQueue<string> QueueFills { get; set; }
        public ManualResetEventSlim TradeManualRES { get; set; }

        public MTTrade(string orderPrefix, int orderSeed)
        {
            this.LanverelAPI = new Tradexapi(this, orderPrefix, orderSeed);
            DicOrders = new ConcurrentDictionary<string, pbOrderInfo>();
            DicFills = new ConcurrentDictionary<string, pbFillInfo>();
            QueueOrders = new ConcurrentQueue<string>();
            QueueFills = new ConcurrentQueue<string>();
            // Starts unsignaled so anyone waiting blocks until OnReady; 1000 is the spin count
            // tried before falling back to a kernel wait.
            TradeManualRES = new ManualResetEventSlim(false, 1000);
            // The collections are created before connecting so that callbacks arriving once the
            // connection starts find them in place.
            this.LanverelAPI.ConnectTrade("127.0.0.1", 56788);
        }

        

        public void OnOrderUpdated(ITradeAPI tradeAPI,
          pbOrderInfo order)
        {
            // Example: the first update for order "A" succeeds in TryAdd and queues "A" once,
            // after the dictionary entry exists, so a reader dequeuing "A" can always find it.
            if (DicOrders.TryAdd(order.ClientOrderID, order)) //the entry is there before its ID is queued
            {
                QueueOrders.Enqueue(order.ClientOrderID);
            }
            // Runs for both new and known IDs: on a repeat update for "A" the TryAdd fails,
            // nothing is queued, and this indexer replaces the stored record so readers see the
            // latest state.
            DicOrders[order.ClientOrderID] = order;
        }

        public void OnFillReceived(ITradeAPI tradeAPI,
          pbFillInfo fill)
        {
            // Same pattern as orders, keyed by FillID: a repeated fill ID refreshes the stored
            // record without adding a second queue entry.
            if (DicFills.TryAdd(fill.FillID, fill)) //the entry is there before its ID is queued
            {
                QueueFills.Enqueue(fill.FillID);
            }
            DicFills[fill.FillID] = fill;
        }


        public void DisconnectTrade(string apiId)
        {
            LanverelAPI.DisconnectTrade();
        }

        public void OnHostConnected(ITradeAPI tradeAPI)
        {

        }

        public void OnHostDisconnected(ITradeAPI tradeAPI)
        {
            // Clearing the event makes later waiters block again until OnReady sets it.
            TradeManualRES.Reset();
        }

        public void OnReady(ITradeAPI tradeAPI)
        {
            // Signals waiters that the API is usable; it stays set until the host disconnects.
            TradeManualRES.Set();
        }

        public void OnPriceConnected(ITradeAPI tradeAPI)
        {
        }

        public void OnPriceDisconnected(ITradeAPI tradeAPI)
        {
        }

        public void OnForceLogout(ITradeAPI tradeAPI)
        {

        }

        public void OnOrderQueuedFailure(ITradeAPI tradeAPI, string orderID)
        {
        }

        public void OnOrderSentFailure(ITradeAPI tradeAPI, string orderID)
        {
        }

        public void OnCommoditiesAdded(ITradeAPI tradeAPI,
          List<pbCommodityInfo> commodities)
        {
        }


        public void OnContractsAdded(ITradeAPI tradeAPI,
          List<pbContractInfo> contracts)
        {
        }

        public void OnTraderAccountsAdded(ITradeAPI tradeAPI,
          List<pbAccountInfo> accounts)
        {
        }

        public void OnPositionsUpdated(ITradeAPI tradeAPI,
          List<pbPositionInfo> positions)
        {
        }

        public void OnContractMargin(ITradeAPI tradeAPI, string upTraderAccount,
          System.Collections.Generic.List<pbContractMargin> contractMargins)
        {
        }

        public void OnContractCommission(ITradeAPI tradeAPI, string upTraderAccount,
          System.Collections.Generic.List<pbContractCommission> contractCommission)
        {

        }

        public void OnPriceUpdated(ITradeAPI tradeAPI,
          pbPriceInfo priceUpdate)
        {
        }

        public void OnInstrumentStatus(ITradeAPI tradeAPI, string exchangeName, string contractName, string contractDate, InstrumentStatus status)
        {
        }
    }

    //http://www.excelfunctions.net/Excel-VBA-Function-Pointers.html //https://msdn.microsoft.com/ja-jp/library/dd293603(v=office.12).aspx
    public delegate bool CallBackFillUpdate([MarshalAs(UnmanagedType.BStr)] string fillID, [MarshalAs(UnmanagedType.BStr)] string orderID, [MarshalAs(UnmanagedType.BStr)] string clientOrderID, [MarshalAs(UnmanagedType.BStr)] string account, [MarshalAs(UnmanagedType.BStr)] string exchange, [MarshalAs(UnmanagedType.BStr)] string commodity, [MarshalAs(UnmanagedType.BStr)] string maturity, [MarshalAs(UnmanagedType.BStr)] string side, [MarshalAs(UnmanagedType.BStr)] string lots, [MarshalAs(UnmanagedType.BStr)] string price, [MarshalAs(UnmanagedType.BStr)] string fillTime, [MarshalAs(UnmanagedType.BStr)] string openClose, [MarshalAs(UnmanagedType.BStr)] string hedgeFlag);

    /// <summary>
    /// BStr marshaling passes each value as a COM BSTR, the string type VBA uses, so every field
    /// arrives as text and the bool result goes back to the caller.
    /// </summary>
    public delegate bool CallBackOrderUpdate([MarshalAs(UnmanagedType.BStr)] string Status, [MarshalAs(UnmanagedType.BStr)] string OrderID, [MarshalAs(UnmanagedType.BStr)] string traderAcc, [MarshalAs(UnmanagedType.BStr)] string clientOrderID, [MarshalAs(UnmanagedType.BStr)] string ExchangeName, [MarshalAs(UnmanagedType.BStr)] string contractName, [MarshalAs(UnmanagedType.BStr)] string contractDate, [MarshalAs(UnmanagedType.BStr)] string side,
    [MarshalAs(UnmanagedType.BStr)] string type, [MarshalAs(UnmanagedType.BStr)] string lots, [MarshalAs(UnmanagedType.BStr)] string price1, [MarshalAs(UnmanagedType.BStr)] string price2, [MarshalAs(UnmanagedType.BStr)] string fillLots, [MarshalAs(UnmanagedType.BStr)] string fillAveragePrice, [MarshalAs(UnmanagedType.BStr)] string currentLots, [MarshalAs(UnmanagedType.BStr)] string openClose, [MarshalAs(UnmanagedType.BStr)] string HedgeFlags);
    /// <summary>
    /// Single-argument form that carries all fields in one delimited string;
    /// UsingShortOrderFunction and UsingShortFillFunction check for this type.
    /// </summary>
    public delegate bool CallBackShortSyntax([MarshalAs(UnmanagedType.BStr)] string delimitedString);
}
