/*
 * Serves live market prices to Excel cells through an RTD server, and lets VBA place, amend and
 * cancel orders and receive order and fill callbacks. A lanverel(...) cell formula becomes an RTD
 * topic. StaticRtd.ConnectData records the query in dicPriceDatas and subscribes the instrument on
 * the static Tradexapi link. MTPrices.OnPriceUpdated caches that link's price updates in DicPrices
 * under an exchange\contract\date key. A 200 ms timer prompts Excel to call RefreshData, which
 * re-reads every registered query from that cache through GetOrderResult. Trading goes through
 * ExcelFunctionWrapper: ConnectMT creates an MTTrade under a GUID key that later calls use, and a
 * one-second WinForms timer drains each MTTrade's order and fill queues into the VBA function
 * pointers set by SetOrderCallBack and SetFillCallBack.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using ExcelDna.Integration.Rtd;

using System.Threading;
using CSharpLib;
using Lanverel.API.ProtoBufNet;
using TradingPlatformCommons;
using TradingPlatformCommons.Data;
using OrderTypes = Lanverel.API.ProtoBufNet.OrderTypes;
using System.Windows.Forms;

namespace ExcelPriceRTD
{
    /// <summary>
    /// Holds one RTD topic's query (the three instrument key parts plus the field wanted) and its
    /// last computed value. TopicId starts at -1, and RefreshData skips entries still at -1.
    /// </summary>
    public class PriceQueryInfo
    {
        public PriceQueryInfo()
        {
            TopicId = -1;
        }
        public int TopicId { get; set; }
        public string Exchange { get; set; }
        public string Contract { get; set; }
        public string ContractDate { get; set; }
        /// <summary>
        /// Holds a field name, one of the eight names IsOrder accepts, not a trade order.
        /// </summary>
        public string Order { get; set; }
        /// <summary>
        /// Overwritten by each GetOrderResult call that finds a snapshot. It is typed object so a
        /// parsed price can reach Excel as a decimal number and unparsed text as a string.
        /// </summary>
        public object Result { get; set; }
    }
    /// <summary>
    /// Receives price updates from the trading API and answers field queries from the cached
    /// snapshots; it is the listener object handed to Tradexapi.
    /// </summary>
    public class MTPrices : ITradeAPIListener
    {
        public MTPrices()
        {
            m_NoResult = "";
            m_NoPriceInfo = "";
            // The link and the cache are static, so only the first MTPrices built (by
            // StaticRtd.ServerStart) creates them and connects; later instances reuse both.
            if(lanverelApi == null)
            {
                DicPrices = new ConcurrentDictionary<string, pbPriceInfo>();   // one for the one price link, whose listener is the first MTPrices
                lanverelApi = new Tradexapi(this, "OrderIndex",100);
                // Targets a price service on the local machine at port 56789. Prices only flow
                // once instruments are subscribed through SubscribePrice in ConnectData.
                lanverelApi.ConnectMarket("127.0.0.1", 56789);
            }
        }
        public static CSharpLib.Tradexapi lanverelApi;
        private string m_NoResult;
        private string m_NoPriceInfo;
        /// <summary>
        /// Latest snapshot per instrument, keyed exchange\contract\contractDate; OnPriceUpdated
        /// writes it and GetOrderResult reads it.
        /// </summary>
        public static ConcurrentDictionary<string, pbPriceInfo> DicPrices { get; set; }

        #region ITradeAPI Listener
        public void OnPriceUpdated(ITradeAPI tradeAPI, pbPriceInfo priceUpdate)
        {
            // Example: exchange "X", contract "Y", date "Z" give the key X\Y\Z, the same form
            // GetOrderResult builds. The dictionary uses the default ordinal comparer, so a cell's
            // arguments must match the feed's spelling and case exactly.
            string Key = priceUpdate.ExchangeName + @"\" + priceUpdate.ContractName + @"\" + priceUpdate.ContractDate;
            // Each update replaces the whole earlier snapshot for its key rather than merging
            // fields.
            DicPrices[Key] = priceUpdate;
        }
        /// <summary>
        /// Builds the same key as OnPriceUpdated, fetches the snapshot and picks the requested
        /// field. Prices go out as decimal when decimal.TryParse (current culture) accepts them, so
        /// Excel gets a number; otherwise the raw string goes out. Volumes are returned as the
        /// snapshot holds them. With no snapshot for the key yet, it returns m_NoPriceInfo and
        /// leaves queryInfo.Result unchanged.
        /// </summary>
        public object GetOrderResult(PriceQueryInfo queryInfo)
        {
            string Key = queryInfo.Exchange + @"\" + queryInfo.Contract + @"\" + queryInfo.ContractDate;
            pbPriceInfo priceUpdate = null;
            if (DicPrices.TryGetValue(Key, out priceUpdate))
            {
                decimal Price;
                switch (queryInfo.Order)
                {
                    // Bid and offer read index 0 of BidDOM and OfferDOM, the first depth level.
                    // Example: price text "101.5" becomes decimal 101.5, while text that does not
                    // parse goes out as it is.
                    case "bid":
                        if (decimal.TryParse(priceUpdate.BidDOM[0].Price, out Price))
                            queryInfo.Result = Price;
                        else
                            queryInfo.Result = priceUpdate.BidDOM[0].Price;
                        break;
                    case "bidvol":
                        queryInfo.Result = priceUpdate.BidDOM[0].Volume;
                        break;
                    case "offer":
                        if (decimal.TryParse(priceUpdate.OfferDOM[0].Price, out Price))
                            queryInfo.Result = Price;
                        else
                            queryInfo.Result = priceUpdate.OfferDOM[0].Price;
                        break;
                    case "offervol":
                        queryInfo.Result = priceUpdate.OfferDOM[0].Volume;
                        break;
                    // "stl" reads the Settlement price; "total" below reads the Total volume.
                    case "stl":
                        if (decimal.TryParse(priceUpdate.Settlement.Price, out Price))
                            queryInfo.Result = Price;
                        else
                            queryInfo.Result = priceUpdate.Settlement.Price;
                        break;
                    case "total":
                        queryInfo.Result = priceUpdate.Total.Volume;
                        break;
                    case "last":
                        // For an exchange named STRATEGY, ComputeLastPrice returns a single space,
                        // which fails decimal.TryParse, so the cell receives that space as text
                        // instead of a number.
                        string lastprice = ComputeLastPrice(priceUpdate); //make Strategy trade price appear empty by default
                        if (decimal.TryParse(lastprice, out Price))
                            queryInfo.Result = Price;
                        else
                            queryInfo.Result = lastprice;
                        break;
                    case "lastvol":
                        queryInfo.Result = priceUpdate.Last.Volume;
                        break;
                    // Only names outside the eight cases land here; entries registered through
                    // ConnectData have already passed IsOrder.
                    default:
                        queryInfo.Result = m_NoResult;
                        break;
                }
            }
            else
                return m_NoPriceInfo;
            return queryInfo.Result;
        }
        //make Strategy's exceptions in just PriceManager.cs, we don't want other API are affected
        private string ComputeLastPrice(pbPriceInfo priceUpdate)
        {
            // The comparison ignores case, so "strategy" and "Strategy" also get the blank last
            // price.
            if (string.Equals(priceUpdate.ExchangeName, "STRATEGY", StringComparison.OrdinalIgnoreCase))
            {
                return " ";
            }
            else
            {
                return priceUpdate.Last.Price;
            }
        }
        /// <summary>
        /// Only OnPriceUpdated does work in this listener; this and the other callbacks below are
        /// empty, so connection, order, fill and reference-data events from the price link have no
        /// effect here.
        /// </summary>
        public void OnPriceConnected(ITradeAPI tradeAPI)
        {

        }

        public void OnPriceDisconnected(ITradeAPI tradeAPI)
        {

        }

        public void OnFillReceived(ITradeAPI tradeAPI, pbFillInfo fillUpdate)
        {

        }

        public void OnHostConnected(ITradeAPI tradeAPI)
        {
        }

        public void OnHostDisconnected(ITradeAPI tradeAPI)
        {
        }
        public void OnReady(ITradeAPI tradeAPI)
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

        public void OnCommoditiesAdded(ITradeAPI tradeAPI, List<pbCommodityInfo> commodities)
        {

        }

        public void OnContractsAdded(ITradeAPI tradeAPI, List<pbContractInfo> contracts)
        {
        }

        public void OnTraderAccountsAdded(ITradeAPI tradeAPI, List<pbAccountInfo> accounts)
        {
        }

        public void OnPositionsUpdated(ITradeAPI tradeAPI, List<pbPositionInfo> positions)
        {
        }

        public void OnContractMargin(ITradeAPI tradeAPI, string upTraderAccount, List<pbContractMargin> contractMargins)
        {
        }

        public void OnContractCommission(ITradeAPI tradeAPI, string upTraderAccount, List<pbContractCommission> contractCommission)
        {
        }

        public void OnOrderUpdated(ITradeAPI tradeAPI, pbOrderInfo orderUpdate)
        {
        }

        public void OnInstrumentStatus(ITradeAPI tradeAPI, string exchangeName, string contractName, string contractDate, InstrumentStatus status)
        {
        }
        #endregion
    }
    /// <summary>
    /// Static entry points for worksheets and VBA. It keeps each MTTrade in dicApis under a GUID
    /// key and owns the shared one-second timer that pushes queued order and fill updates to VBA.
    /// </summary>
    public static class ExcelFunctionWrapper
    {
        #region STATIC VARS
        private const string RTDFullName = "ExcelPriceRTD.StaticRtd";
        /// <summary>
        /// Separator between fields in a short-syntax callback string; on the VBA side this is
        /// Chr(31).
        /// </summary>
        private const char delimiter = (char)31;
        /// <summary>
        /// Keyed by the GUID string ConnectMT returns; entries leave only through Disconnect.
        /// </summary>
        private static ConcurrentDictionary<string, MTTrade> dicApis = new ConcurrentDictionary<string, MTTrade>();

        /// <summary>
        /// Created by the first ConnectMT and not stopped in this class. A WinForms timer raises
        /// Tick through the message loop of the thread that created it, so VBA callbacks run on
        /// that thread.
        /// </summary>
        private static System.Windows.Forms.Timer timerForCallBack;
        #endregion

        #region PUBLIC FUNCTIONS EXPOSED TO EXCEL
        [ExcelFunction(Description = "lanverel(\"Exchange\",\"Commodity\",\"Maturity\",\"someOrder\")")]
        public static object lanverel(string exchage, string contract, string contractDate, string order)
        {
            // A null server name means a local RTD server. Excel shares one topic among cells with
            // identical argument arrays. A fourth argument outside IsOrder's names makes the cell
            // show ConnectData's error text.
            return XlCall.RTD(RTDFullName, null, new string[] { exchage, contract, contractDate, order });
        }
        #endregion

        #region PUBLIC and SUPER SECRET FUNCTIONS
        //the return value is a key used in the rest of the VBA methods
        public static string ConnectMT(string orderPrefix, int orderSeed)
        {
            // A single timer serves every connection; later ConnectMT calls only add another
            // MTTrade.
            if (timerForCallBack == null)
            {
                timerForCallBack = new System.Windows.Forms.Timer();
                timerForCallBack.Interval = 1000;
                timerForCallBack.Tick += new EventHandler(winformTimerEvent);
                timerForCallBack.Start();
            }

            // Each call builds a new MTTrade and a fresh GUID, even with the same prefix and seed,
            // so two calls give two independent keys.
            MTTrade mttrade = new MTTrade(orderPrefix, orderSeed);
            System.Guid newkey = System.Guid.NewGuid();
            string generatedkey = newkey.ToString();
            dicApis[generatedkey] = mttrade;
            return generatedkey;
        }

        /// <summary>
        /// An unknown or already removed key does nothing.
        /// </summary>
        public static void Disconnect(string apiID)
        {
            MTTrade outMTtrade;
            if (dicApis.TryRemove(apiID, out outMTtrade))    // the key ends with its link: the timer no longer calls back for it
            {
                outMTtrade.DisconnectTrade(apiID);
            }
        }

        /// <summary>
        /// Turns a VBA AddressOf value into a native delegate for fill callbacks. VBA may pass the
        /// address as a Long (int) or a Double; a double goes through Convert.ToInt64, which rounds
        /// to the nearest integer. Empty args selects the full CallBackFillUpdate signature;
        /// otherwise args lists the fields for the one-string CallBackShortSyntax form. Returns
        /// false for an unknown apiId or when the delegate cannot be made.
        /// </summary>
        public static bool SetFillCallBack(string apiId, object address, string args)
        {
            IntPtr addressOf;
            if (address is int)
                addressOf = new IntPtr((int)address);
            else if (address is double)
                addressOf = new IntPtr(Convert.ToInt64((double)address));
            else
                throw new Exception("Type of addressOf is " + address.GetType().Name);

            MTTrade outMTTrade;

            bool bSuccess = dicApis.TryGetValue(apiId, out outMTTrade);
            if (!bSuccess)
                return false;

            try
            {
                if (string.IsNullOrEmpty(args))
                {
                    outMTTrade.VBAFillFunction = Marshal.GetDelegateForFunctionPointer(addressOf, typeof(CallBackFillUpdate));
                    outMTTrade.FillFunctionArgs = null;
                    return true;
                }
                else
                {
                    // Example: "FillID, Price" becomes ["fillid","price"], matching the lowercase
                    // cases in winformTimerEvent. The timer picks the delegate type from
                    // UsingShortFillFunction, so that flag must agree with the type chosen here.
                    outMTTrade.FillFunctionArgs = args.ToLower().Replace(" ", "").Split(',');
                    outMTTrade.VBAFillFunction = Marshal.GetDelegateForFunctionPointer(addressOf, typeof(CallBackShortSyntax));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same conversion and return rules as SetFillCallBack, but for order updates, using
        /// CallBackOrderUpdate for the full form.
        /// </summary>
        public static bool SetOrderCallBack(string apiId, object address, string args)
        {
            IntPtr addressOf;
            if (address is int)
                addressOf = new IntPtr((int)address);
            else if (address is double)
                addressOf = new IntPtr(Convert.ToInt64((double)address));
            else
                throw new Exception("Type of addressOf is " + address.GetType().Name);

            MTTrade outMTTrade;

            bool bSuccess = dicApis.TryGetValue(apiId, out outMTTrade);

            if (!bSuccess)
                return false;

            try
            {
                if (string.IsNullOrEmpty(args))
                {
                    outMTTrade.VBAOrderFunction = Marshal.GetDelegateForFunctionPointer(addressOf, typeof(CallBackOrderUpdate));
                    outMTTrade.OrderFunctionArgs = null;
                    return true;
                }
                else
                {
                    // Example: "Status, OrderID , Lots" becomes ["status","orderid","lots"]; names
                    // that match no case in winformTimerEvent are skipped without output.
                    outMTTrade.OrderFunctionArgs = args.ToLower().Replace(" ", "").Split(',');
                    outMTTrade.VBAOrderFunction = Marshal.GetDelegateForFunctionPointer(addressOf, typeof(CallBackShortSyntax));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region EXCEL FUNCTIONS
        [ExcelFunction(Description = "Add Order")]
        public static string AddOrder(string apiId, string traderAccount, string exchangeName, string contractName, string contractDate, string orderType, string side, int lots, string price1, string price2, string openClose, string HedgeFlag)
        {
            MTTrade outMTtrade;

            string response;

            bool success = dicApis.TryGetValue(apiId, out outMTtrade);
            if (!success)
            {
                return "apiId error";
            }

            OrderOpenOrClose OpenClose;
            switch (openClose)
            {
                case "Open":
                    OpenClose = OrderOpenOrClose.Open;
                    break;
                case "Close":
                    OpenClose = OrderOpenOrClose.Close;
                    break;
                case "CloseToday":
                    OpenClose = OrderOpenOrClose.CloseToday;
                    break;
                case "Auto":
                    OpenClose = OrderOpenOrClose.Auto;
                    break;
                default:
                    return "OpenClose argument input wrong";
            }
            OrderTypes OrderType;
            switch (orderType)
            {
                case "Market":
                    OrderType = OrderTypes.Market;
                    break;
                case "Limit":
                    OrderType = OrderTypes.Limit;
                    break;
                case "Stop":
                    OrderType = OrderTypes.Stop;
                    break;
                case "StopLimit":
                    OrderType = OrderTypes.StopLimit;
                    break;
                default:
                    return "OrderType argument is wrong";
            }
            OrderSides Side;
            if (string.Compare(side, "S", true) == 0)
            {
                Side = OrderSides.Sell;
            }
            else if (string.Compare(side, "B", true) == 0)
            {
                Side = OrderSides.Buy;
            }
            else
            {
                return "OrderSides argument is wrong";
            }

            PositionType PType;
            if (HedgeFlag == "S")
            {
                PType = PositionType.Speculate;
            }
            else if (HedgeFlag == "H")
            {
                PType = PositionType.Hedge;
            }
            else if (HedgeFlag == "A")
            {
                PType = PositionType.Arbitrage;
            }
            else
            {
                return "PositionType argument is wrong";
            }

            // Blocks the calling Excel thread for up to 1000 ms waiting on TradeManualRES before
            // the order goes out.
            outMTtrade.TradeManualRES.Wait(1000);

            ReturnedStatus status = outMTtrade.LanverelAPI.AddOrder(traderAccount, exchangeName, contractName, contractDate, OrderType, Side, lots, price1, price2, OpenClose, PType, null, out response);

            // A failed status maps to "Disconnected"; on success the caller gets the response text
            // filled in by the API.
            if (status.IsSuccess == false)
                return "Disconnected";

            return response;
        }

        [ExcelFunction(Description = "Amend Order")]
        public static string AmendOrder(string apiId, string clientOrderID, int lots, string price1, string price2)
        {
            MTTrade outMTtrade;

            bool success = dicApis.TryGetValue(apiId, out outMTtrade);

            if (!success)
            {
                return "apiId error";
            }

            outMTtrade.TradeManualRES.Wait(1000);
            ReturnedStatus status = outMTtrade.LanverelAPI.AmendOrder(clientOrderID, null, OrderTypes.Limit, lots, price1, price2);

            if (status.IsSuccess == false)
                return "Disconnected";

            return "Sent";
        }

        [ExcelFunction(Description = "Cancel Order")]
        public static string CancelOrder(string apiId, string orderID)
        {
            MTTrade outMTTrade;

            bool success = dicApis.TryGetValue(apiId, out outMTTrade);

            if (!success)
            {
                return "apiId error";
            }

            outMTTrade.TradeManualRES.Wait(1000);
            ReturnedStatus status = outMTTrade.LanverelAPI.CancelOrder(orderID);

            if (status.IsSuccess == false)
                return "Disconnected";
            else
                return "Sent";
        }
        #endregion

        #region Private methods for internal use

        /// <summary>
        /// Lets the catch blocks below receive corrupted-state exceptions, such as an access
        /// violation from a bad VBA function pointer, which the .NET Framework otherwise does not
        /// pass to managed catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static void winformTimerEvent(Object myObject, EventArgs myEventArgs)
        {
            foreach (MTTrade mttrade in dicApis.Values)
            {
                // A drain starts only when none is running for this MTTrade, a callback is set and
                // at least one order is pending. The flag is set under the MTTrade lock and
                // cleared once the drain ends.
                if (mttrade.RunningOrderFunction.Equals(false) && mttrade.VBAOrderFunction != null && mttrade.DicOrders.Count > 0)
                {
                    lock (mttrade)
                    {
                        mttrade.RunningOrderFunction = true;
                    }
                    List<string> queueOrdersToRemove = new List<string>();

                    string orderQueueID;

                    // The queue holds IDs in arrival order and DicOrders the latest state per ID.
                    // An ID is peeked first and dequeued only after VBA accepts it. Example: with
                    // the queue [A,B], VBA returns true for A and false for B. A is dequeued and
                    // later removed from DicOrders; B stays in both and is offered again next
                    // tick.
                    while (mttrade.QueueOrders.TryPeek(out orderQueueID))
                    {
                        pbOrderInfo pborder;
                        if (mttrade.DicOrders.TryGetValue(orderQueueID, out pborder))
                        {
                            try
                            {
                                if (mttrade.UsingShortOrderFunction == false)
                                {

                                    CallBackOrderUpdate VBAFunc = (CallBackOrderUpdate)mttrade.VBAOrderFunction;

                                    // The full form passes 17 strings. Remaining lots are Lots
                                    // minus AmountFilled; for example, 10 lots with 4 filled sends
                                    // "6".
                                    if (VBAFunc(pborder.Status.ToString(), pborder.OrderID, pborder.TraderAccount, pborder.ClientOrderID, pborder.ExchangeName, pborder.ContractName, pborder.ContractDate, pborder.Side.ToString(), pborder.Type.ToString(), pborder.Lots.ToString(), pborder.Price1, pborder.Price2, pborder.AmountFilled.ToString(), pborder.AveragePrice, (pborder.Lots - pborder.AmountFilled).ToString(), pborder.OpenClose.ToString(), pborder.HedgeFlag.ToString()) == false)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    CallBackShortSyntax VBAFunc = (CallBackShortSyntax)mttrade.VBAOrderFunction;
                                    StringBuilder multipleParams = new StringBuilder("");
                                    // Fields are appended in the order VBA listed them, each
                                    // followed by delimiter; a name that matches no case adds
                                    // nothing.
                                    foreach (string param in mttrade.OrderFunctionArgs)
                                    {
                                        switch (param)
                                        {
                                            case "status":
                                                multipleParams.Append(pborder.Status.ToString()).Append(delimiter);
                                                continue;
                                            case "orderid":
                                            case "id":
                                                multipleParams.Append(pborder.OrderID).Append(delimiter);
                                                continue;
                                            case "traderaccount":
                                                multipleParams.Append(pborder.TraderAccount).Append(delimiter);
                                                continue;
                                            case "clientorderid":
                                                multipleParams.Append(pborder.ClientOrderID).Append(delimiter);
                                                continue;
                                            case "exchangename":
                                            case "exchange":
                                                multipleParams.Append(pborder.ExchangeName).Append(delimiter);
                                                continue;
                                            case "contractname":
                                            case "contract":
                                                multipleParams.Append(pborder.ContractName).Append(delimiter);
                                                continue;
                                            case "contractdate":
                                            case "expiry":
                                            case "contractexpiry":
                                                multipleParams.Append(pborder.ContractDate).Append(delimiter);
                                                continue;
                                            case "side":
                                            case "buyorsell":
                                                multipleParams.Append(pborder.Side.ToString()).Append(delimiter);
                                                continue;
                                            case "type":
                                            case "ordertype":
                                                multipleParams.Append(pborder.Type.ToString()).Append(delimiter);
                                                continue;
                                            case "lots":
                                                multipleParams.Append(pborder.Lots.ToString()).Append(delimiter);
                                                continue;
                                            case "price1":
                                            case "price":
                                                multipleParams.Append(pborder.Price1).Append(delimiter);
                                                continue;
                                            case "price2":
                                                multipleParams.Append(pborder.Price2).Append(delimiter);
                                                continue;
                                            case "amountfilled":
                                            case "filledamount":
                                            case "filled":
                                            case "filllots":
                                            case "filledlots":
                                            case "fillamount":
                                                multipleParams.Append(pborder.AmountFilled.ToString()).Append(delimiter);
                                                continue;
                                            case "averageprice":
                                            case "aveprice":
                                            case "fillaverageprice":
                                            case "fillaveprice":
                                            case "filledaverageprice":
                                            case "filledaveprice":
                                                multipleParams.Append(pborder.AveragePrice).Append(delimiter);
                                                continue;
                                            case "currentlots":
                                                multipleParams.Append((pborder.Lots - pborder.AmountFilled).ToString()).Append(delimiter);
                                                continue;
                                            case "openclose":
                                                multipleParams.Append(pborder.OpenClose.ToString()).Append(delimiter);
                                                continue;
                                            case "hedge":
                                            case "hedgeflag":
                                                multipleParams.Append(pborder.HedgeFlag.ToString()).Append(delimiter);
                                                continue;
                                        }
                                    }
                                    // Drops the trailing separator, so ["status","lots"] yields
                                    // the status text, one separator, then the lots text.
                                    if (multipleParams.Length != 0)
                                        multipleParams.Remove(multipleParams.Length - 1, 1);
                                    if (VBAFunc(multipleParams.ToString()) == false)
                                    {
                                        break;
                                    }
                                }
                                queueOrdersToRemove.Add(orderQueueID); //mark the order as successfully posted to VBA
                                mttrade.QueueOrders.TryDequeue(out orderQueueID);
                            }
                            catch (Exception)
                            {
                                Trace.WriteLine("Cause some exception in VBA orders");
                                // Clearing the delegate stops order callbacks for this MTTrade
                                // until SetOrderCallBack is called again; the failing ID stays at
                                // the head of the queue.
                                mttrade.VBAOrderFunction = null;
                                break;
                            }
                        }
                        else
                            mttrade.QueueOrders.TryDequeue(out orderQueueID); //no order to post under this ID
                    }
                    pbOrderInfo ret;
                    foreach (string queueOrderIDtoRemove in queueOrdersToRemove) //only the posted ones: updates that came meanwhile stay for the next round
                        mttrade.DicOrders.TryRemove(queueOrderIDtoRemove, out ret);
                    lock (mttrade)
                    {
                        mttrade.RunningOrderFunction = false;
                    }
                }

                // Same drain as for orders, gated by RunningFillFunction and DicFills, with
                // QueueFills giving the order.
                if (mttrade.RunningFillFunction.Equals(false) && mttrade.VBAFillFunction != null && mttrade.DicFills.Count > 0)
                {
                    lock (mttrade)
                    {
                        mttrade.RunningFillFunction = true;
                    }
                    List<string> queueFillToRemove = new List<string>();

                    string fillQueueID;
                    while (mttrade.QueueFills.TryPeek(out fillQueueID))
                    {
                        pbFillInfo pbfill;
                        if (mttrade.DicFills.TryGetValue(fillQueueID, out pbfill))
                        {
                            try
                            {
                                if (mttrade.UsingShortFillFunction == false)
                                {
                                    CallBackFillUpdate VBAFunc = (CallBackFillUpdate)mttrade.VBAFillFunction;

                                    // The full fill form passes 13 strings; FilledTime is sent
                                    // through its ToString form.
                                    if (VBAFunc(pbfill.FillID, pbfill.OrderID, pbfill.ClientOrderID, pbfill.TraderAccount, pbfill.ExchangeName, pbfill.ContractName, pbfill.ContractDate, pbfill.Side.ToString(), pbfill.Lots.ToString(), pbfill.Price, pbfill.FilledTime.ToString(), pbfill.OpenClose.ToString(), pbfill.HedgeFlag.ToString()) == false)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    // Short form: builds one delimited string from
                                    // FillFunctionArgs, with the same skipping of unknown names as
                                    // the order drain.
                                    CallBackShortSyntax VBAFunc = (CallBackShortSyntax)mttrade.VBAFillFunction;
                                    StringBuilder multipleParams = new StringBuilder("");
                                    foreach (string param in mttrade.FillFunctionArgs)
                                    {
                                        switch (param)
                                        {
                                            case "fillid":
                                                multipleParams.Append(pbfill.FillID).Append(delimiter);
                                                continue;
                                            case "orderid":
                                                multipleParams.Append(pbfill.OrderID).Append(delimiter);
                                                continue;
                                            case "clientorderid":
                                                multipleParams.Append(pbfill.ClientOrderID).Append(delimiter);
                                                continue;
                                            case "traderaccount":
                                                multipleParams.Append(pbfill.TraderAccount).Append(delimiter);
                                                continue;
                                            case "exchangename":
                                            case "exchange":
                                                multipleParams.Append(pbfill.ExchangeName).Append(delimiter);
                                                continue;
                                            case "contractname":
                                            case "contract":
                                                multipleParams.Append(pbfill.ContractName).Append(delimiter);
                                                continue;
                                            case "contractdate":
                                            case "expiry":
                                            case "contractexpiry":
                                                multipleParams.Append(pbfill.ContractDate).Append(delimiter);
                                                continue;
                                            case "side":
                                            case "buyorsell":
                                                multipleParams.Append(pbfill.Side.ToString()).Append(delimiter);
                                                continue;
                                            case "lots":
                                                multipleParams.Append(pbfill.Lots.ToString()).Append(delimiter);
                                                continue;
                                            case "price1":
                                            case "price":
                                                multipleParams.Append(pbfill.Price).Append(delimiter);
                                                continue;
                                            case "filltime":
                                            case "filledtime":
                                                multipleParams.Append(pbfill.FilledTime.ToString()).Append(delimiter);
                                                continue;
                                            case "openclose":
                                                multipleParams.Append(pbfill.OpenClose.ToString()).Append(delimiter);
                                                continue;
                                            case "hedge":
                                            case "hedgeflag":
                                                multipleParams.Append(pbfill.HedgeFlag.ToString()).Append(delimiter);
                                                continue;
                                        }
                                    }
                                    if (multipleParams.Length != 0)
                                        multipleParams.Remove(multipleParams.Length - 1, 1);
                                    if (VBAFunc(multipleParams.ToString()) == false)
                                    {
                                        break;
                                    }
                                }
                                queueFillToRemove.Add(fillQueueID); //mark the fill as successfully posted to VBA
                                mttrade.QueueFills.TryDequeue(out fillQueueID);
                            }
                            catch (Exception)
                            {
                                Trace.WriteLine("Cause some exception in VBA fills");
                                // Clearing the delegate stops fill callbacks until SetFillCallBack
                                // is called again; the failing fill stays queued.
                                mttrade.VBAFillFunction = null;
                                break;
                            }
                        }
                        else
                            mttrade.QueueFills.TryDequeue(out fillQueueID); //no fill to post under this ID
                    }
                    pbFillInfo ret;
                    foreach (string queueFillIDtoRemove in queueFillToRemove) //only the posted ones: fills that came meanwhile stay for the next round
                        mttrade.DicFills.TryRemove(queueFillIDtoRemove, out ret);
                    lock (mttrade)
                    {
                        mttrade.RunningFillFunction = false;
                    }
                }
            }
        }
        #endregion
    }
    /// <summary>
    /// The Excel RTD server behind lanverel. ServerStart creates the price listener and a notify
    /// timer, ConnectData registers each topic and subscribes its instrument, and RefreshData
    /// returns current values for every registered topic.
    /// </summary>
    public class StaticRtd : IRtdServer
    {
        #region IRtdServer Members
        /// <summary>
        /// Stored here, but the timer lambda in ServerStart uses the captured callbackObject
        /// directly.
        /// </summary>
        IRTDUpdateEvent xlRTDUpdate;
        /// <summary>
        /// Created lazily by the first ConnectData; writes in ConnectData and reads in RefreshData
        /// lock on this dictionary.
        /// </summary>
        public static Dictionary<int, PriceQueryInfo> dicPriceDatas;
        MTPrices MTPricesInfo;

        public object ConnectData(int topicId, ref Array Args, ref bool getNewValues)
        {
            // A wrong argument count returns the message as the cell value without registering or
            // subscribing the topic.
            if (Args.Length != 4)
            {
                return "4 parameters are required.";
            }
            getNewValues = true;
            string exchange = Args.GetValue(0).ToString();
            string contract = Args.GetValue(1).ToString();
            string contractDate = Args.GetValue(2).ToString();
            string order = Args.GetValue(3).ToString();
            try
            {
                if (dicPriceDatas == null)
                {
                    dicPriceDatas = new Dictionary<int, PriceQueryInfo>();
                }
                PriceQueryInfo priceData = new PriceQueryInfo();
                priceData.TopicId = topicId;
                priceData.Exchange = exchange;
                priceData.Contract = contract;
                priceData.ContractDate = contractDate;
                priceData.Order = order;
                // An invalid field name returns a message without storing the topic, so
                // RefreshData never reports it.
                if (IsOrder(order))
                {
                    lock (dicPriceDatas)
                    {
                        dicPriceDatas[topicId] = priceData;
                    }
                }
                else
                    return "Order(last parameter) is not right!";
                // The value returned comes straight from the cache, so a new cell shows
                // m_NoPriceInfo until the first update for its instrument arrives.
                lock (MTPrices.lanverelApi)
                {
                    MTPrices.lanverelApi.SubscribePrice(exchange, contract, contractDate, true);
                }
                return MTPricesInfo.GetOrderResult(priceData);
            }
            catch
            {
                return "ERROR IN QUOTE.";
            }
        }
        /// <summary>
        /// Accepts the same eight lowercase names that GetOrderResult handles, matched exactly; a
        /// new field has to be added in both places.
        /// </summary>
        private bool IsOrder(string order)
        {
            if (order == "bid" || order == "bidvol" ||
                order == "offer" || order == "offervol" ||
                order == "stl" || order == "total" ||
                order == "last" || order == "lastvol")
            {
                return true;
            }
            return false;
        }
        public void DisconnectData(int topicId)
        {
        }

        /// <summary>
        /// Creates the MTPrices that opens the shared price link, then starts the notify timer;
        /// returning 1 reports a successful start to Excel.
        /// </summary>
        public int ServerStart(IRTDUpdateEvent callbackObject)
        {
            xlRTDUpdate = callbackObject;
            MTPricesInfo = new MTPrices();
            _timer = new System.Windows.Forms.Timer();
            // Every 200 ms this tells Excel new data is ready whenever the link exists, whether or
            // not a price changed, so Excel calls RefreshData again soon after.
            _timer.Tick += new EventHandler((o, e) =>
            {
                if (MTPrices.lanverelApi != null)
                {
                    callbackObject.UpdateNotify();
                }
            });
            _timer.Interval = 200;
            _timer.Start();

            return 1;
        }

        /// <summary>
        /// Disposing the timer stops the 200 ms UpdateNotify calls; the static price link and cache
        /// stay as they are.
        /// </summary>
        public void ServerTerminate()
        {
            xlRTDUpdate = null;
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }

        /// <summary>
        /// Returning 1 tells Excel the server is still alive.
        /// </summary>
        public int Heartbeat()
        {
            return 1;
        }
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Builds the 2 x N array Excel expects: row 0 holds topic IDs and row 1 current values,
        /// one column per registered topic. Example: topics 3 and 7 give [[3,7],[v3,v7]] with
        /// topicCount 2. Every call recomputes every topic from the cache.
        /// </summary>
        public Array RefreshData(ref int topicCount)
        {
            object[,] Results = new object[2, dicPriceDatas.Count];
            int index = 0;
            lock (dicPriceDatas)
            {
                foreach (KeyValuePair<int, PriceQueryInfo> keyValueP in dicPriceDatas)
                {
                    // An entry still at -1 leaves its column null but still advances index, so
                    // columns stay in step with topicCount.
                    if (keyValueP.Value.TopicId != -1)
                    {
                        Results[0, index] = keyValueP.Key;
                        Results[1, index] = MTPricesInfo.GetOrderResult(keyValueP.Value);
                    }
                    index++;
                }
                topicCount = dicPriceDatas.Count;
            }
            return Results;
        }
        #endregion
    }
}
