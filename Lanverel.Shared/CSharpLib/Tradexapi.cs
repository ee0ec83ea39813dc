/*
 * Runs a trading client over two TCP links, one for orders and account data and one for prices,
 * using a framed text protocol. Each frame is '#', a ten-digit zero-padded UTF-8 byte count, '#',
 * and then a body whose fields are split by \x1 and which ends in a newline. Public connect and
 * disconnect calls only push requests onto concurrent stacks; two background threads act on the
 * newest request, open or close sockets, send KeepAlive frames and reconnect when no ACKKeepAlive
 * comes back. Order, amend, cancel and subscribe calls write frames under APILock, while
 * asynchronous read callbacks rebuild frames in a MemoryStream, parse key=value fields into pb*
 * objects and raise listener events. Price subscriptions are counted per contract, so only the
 * first subscribe and the last unsubscribe reach the server, and the market thread resends every
 * counted contract after it reconnects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using TradingPlatformCommons;
using TradingPlatformCommons.Data;
using Lanverel.API.ProtoBufNet;
using OrderTypes = Lanverel.API.ProtoBufNet.OrderTypes;
using System.Collections.Concurrent;

namespace CSharpLib
{
    /// <summary>
    /// Implements ITradeAPI. Outgoing commands are built as strings and written straight to the
    /// current stream. Incoming data is handled on thread-pool callbacks, and connection upkeep
    /// runs on two dedicated background threads, so listener events can arrive on any of these
    /// threads.
    /// </summary>
    public class Tradexapi : ITradeAPI
    {
        //Private Constants
        private const char FIELD_DELIMITER = '\x1';
        /// <summary>
        /// Size of the byte array handed to each BeginRead. A frame longer than this is collected
        /// over several callbacks in the per-connection MemoryStream before it is parsed.
        /// </summary>
        private const int BUFFERSIZE = 10240;

        //Private Properties
        private ITradeAPIListener itradeAPIListener;
        /// <summary>
        /// Client order IDs are built as oidPrefix + "-" + oidSeed, and the seed goes up after each
        /// use: prefix "A" with seed 7 gives "A-7", and the next order gets "A-8".
        /// </summary>
        private string oidPrefix;
        private int oidSeed;
        /// <summary>
        /// Set only by DoConnectTrade; the read callback compares its own client with this field to
        /// tell a live read chain from one that belongs to a replaced client.
        /// </summary>
        private TcpClient tradeClient;
        /// <summary>
        /// Set on each successful trade connect and never cleared, so the null checks in the
        /// senders only catch the case where no connection was ever made.
        /// </summary>
        private NetworkStream tradeStream;
        private TcpClient marketClient;
        private NetworkStream marketStream;
        /// <summary>
        /// Serializes the public calls and the keepalive writes, so frames from the caller threads
        /// and from the monitor threads never interleave on one stream.
        /// </summary>
        private object APILock = new object();
        /// <summary>
        /// The endpoint passed to the last DoConnectTrade call. The monitor compares each new
        /// request against it, and DisconnectTrade copies it into its request.
        /// </summary>
        private string tradeIP;
        private int tradePort;
        private string marketIP;
        private int marketPort;
        /// <summary>
        /// Pending connection requests. The monitor threads use only the top entry, which is the
        /// newest one, and pop the rest, so several quick calls come down to the last one.
        /// </summary>
        ConcurrentStack<SocketConnection> stackMarketSockets = new ConcurrentStack<SocketConnection>();
        ConcurrentStack<SocketConnection> stackTradeSockets = new ConcurrentStack<SocketConnection>();
        /// <summary>
        /// Cleared by the monitor after it sends a KeepAlive and set again by ProcessMarketMessage
        /// when an ACKKeepAlive frame is parsed; the monitor reads it after sleeping to decide
        /// whether the link is still answering.
        /// </summary>
        private bool isMarketConnectedByCheck;
        private bool isTradeConnectedByCheck;
        /// <summary>
        /// Seconds without received data before a KeepAlive is sent, and also how long the monitor
        /// waits for its answer.
        /// </summary>
        private int timeForKeepAlive;
        /// <summary>
        /// Seconds a monitor thread sleeps between passes, so a new connect or disconnect request
        /// takes effect within about this long.
        /// </summary>
        private int checkIntervals;
        /// <summary>
        /// Set at the start of every market read callback, including callbacks that bring only part
        /// of a frame or report that the link closed.
        /// </summary>
        private DateTime lastMarketReceiveTime;
        private DateTime lastTradeReceiveTime;
        /// <summary>
        /// Used only to format the trace line written when the trade keepalive times out.
        /// </summary>
        private DateTime timeOutOfTrade;
        private DateTime timeOutOfMarket;
        private Thread marketCheck;
        private Thread tradeCheck;
        /// <summary>
        /// Maps "exchange\contract\date" to the number of SubscribePrice calls not yet matched by
        /// UnsubscribePrice. It has its own lock because the market monitor walks it to resubscribe
        /// without holding APILock.
        /// </summary>
        private Dictionary<string, int> subscriptionCounts;

        /// <summary>
        /// One queued request for a monitor thread: either connect to IP and Port, or close the
        /// current link.
        /// </summary>
        class SocketConnection
        {
            public string IP { get; set; }
            public int Port { get; set; }
            /// <summary>
            /// When true the monitor closes the link, and IP and Port are ignored.
            /// </summary>
            public bool IsWantToDisconnect { get; set; }

            public SocketConnection(string ip, int port, bool isDisconn)
            {
                IP = ip;
                Port = port;
                IsWantToDisconnect = isDisconn;
            }
        }

        /// <summary>
        /// State carried through BeginRead into the callback: the stream and client the read was
        /// started on, the buffer being filled, and the MemoryStream that holds unparsed bytes for
        /// the whole life of one connection.
        /// </summary>
        class BeginReadInfo
        {
            public NetworkStream NetStream { get; set; }
            /// <summary>
            /// Shared by every read on one connection, so a frame split across reads is joined
            /// here; a new connection gets a new instance.
            /// </summary>
            public MemoryStream MemStream { get; set; }
            public byte[] ByteArray { get; set; }
            public TcpClient Client { get; set; }

            public BeginReadInfo(NetworkStream netStream, TcpClient client, byte[] bytes, MemoryStream memStream)
            {
                this.NetStream = netStream;
                this.Client = client;
                this.ByteArray = bytes;
                this.MemStream = memStream;
            }
        }

        // Construct
        public Tradexapi(ITradeAPIListener listener, string orderIDPrefix, int orderIDSeed)
        {
            // The listener is stored without a null check; every event is later raised on it
            // directly.
            itradeAPIListener = listener;
            oidPrefix = orderIDPrefix;
            oidSeed = orderIDSeed;

            // With both values at five, an idle link gets a KeepAlive 5 s after the last received
            // data, is reconnected if no ACK arrives within the next 5 s, and each pass then
            // pauses another 5 s.
            timeForKeepAlive = 5;
            checkIntervals = 5;
            isMarketConnectedByCheck = true;
            isTradeConnectedByCheck = true;
            // The threads are built here but started only by the first ConnectMarket or
            // ConnectTrade. A .NET thread can be started only once, which is why those methods
            // check IsAlive first.
            marketCheck = new Thread(CheckConnectOfMarket);//开启行情连接监视线程
            tradeCheck = new Thread(CheckConnectOfTrade);//开启交易连接监视线程
            // Background threads do not keep the process alive, and both loop forever with no exit
            // path.
            marketCheck.IsBackground = true;
            tradeCheck.IsBackground = true;

            subscriptionCounts = new Dictionary<string, int>();
        }

        /// <summary>
        /// Returns at once. The connection is made later on the trade monitor thread, and success
        /// shows only through OnHostConnected; a failed attempt is traced and retried on later
        /// passes.
        /// </summary>
        public void ConnectTrade(string ipAddress, int port)//连接交易
        {
            lock (APILock)
            {

                SocketConnection socket = new SocketConnection(ipAddress, port,false);
                // The request is pushed before the thread starts, so the first pass of a new
                // monitor always finds it.
                stackTradeSockets.Push(socket);

                // The first call starts the monitor; later calls only queue a request, which
                // replaces any earlier one still waiting.
                if (!tradeCheck.IsAlive)
                {
                    tradeCheck.Start();
                }

                return;
            }

        }

        /// <summary>
        /// Works like ConnectTrade for the price link: it queues a request, starts the market
        /// monitor once, and reports success only through OnPriceConnected.
        /// </summary>
        public void ConnectMarket(string ipAddress, int port)//连接行情
        {
            lock (APILock)
            {

                SocketConnection socket = new SocketConnection(ipAddress, port,false);
                stackMarketSockets.Push(socket);

                if (!marketCheck.IsAlive)
                {
                    marketCheck.Start();
                }

                return;
            }
        }

        /// <summary>
        /// Queues a close request; the monitor closes the client, sets it to null and raises
        /// OnHostDisconnected on its next pass. The monitor then stays idle until a new connect
        /// request arrives.
        /// </summary>
        public void DisconnectTrade()
        {
            lock (APILock)
            {

                // tradeIP and tradePort only fill the request; with IsWantToDisconnect set, the
                // monitor ignores them.
                SocketConnection socket = new SocketConnection(tradeIP, tradePort,true);
                stackTradeSockets.Push(socket);

                return;
            }
        }

        /// <summary>
        /// Works like DisconnectTrade for the price link, ending in OnPriceDisconnected once the
        /// monitor closes the market client.
        /// </summary>
        public void DisconnectMarket()
        {
            lock (APILock)
            {
                SocketConnection socket = new SocketConnection(marketIP, marketPort,true);
                stackMarketSockets.Push(socket);

                return;
            }
        }
 
        /// <summary>
        /// Counts subscriptions per contract and sends a Subscribe frame only on the first one. For
        /// example, two calls for X\Y\Z move the count from 0 to 1 and from 1 to 2; only the first
        /// writes to the market stream, and the second returns success straight away, even when no
        /// link is open.
        /// </summary>
        public ReturnedStatus SubscribePrice(string exchangeName, string contractName, string contractDate, bool DOM)
        {
            lock (APILock)
            {
                int count = 0;
                string quoteSymbol;
                // The dictionary is locked as well as APILock because the market monitor iterates
                // it while holding only this lock.
                lock (subscriptionCounts)
                {
                    // The key uses the same backslash-joined form as the Contract field, and the
                    // market monitor splits it back into three parts to resubscribe after a
                    // reconnect.
                    quoteSymbol = exchangeName + "\\" + contractName + "\\" + contractDate;
                    if (!subscriptionCounts.TryGetValue(quoteSymbol, out count))
                    {
                        count = 0;
                    }
                    ++count;
                    // The count is stored before anything is sent, so a contract whose first
                    // Subscribe fails is still counted and is sent again after the next market
                    // reconnect.
                    subscriptionCounts[quoteSymbol] = count;
                }

                if (count == 1)
                {
                    // DOM is passed on, but the Subscribe frame carries only the contract.
                    return DoSubscribePrice(exchangeName, contractName, contractDate, DOM);
                }
                else
                {
                    return new ReturnedStatus(true, TradeAPIErrors.API_no_error, null);
                }

            }
        }

        /// <summary>
        /// Mirror of SubscribePrice. A count going from 2 to 1 sends nothing; going from 1 to 0
        /// removes the key and sends Unsubscribe. A contract that was never subscribed returns
        /// success with nothing sent and nothing changed.
        /// </summary>
        public ReturnedStatus UnsubscribePrice(string exchangeName, string contractName, string contractDate, bool DOM)
        {
            lock (APILock)
            {
                int count = 0;
                string quoteSymbol;
                lock (subscriptionCounts)
                {
                    quoteSymbol = exchangeName + "\\" + contractName + "\\" + contractDate;
                    if (!subscriptionCounts.TryGetValue(quoteSymbol, out count))
                    {
                        //Exceptional Case
                        return new ReturnedStatus(true, TradeAPIErrors.API_no_error, null);
                    }
                    --count;
                    if (count == 0)
                    {
                        // Removing the key at zero keeps the market monitor from resubscribing
                        // contracts nobody holds any more.
                        subscriptionCounts.Remove(quoteSymbol);
                    }
                    else
                    {
                        subscriptionCounts[quoteSymbol] = count;
                    }
                }
                if (count == 0)
                {
                    return DoUnsubscribePrice(exchangeName, contractName, contractDate, DOM);
                }
                else
                {
                    return new ReturnedStatus(true, TradeAPIErrors.API_no_error, null);
                }

            }
        }

        /// <summary>
        /// Builds and writes one SendOrder frame. The order type is checked first, then the flags
        /// are translated, and a client order ID is taken only when a trade stream exists. On any
        /// failure clientOrderID comes back null, and the order's status later arrives through
        /// OnOrderUpdated with the same ID.
        /// </summary>
        public ReturnedStatus AddOrder(string traderAccount, string exchangeName, string contractName, string contractDate, OrderTypes orderType, OrderSides buyOrSell, int lots, string price1, string price2, OrderOpenOrClose OC, PositionType hedgeFlag, Dictionary<string, string> options, out string clientOrderID)
        {
            lock (APILock)
            {
                ReturnedStatus returnedInfo;
                clientOrderID = null;
                returnedInfo = new ReturnedStatus();
                returnedInfo.IsSuccess = true;

                // Only the four listed types are accepted; any other returns
                // API_unknown_order_type before an order ID is used up.
                if (orderType != OrderTypes.Limit && orderType != OrderTypes.Market && orderType != OrderTypes.Stop && orderType != OrderTypes.StopLimit)
                {
                    return new ReturnedStatus(false, TradeAPIErrors.API_unknown_order_type, null);
                }

                string hedgeType = TranslateHedgeFlag(hedgeFlag);

                string openOrClose = TranslateOCFlag(OC);

                try
                {
                    if (tradeStream != null)
                    {
                        // The seed advances before the write, so an order whose write throws still
                        // uses up its number even though clientOrderID is returned as null.
                        clientOrderID = oidPrefix + "-" + (oidSeed++);

                        string Condition = null;
                        string AutoCancel = null;
                        string AutoClose = null;

                        // BuySell and OrderType are written with the enum names, for example "Buy"
                        // and "Limit", while OpenClose and HedgeType use the short codes from
                        // TranslateOCFlag and TranslateHedgeFlag. A null price1 is written as an
                        // empty value.
                        string orderString = "SendOrder" + FIELD_DELIMITER +
                            "ClientOrderID=" + clientOrderID + FIELD_DELIMITER +
                            "Contract=" + exchangeName + "\\" + contractName + "\\" + contractDate + FIELD_DELIMITER +
                            "BuySell=" + buyOrSell + FIELD_DELIMITER +
                            "Quantity=" + lots + FIELD_DELIMITER +
                            "OrderType=" + orderType + FIELD_DELIMITER +
                            "OpenClose=" + openOrClose + FIELD_DELIMITER +
                            "Price1=" + price1 + FIELD_DELIMITER +
                            "HedgeType=" + hedgeType;
                        // The Account field is added only when an account is given; otherwise the
                        // field is left out.
                        if (!string.IsNullOrEmpty(traderAccount))
                        {
                            orderString += FIELD_DELIMITER + "Account=" + traderAccount;
                        }
                        if (!string.IsNullOrEmpty(price2))
                        {
                            orderString += FIELD_DELIMITER + "Price2=" + price2;
                        }
                        if (AutoClose != null)
                        {
                            orderString += FIELD_DELIMITER + "AutoClose=" + AutoClose;
                        }
                        if (AutoCancel != null)
                        {
                            orderString += FIELD_DELIMITER + "AutoCancel=" + AutoCancel;
                        }
                        if (Condition != null)
                        {
                            orderString += FIELD_DELIMITER + "Condition=" + Condition;
                        }

                        // The newline ends the body and is counted in the length prefix; the
                        // receiving side drops it by reading msgLen - 1 bytes.
                        orderString += "\n";

                        // The prefix counts UTF-8 bytes, not characters. A 40-byte body becomes
                        // "#0000000040#" plus the body, which gives the fixed 12-byte header that
                        // the read callbacks expect.
                        orderString = "#" + Encoding.UTF8.GetBytes(orderString).Length.ToString("0000000000") + "#" + orderString;

                        // The whole frame, account included, goes to the trace listeners.
                        Trace.WriteLine(orderString);

                        byte[] tempBuf = Encoding.UTF8.GetBytes(orderString);

                        // A write on a closed or broken stream throws, and the catch below turns
                        // that into API_not_connected.
                        tradeStream.Write(tempBuf, 0, tempBuf.Length);
                    }
                    else
                    {
                        returnedInfo.Error = TradeAPIErrors.API_not_connected;
                        returnedInfo.IsSuccess = false;
                    }
                }
                catch (Exception ex) { 

                    returnedInfo.Error = TradeAPIErrors.API_not_connected;
                    returnedInfo.IsSuccess = false;
                }

                if (!returnedInfo.IsSuccess)
                {
                    clientOrderID = null;
                }
                return returnedInfo;
            }
        }

        /// <summary>
        /// Same frame as the single-account overload, but the hedge flags, the open/close flags and
        /// the accounts are each joined with '|'. For example [Speculate, Hedge] gives
        /// HedgeType=S|A, and [Open, Close] gives OpenClose=O|C. Empty flag lists return
        /// API_custom_message; a null list throws out of the method, because Count() runs outside
        /// the try block.
        /// </summary>
        public ReturnedStatus AddOrder(List<string> traderAccounts, string exchangeName, string contractName, string contractDate, OrderTypes orderType, OrderSides buyOrSell, int lots, string price1, string price2, List<OrderOpenOrClose> OCs, List<PositionType> hedgeFlags,
            Dictionary<string, string> options, out string clientOrderID)
        {
            lock (APILock)
            {
                ReturnedStatus returnedInfo;
                clientOrderID = null;
                returnedInfo = new ReturnedStatus();
                returnedInfo.IsSuccess = true;

                if (orderType != OrderTypes.Limit && orderType != OrderTypes.Market && orderType != OrderTypes.Stop && orderType != OrderTypes.StopLimit)
                {
                    return new ReturnedStatus(false, TradeAPIErrors.API_unknown_order_type, null);
                }

                string hedgeType = string.Empty;
                // The flags are translated in list order with no separator after the last one, so
                // a single flag gives a plain code such as "S".
                if (hedgeFlags.Count() > 0)
                {
                    for (int i = 0; i < hedgeFlags.Count(); i++)
                    {
                        hedgeType += TranslateHedgeFlag(hedgeFlags[i]);
                        if (i < hedgeFlags.Count()-1)
                        {
                            hedgeType += "|";
                        }
                    }
                }
                else
                {
                    return new ReturnedStatus(false, TradeAPIErrors.API_custom_message, "No hedge flag is given.");
                }

                string openOrClose = string.Empty;
                // Checked after the hedge flags, so when both lists are empty the hedge-flag
                // message is the one returned.
                if (OCs.Count() > 0)
                {
                    for (int i = 0; i < OCs.Count(); i++)
                    {
                        openOrClose += TranslateOCFlag(OCs[i]);
                        if (i < OCs.Count()-1)
                        {
                            openOrClose += "|";
                        }
                    }
                }
                else
                {
                    return new ReturnedStatus(false, TradeAPIErrors.API_custom_message, "No OpenClose flag is given.");
                }

                try
                {
                    if (tradeStream != null)
                    {
                        clientOrderID = oidPrefix + "-" + (oidSeed++);
                        string Condition = null;
                        string AutoCancel = null;
                        string AutoClose = null;

                        string orderString = "SendOrder" + FIELD_DELIMITER +
                            "ClientOrderID=" + clientOrderID + FIELD_DELIMITER +
                            "Contract=" + exchangeName + "\\" + contractName + "\\" + contractDate + FIELD_DELIMITER +
                            "BuySell=" + buyOrSell + FIELD_DELIMITER +
                            "Quantity=" + lots + FIELD_DELIMITER +
                            "OrderType=" + orderType + FIELD_DELIMITER +
                            "OpenClose=" + openOrClose + FIELD_DELIMITER +
                            "Price1=" + price1 + FIELD_DELIMITER +
                            "HedgeType=" + hedgeType;
                        // A null or empty account list leaves out the Account field, as an empty
                        // account does in the other overload.
                        if (traderAccounts != null && traderAccounts.Count() > 0)
                        {
                            string tmpAccount = "";
                            for (int i = 0; i < traderAccounts.Count(); i++)
                            {
                                tmpAccount += traderAccounts[i];
                                if (i < traderAccounts.Count() - 1)
                                {
                                    tmpAccount += "|";
                                }
                            }
                            orderString += FIELD_DELIMITER + "Account=" + tmpAccount;
                        }
                        if (!string.IsNullOrEmpty(price2))
                        {
                            orderString += FIELD_DELIMITER + "Price2=" + price2;
                        }
                        if (AutoClose != null)
                        {
                            orderString += FIELD_DELIMITER + "AutoClose=" + AutoClose;
                        }
                        if (AutoCancel != null)
                        {
                            orderString += FIELD_DELIMITER + "AutoCancel=" + AutoCancel;
                        }
                        if (Condition != null)
                        {
                            orderString += FIELD_DELIMITER + "Condition=" + Condition;
                        }

                        orderString += "\n";

                        orderString = "#" + Encoding.UTF8.GetBytes(orderString).Length.ToString("0000000000") + "#" + orderString;

                        Trace.WriteLine(orderString);

                        byte[] tempBuf = Encoding.UTF8.GetBytes(orderString);

                        tradeStream.Write(tempBuf, 0, tempBuf.Length);
                    }
                    else
                    {
                        returnedInfo.Error = TradeAPIErrors.API_not_connected;
                        returnedInfo.IsSuccess = false;
                    }
                }
                catch (Exception ex)
                {

                    returnedInfo.Error = TradeAPIErrors.API_not_connected;
                    returnedInfo.IsSuccess = false;
                }

                if (!returnedInfo.IsSuccess)
                {
                    clientOrderID = null;
                }
                return returnedInfo;
            }
        }

        /// <summary>
        /// Writes an AmendOrder frame holding ClientOrderID, Quantity, Price1 and Price2 (when
        /// given). Unlike AddOrder, it does not trace the frame and checks neither the order type
        /// nor the ID.
        /// </summary>
        public ReturnedStatus AmendOrder(string clientOrderID, string traderAccount, OrderTypes orderType, int lots, string price1, string price2)
        {
            lock (APILock)
            {
                ReturnedStatus returnedInfo;
                returnedInfo = new ReturnedStatus();
                returnedInfo.IsSuccess = true;
                try
                {
                    if (tradeStream != null)
                    {
                        string orderString = "AmendOrder" + FIELD_DELIMITER +
                            "ClientOrderID=" + clientOrderID + FIELD_DELIMITER +
                            "Quantity=" + lots + FIELD_DELIMITER +
                            "Price1=" + price1;
                        if (!string.IsNullOrEmpty(price2))
                        {
                            orderString += FIELD_DELIMITER + "Price2=" + price2;
                        }
                        orderString += "\n";

                        // Uses the same 12-byte length header as every other outgoing frame.
                        orderString = "#" + Encoding.UTF8.GetBytes(orderString).Length.ToString("0000000000") + "#" + orderString;

                        byte[] tempBuf = Encoding.UTF8.GetBytes(orderString);

                        tradeStream.Write(tempBuf, 0, tempBuf.Length);
                    }
                    else
                    {
                        returnedInfo.Error = TradeAPIErrors.API_not_connected;
                        returnedInfo.IsSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    returnedInfo.Error = TradeAPIErrors.API_not_connected;
                    returnedInfo.IsSuccess = false;
                }
                return returnedInfo;
            }
        }

        /// <summary>
        /// Writes a CancelOrder frame for the given client ID; a null ID is written as an empty
        /// value. The result comes later as an order update.
        /// </summary>
        public ReturnedStatus CancelOrder(string clientOrderID)
        {
            lock (APILock)
            {
                ReturnedStatus returnedInfo;
                returnedInfo = new ReturnedStatus();
                returnedInfo.IsSuccess = true;
                try
                {
                    if (tradeStream != null)
                    {
                        string orderString = "CancelOrder" + FIELD_DELIMITER +
                            "ClientOrderID=" + clientOrderID;
                        orderString += "\n";

                        orderString = "#" + Encoding.UTF8.GetBytes(orderString).Length.ToString("0000000000") + "#" + orderString;

                        byte[] tempBuf = Encoding.UTF8.GetBytes(orderString);

                        tradeStream.Write(tempBuf, 0, tempBuf.Length);
                    }
                    else
                    {
                        returnedInfo.Error = TradeAPIErrors.API_not_connected;
                        returnedInfo.IsSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    returnedInfo.Error = TradeAPIErrors.API_not_connected;
                    returnedInfo.IsSuccess = false;
                }
                return returnedInfo;
            }
        }

        #region Connect Methods

        /// <summary>
        /// Endless loop owning the market link. Each pass takes the newest request, then closes,
        /// replaces, keeps alive or reopens the connection. ip, port and isDisconnected are kept
        /// between passes, so once a connect request is taken the thread keeps that endpoint
        /// connected until a later request changes it.
        /// </summary>
        private void CheckConnectOfMarket()
        {
            SocketConnection socket;
            string ip = null;
            int port = 0;
            bool isDisconnected = false;

            while (true)
            {

                // Peeks the newest request and then empties the stack; with Connect A and Connect
                // B queued between passes, only B is used.
                if (stackMarketSockets.TryPeek(out socket))
                {
                    isDisconnected = socket.IsWantToDisconnect;
                    ip = socket.IsWantToDisconnect ? null : socket.IP;
                    port = socket.IsWantToDisconnect ? 0 : socket.Port;

                    while (stackMarketSockets.TryPop(out socket)) ;
                }

                // The client is set to null after closing, so later passes under the same request
                // find nothing to close and raise no repeated events.
                if(isDisconnected){

                    if (marketClient != null)
                    {
                        marketClient.Close();
                        marketClient = null;
                        itradeAPIListener.OnPriceDisconnected(this);
                    }
                }
                else
                {

                    if (marketClient != null)
                    {
                        // A request for a different endpoint replaces the link: the old client is
                        // closed and the listener told before DoConnectMarket opens the new one.
                        if (ip != null && ip != marketIP || port != marketPort)
                        {
                            marketClient.Close();
                            itradeAPIListener.OnPriceDisconnected(this);
                            DoConnectMarket(ip, port);
                        }
                        else
                        {
                            // The keepalive check runs only while the socket still reports
                            // Connected; otherwise the reconnect branch below handles it.
                            if (marketClient.Connected)
                            {

                                DateTime timeNow = System.DateTime.Now;
                                // For example, with data last received at time t and
                                // timeForKeepAlive 5, a KeepAlive is sent on the first pass at or
                                // after t + 5 s. Any received bytes move t forward, so a busy feed
                                // never triggers one.
                                if (timeNow.CompareTo(lastMarketReceiveTime.AddSeconds(timeForKeepAlive)) >= 0)
                                {

                                    string KeepAlive = "KeepAlive\n";// Send keepAlive

                                    // "KeepAlive\n" is 10 bytes, giving the frame
                                    // "#0000000010#KeepAlive\n".
                                    KeepAlive = "#" + Encoding.UTF8.GetBytes(KeepAlive).Length.ToString("0000000000") + "#" + KeepAlive;

                                    byte[] tempBuf = Encoding.UTF8.GetBytes(KeepAlive);


                                    if (marketStream != null)
                                    {

                                        bool lockTaken = false;
                                        try
                                        {
                                            // The lockTaken form of Monitor.Enter means the
                                            // finally block releases APILock only when it was
                                            // really taken, and the write shares that lock with
                                            // the public senders.
                                            Monitor.Enter(APILock, ref lockTaken);
                                            marketStream.Write(tempBuf, 0, tempBuf.Length);
                                        }
                                        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                                        {
                                            // a broken link: no answer comes, so the check below reconnects
                                        }
                                        finally
                                        {
                                            if (lockTaken) Monitor.Exit(APILock);
                                        }
                                    }


                                    // Cleared only after the write, so an ACK that arrives while
                                    // the thread sleeps sets it back to true; other traffic during
                                    // the wait does not count as an answer.
                                    isMarketConnectedByCheck = false;

                                    timeOutOfMarket = DateTime.Now.AddSeconds(timeForKeepAlive);
                                    // The thread blocks for the whole wait, so requests queued
                                    // meanwhile are picked up only after this cycle ends.
                                    Thread.Sleep(timeForKeepAlive * 1000);
                                    if (!isMarketConnectedByCheck)
                                    {

                                        Trace.WriteLine(string.Format("Market is Timeout ,reconnect... Timeout: {0} Now:{1}"
                                                                               , timeOutOfMarket.ToString("HH:mm:ss")
                                                                               , DateTime.Now.ToString("HH:mm:ss")));
                                        // On a timeout the link to the same endpoint is closed,
                                        // the listener told, a new connection made, and every
                                        // counted contract subscribed again.
                                        marketClient.Close();
                                        itradeAPIListener.OnPriceDisconnected(this);
                                        DoConnectMarket(ip, port);
                                        //Resubscribe these contracts
                                        if (marketClient != null)
                                        {
                                            // Resubscribing calls DoSubscribePrice directly, so
                                            // counts do not change and each contract is sent once,
                                            // whatever its count, with DOM set to true.
                                            lock (subscriptionCounts)
                                            {
                                                foreach (string quoteSymbol in subscriptionCounts.Keys)
                                                {
                                                    string[] quotes = quoteSymbol.Split(new char[] { '\\' });
                                                    DoSubscribePrice(quotes[0], quotes[1], quotes[2], true);
                                                }
                                            }
                                        }
                                    }
                                    // The extra sleep and continue skip the sleep at the bottom of
                                    // the loop, so a full keepalive cycle lasts timeForKeepAlive +
                                    // checkIntervals seconds, 10 s with the defaults.
                                    Thread.Sleep(checkIntervals * 1000);
                                    continue;
                                }
                            }

                            // Connected reflects the last socket operation, so a link that a read
                            // callback closed or that failed a write is reopened here, with
                            // subscriptions resent.
                            if (!marketClient.Connected)
                            {
                                Trace.WriteLine("Market Client disconnect ,reconnect...  " + DateTime.Now.ToString("HH:mm:ss"));
                                marketClient.Close();
                                itradeAPIListener.OnPriceDisconnected(this);
                                DoConnectMarket(ip, port);
                                if (marketClient != null)
                                {
                                    lock (subscriptionCounts)
                                    {
                                        foreach (string quoteSymbol in subscriptionCounts.Keys)
                                        {
                                            string[] quotes = quoteSymbol.Split(new char[] { '\\' });
                                            DoSubscribePrice(quotes[0], quotes[1], quotes[2], true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else// marketClient == null
                    {
                        // Used on the first pass after ConnectMarket and after a disconnect was
                        // followed by a new connect; a successful connect resends every counted
                        // subscription.
                        DoConnectMarket(ip, port);
                        if (marketClient != null)
                        {
                            lock (subscriptionCounts)
                            {
                                foreach (string quoteSymbol in subscriptionCounts.Keys)
                                {
                                    string[] quotes = quoteSymbol.Split(new char[] { '\\' });
                                    DoSubscribePrice(quotes[0], quotes[1], quotes[2], true);
                                }
                            }
                        }

                    }

                }

                // The pause between passes sets how quickly new requests and dropped links are
                // noticed.
                Thread.Sleep(checkIntervals * 1000);
            }
        }

        /// <summary>
        /// Same loop as CheckConnectOfMarket for the trade link, with OnHostConnected and
        /// OnHostDisconnected as its events. It does not resend anything after a reconnect, because
        /// the trade side keeps no subscription state.
        /// </summary>
        private void CheckConnectOfTrade()
        {
            SocketConnection socket;
            string ip = null;
            int port = 0;
            bool isDisconnected = false;

            while (true)
            {

                // Newest request wins and the stack is emptied, as on the market side.
                if (stackTradeSockets.TryPeek(out socket))
                {
                    isDisconnected = socket.IsWantToDisconnect;
                    ip = socket.IsWantToDisconnect ? null : socket.IP;
                    port = socket.IsWantToDisconnect ? 0 : socket.Port;

                    while (stackTradeSockets.TryPop(out socket)) ;
                }

                if (isDisconnected)
                {

                    if (tradeClient != null)
                    {
                        tradeClient.Close();
                        tradeClient = null;
                        itradeAPIListener.OnHostDisconnected(this);
                    }
                }
                else
                {


                    if (tradeClient != null)
                    {
                        // A different requested endpoint closes the current link and connects to
                        // the new one in the same pass.
                        if (ip != null && ip != tradeIP || port != tradePort)
                        {
                            tradeClient.Close();
                            itradeAPIListener.OnHostDisconnected(this);
                            DoConnectTrade(ip, port);
                        }
                        else
                        {

                            if (tradeClient.Connected)
                            {

                                DateTime timeNow = System.DateTime.Now;
                                // The same idle rule as on the market side: a KeepAlive is sent
                                // only when nothing has been received for timeForKeepAlive
                                // seconds.
                                if (timeNow.CompareTo(lastTradeReceiveTime.AddSeconds(timeForKeepAlive)) >= 0)
                                {

                                    string KeepAlive = "KeepAlive\n";// Send keepAlive

                                    KeepAlive = "#" + Encoding.UTF8.GetBytes(KeepAlive).Length.ToString("0000000000") + "#" + KeepAlive;

                                    byte[] tempBuf = Encoding.UTF8.GetBytes(KeepAlive);

                                    if (tradeStream != null)
                                    {
                                        bool lockTaken = false;
                                        try
                                        {
                                            Monitor.Enter(APILock, ref lockTaken);
                                            tradeStream.Write(tempBuf, 0, tempBuf.Length);
                                        }
                                        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                                        {
                                            // a broken link: no answer comes, so the check below reconnects
                                        }
                                        finally
                                        {
                                            if (lockTaken) Monitor.Exit(APILock);
                                        }
                                    }
                                    // Set back to true only by ProcessTradeMessage when it parses
                                    // an ACKKeepAlive frame during the sleep that follows.
                                    isTradeConnectedByCheck = false;

                                    timeOutOfTrade = DateTime.Now.AddSeconds(timeForKeepAlive);
                                    Thread.Sleep(timeForKeepAlive * 1000);
                                    if (!isTradeConnectedByCheck)
                                    {


                                        Trace.WriteLine(string.Format("Trade is Timeout ,reconnect... Timeout: {0} Now:{1}"
                                                                               , timeOutOfTrade.ToString("HH:mm:ss")
                                                                               , DateTime.Now.ToString("HH:mm:ss")));
                                        tradeClient.Close();
                                        itradeAPIListener.OnHostDisconnected(this);
                                        // Reconnects to the same endpoint; OnHostConnected is
                                        // raised once the new link is up.
                                        DoConnectTrade(ip, port);
                                    }
                                    // The extra pause and continue make a keepalive cycle last
                                    // timeForKeepAlive + checkIntervals seconds.
                                    Thread.Sleep(checkIntervals * 1000);
                                    continue;
                                }
                            }

                            // Reached when the socket no longer reports Connected, for example
                            // after a read callback closed it.
                            if (!tradeClient.Connected)
                            {

                                tradeClient.Close();
                                itradeAPIListener.OnHostDisconnected(this);
                                DoConnectTrade(ip, port);
                            }
                        }
                    }
                    else// tradeClient == null
                    {
                        // No client yet, or the last one was dropped by a disconnect request: try
                        // to connect to the requested endpoint.
                        DoConnectTrade(ip, port);
                    }

                }

                Thread.Sleep(checkIntervals * 1000);
            }
        }

        /// <summary>
        /// Opens the trade link and starts its read chain. The endpoint is recorded before the
        /// attempt, so the monitor's endpoint check sees the requested address even when the
        /// connect fails.
        /// </summary>
        private void DoConnectTrade(string ip, int port)//启动交易连接
        {
            tradeIP = ip;
            tradePort = port;
            try
            {
                // This TcpClient constructor resolves and connects synchronously, blocking the
                // monitor thread. On failure it throws, the catch below only traces it, and the
                // fields keep their previous objects.
                tradeClient = new TcpClient(tradeIP, tradePort);//建立交易连接


                if (tradeClient != null)
                {
                    tradeStream = tradeClient.GetStream();

                    // A fresh MemoryStream per connection keeps a partial frame from an old link
                    // out of the new link's parsing.
                    MemoryStream totalRev = new MemoryStream();
                    byte[] buf = new byte[BUFFERSIZE];
                    BeginReadInfo tradeInfo = new BeginReadInfo(tradeStream, tradeClient, buf, totalRev);
                    // Starts the first asynchronous read. Each callback starts the next one, so
                    // the chain runs until zero bytes are read, an exception occurs, or the client
                    // is replaced.
                    tradeStream.BeginRead(buf, 0, buf.Length, new AsyncCallback(ProcessTradeMessage),
                                          tradeInfo);//生成一个异步接收，一有数据收到，使用ProcessTradeMessage处理函数。

                    // Raised only after the read has started, so replies to anything the listener
                    // sends in response are received.
                    itradeAPIListener.OnHostConnected(this);
                }

            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}\r\n{1}", ex.Message, ex.StackTrace);
                if (ex.InnerException != null)
                {
                    Trace.TraceError("{0}\r\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace);
                }
            }
        }

        /// <summary>
        /// 行情连接
        /// </summary>
        private void DoConnectMarket(string ip, int port)//启动行情连接
        {
            marketIP = ip;
            marketPort = port;
            try
            {
                marketClient = new TcpClient(marketIP, marketPort);//初始化行情TCPClient


                if (marketClient != null)
                {
                    marketStream = marketClient.GetStream();
                    MemoryStream totalRev = new MemoryStream();
                    byte[] buf = new byte[BUFFERSIZE];
                    BeginReadInfo marketInfo = new BeginReadInfo(marketStream, marketClient, buf, totalRev);
                    marketStream.BeginRead(buf, 0, buf.Length, new AsyncCallback(ProcessMarketMessage), marketInfo);

                    itradeAPIListener.OnPriceConnected(this);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}\r\n{1}", ex.Message, ex.StackTrace);
                if (ex.InnerException != null)
                {
                    Trace.TraceError("{0}\r\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace);
                }
            }
        }

        /// <summary>
        /// 发送申请
        /// </summary>
        private ReturnedStatus DoSubscribePrice(string exchangeName, string contractName, string contractDate, bool DOM)
        {
            ReturnedStatus returnedInfo;

            returnedInfo = new ReturnedStatus();
            returnedInfo.IsSuccess = true;

            try
            {
                // A stream left over from a closed client is not null, so a write to it throws,
                // and the catch reports API_not_connected.
                if (marketStream != null)
                {
                    string subscribeString = "Subscribe" + FIELD_DELIMITER +
                        "Contract=" + exchangeName + "\\" + contractName + "\\" + contractDate;
                    subscribeString += "\n";

                    subscribeString = "#" + Encoding.UTF8.GetBytes(subscribeString).Length.ToString("0000000000") +
                                      "#" + subscribeString;

                    byte[] tempBuf = Encoding.UTF8.GetBytes(subscribeString);

                    marketStream.Write(tempBuf, 0, tempBuf.Length);
                }
                else
                {
                    returnedInfo.Error = TradeAPIErrors.API_not_connected;
                    returnedInfo.IsSuccess = false;
                }
            }
            catch (Exception ex)
            {
                returnedInfo.Error = TradeAPIErrors.API_not_connected;
                returnedInfo.IsSuccess = false;
            }

            return returnedInfo;
        }

        /// <summary>
        /// Writes one Unsubscribe frame for the contract; it is reached only when the last counted
        /// subscription is released.
        /// </summary>
        private ReturnedStatus DoUnsubscribePrice(string exchangeName, string contractName, string contractDate, bool DOM)
        {
            ReturnedStatus returnedInfo;

            returnedInfo = new ReturnedStatus();
            returnedInfo.IsSuccess = true;

            try
            {
                if (marketStream != null)
                {
                    string unsubscribeString = "Unsubscribe" + FIELD_DELIMITER +
                        "Contract=" + exchangeName + "\\" + contractName + "\\" + contractDate;
                    unsubscribeString += "\n";

                    unsubscribeString = "#" + Encoding.UTF8.GetBytes(unsubscribeString).Length.ToString("0000000000") +
                                        "#" + unsubscribeString;

                    byte[] tempBuf = Encoding.UTF8.GetBytes(unsubscribeString);

                    marketStream.Write(tempBuf, 0, tempBuf.Length);
                }
                else
                {
                    returnedInfo.Error = TradeAPIErrors.API_not_connected;
                    returnedInfo.IsSuccess = false;
                }
            }
            catch (Exception ex)
            {
                returnedInfo.Error = TradeAPIErrors.API_not_connected;
                returnedInfo.IsSuccess = false;
            }

            return returnedInfo;
        }

        /// <summary>
        /// Completes one read on the trade link, appends the bytes to the connection's
        /// MemoryStream, and parses every complete frame in it. ACKKeepAlive frames set the
        /// keepalive flag. OrderUpdate, FillReceived, AccountUpdate and PositionUpdate are turned
        /// into pb* objects and passed to the listener, and other commands are dropped. It then
        /// starts the next read with the same MemoryStream.
        /// </summary>
        private void ProcessTradeMessage(IAsyncResult iar)
        {
            if (iar.AsyncState == null) return;

            // Updated before the stale-client check and before EndRead, so even a callback that
            // reports a closed link counts as activity for the keepalive timer.
            lastTradeReceiveTime = DateTime.Now;
            BeginReadInfo beginReadInfo = (BeginReadInfo)iar.AsyncState;
            byte[] buffer = beginReadInfo.ByteArray;
            NetworkStream stream = beginReadInfo.NetStream;
            MemoryStream memStream = beginReadInfo.MemStream;

            TcpClient client = beginReadInfo.Client;

            // A callback from a client that has since been replaced returns without EndRead and
            // without starting another read, which ends that old chain.
            if (client != tradeClient)
            {
                return;
            }

            try
            {
                int numberOfBytesRead = stream.EndRead(iar);
                // Zero bytes means the peer closed the link. The client is closed and the listener
                // told, no new read is started, and the monitor reconnects once it sees the link
                // is no longer connected.
                if (numberOfBytesRead == 0)
                {
                    client.Close();
                    itradeAPIListener.OnHostDisconnected(this);
                    return;
                }
                // Position marks the end of buffered, unparsed data, and index 0 is always the
                // start of a frame, because each parsed frame is shifted out below.
                memStream.Write(buffer, 0, numberOfBytesRead);

                // GetBuffer gives the stream's own array without copying, so the shifts below
                // change the stored bytes in place; nothing is written to the stream inside the
                // loop, so the array stays the same one.
                byte[] memBuffer = memStream.GetBuffer();
                while (true)
                {
                    int msgLen = 0;
                    // The 12 header bytes are '#', ten digits and '#'; bytes 1 to 10 are parsed,
                    // so "#0000000025#" gives msgLen 25. A non-numeric header throws
                    // FormatException, which the generic catch handles by closing the link.
                    if (memStream.Position >= 12)
                    {
                        msgLen = Int32.Parse(Encoding.UTF8.GetString(memBuffer, 1, 10));//读取要处理的信息的长度
                    }

                    // A frame is complete when 12 + msgLen bytes are buffered, 37 for msgLen 25.
                    // Otherwise the loop stops and waits for more data.
                    if (msgLen > 0 && memStream.Position >= 12 + msgLen)
                    {
                        // msgLen - 1 leaves out the trailing newline that every sender appends.
                        string strTradeMessage = Encoding.UTF8.GetString(memBuffer, 12, msgLen - 1);//信息转换为字符串

                        #region [ Process the trade messages
                        if (strTradeMessage.StartsWith("ACKKeepAlive"))
                        {

                            isTradeConnectedByCheck = true;
                            // Moves the bytes after this frame to the front. With Position 50 and
                            // a 37-byte frame, 13 bytes are copied down and Position becomes 13.
                            // Length is never reduced; only Position marks where the valid data
                            // ends.
                            for (int Index = 0; Index < memStream.Position - 12 - msgLen; Index++)
                            {
                                memBuffer[Index] = memBuffer[Index + 12 + msgLen];
                            }
                            memStream.Position = memStream.Position - 12 - msgLen;//当前的MemoryStream的索引
                        }
                        else
                        {
                            // OnReady fires before the message is parsed, so the listener is told
                            // the snapshot is complete before any fields of that same message are
                            // handled.
                            if (strTradeMessage.EndsWith("SnapshotDone"))
                            {
                                itradeAPIListener.OnReady(this);
                            }

                            // The first part is the command; each later part is split at its first
                            // '=' only, so a value may itself contain '='. A field with no '='
                            // makes the [1] index throw, and the generic catch then closes the
                            // link.
                            string[] result = strTradeMessage.Split('\x01');//满足\x01处作为结束符

                            List<string> paralist = new List<string>();
                            for (int idx = 0; idx < result.Length; idx++)
                            {
                                if(idx!=0){
                                    paralist.Add(result[idx].Split(new char[] { '=' }, 2)[0]);
                                    paralist.Add(result[idx].Split(new char[] { '=' }, 2)[1]);
                                }
                                else
                                {
                                    paralist.Add(result[idx]);
                                }
                            }

                            // The flattened array is [command, key1, value1, key2, value2, ...],
                            // which is why each handler below steps by two from index 1.
                            result = paralist.ToArray();

                            // Order fields are applied one at a time into a new object; keys the
                            // mapper does not know are ignored.
                            if (result[0] == "OrderUpdate")//订单更新
                            {
                                pbOrderInfo orderInfo = new pbOrderInfo();
                                for (int i = 1; i < result.Length; i += 2)
                                {
                                    GenerateOrderInfo(result[i], result[i + 1], orderInfo);
                                }

                                // An order update without ClientOrderID is parsed but not passed
                                // on.
                                if (orderInfo.ClientOrderID != null)
                                {
                                    itradeAPIListener.OnOrderUpdated(this, orderInfo);
                                }
                            }
                            else if (result[0] == "FillReceived")
                            {
                                pbFillInfo fillInfo = new pbFillInfo();
                                for (int i = 1; i < result.Length; i += 2)
                                {
                                    GenerateFillInfo(result[i], result[i + 1], fillInfo);
                                }
                                // A fill is passed on only when it has a FillID.
                                if (fillInfo.FillID != null)
                                {
                                    itradeAPIListener.OnFillReceived(this, fillInfo);
                                }
                            }
                            else if (result[0] == "AccountUpdate")
                            {
                                pbAccountInfo accountInfo = new pbAccountInfo();
                                for (int i = 1; i < result.Length; i += 2)
                                {
                                    GenerateAccountInfo(result[i], result[i + 1], accountInfo);
                                }
                                if (accountInfo.TraderAccount != null)
                                {
                                    // Each AccountUpdate frame carries one account, wrapped in a
                                    // one-item list for the listener.
                                    itradeAPIListener.OnTraderAccountsAdded(this, new List<pbAccountInfo>() { accountInfo });
                                }
                            }
                            else if (result[0] == "PositionUpdate")
                            {
                                pbPositionInfo positionInfo = new pbPositionInfo();
                                for (int i = 1; i < result.Length; i += 2)
                                {
                                    GeneratePositionInfo(result[i], result[i + 1], positionInfo);
                                }
                                if (positionInfo.TraderAccount != null)
                                {
                                    // Each PositionUpdate frame carries one position, passed on as
                                    // a one-item list and only when it names an account.
                                    itradeAPIListener.OnPositionsUpdated(this, new List<pbPositionInfo>() { positionInfo });
                                }
                            }

                            // Same shift as for ACKKeepAlive frames; every parsed frame is removed
                            // whether or not its command was recognized.
                            for (int Index = 0; Index < memStream.Position - 12 - msgLen; Index++)
                            {
                                memBuffer[Index] = memBuffer[Index + 12 + msgLen];
                            }
                            memStream.Position = memStream.Position - 12 - msgLen;
                        }
                        #endregion
                    }
                    else
                    {
                        break;
                    }
                }
                // A fresh byte array is used for the next read, while the MemoryStream with any
                // partial frame is carried over.
                byte[] newBuffer = new byte[BUFFERSIZE];
                BeginReadInfo newInfo = new BeginReadInfo(stream, client, newBuffer, memStream);
                stream.BeginRead(newBuffer, 0, newBuffer.Length, new AsyncCallback(ProcessTradeMessage), newInfo);
            }
            catch (System.IO.IOException ex)
            {
                // An IOException from EndRead only writes the inner exception to the trace; no new
                // read is started, so the chain ends and the monitor's Connected check decides
                // whether to reconnect.
                if (ex.InnerException != null)
                {
                    Trace.TraceError("{0}\r\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace);
                }
            }
            catch (Exception ex)
            {
                // Any other exception, for example from parsing a header, a number or a date, is
                // traced in full before the link is closed.
                Trace.TraceError("{0}\r\n{1}", ex.Message, ex.StackTrace);
                if (ex.InnerException != null)
                {
                    Trace.TraceError("{0}\r\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace);
                }
                if (client.Connected)   // a message that cannot be read ends the reading: the check connects again
                {
                    client.Close();
                    itradeAPIListener.OnHostDisconnected(this);
                }
            }
        }

        /// <summary>
        /// Sets one pbOrderInfo field from one key/value pair. Unknown keys are ignored, and
        /// unknown values for BuySell, Status, OpenClose and HedgeType leave the field as it was.
        /// An empty key is skipped.
        /// </summary>
        private void GenerateOrderInfo(string orderKey, string orderValue, pbOrderInfo orderInfo)
        {
            if (string.IsNullOrEmpty(orderKey))
            {
                return;
            }

            switch (orderKey)
            {
                case "ClientOrderID":
                    orderInfo.ClientOrderID = orderValue;
                    break;
                case "ServerOrderID":
                    orderInfo.OrderID = orderValue;
                    break;
                case "Contract":
                    // The value must have at least three backslash-separated parts; fewer make the
                    // indexing throw, and the read callback then closes the link.
                    string[] contractTokens = orderValue.Split(new char[] { '\\' }, StringSplitOptions.None);
                    orderInfo.ExchangeName = contractTokens[0];
                    orderInfo.ContractName = contractTokens[1];
                    orderInfo.ContractDate = contractTokens[2];
                    break;
                case "Account":
                    orderInfo.TraderAccount = orderValue;
                    break;
                case "BuySell":
                    if (orderValue == "Buy")
                    {
                        orderInfo.Side = OrderSides.Buy;
                    }
                    else if (orderValue == "Sell")
                    {
                        orderInfo.Side = OrderSides.Sell;
                    }
                    break;
                case "Status":
                    switch (orderValue)
                    {
                        case "Filled":
                            orderInfo.Status = Lanverel.API.ProtoBufNet.OrderStates.Filled;
                            break;
                        case "Cancelled":
                            orderInfo.Status = Lanverel.API.ProtoBufNet.OrderStates.Cancelled;
                            break;
                        case "Rejected":
                            orderInfo.Status = Lanverel.API.ProtoBufNet.OrderStates.Rejected;
                            break;
                        case "Working":
                            orderInfo.Status = Lanverel.API.ProtoBufNet.OrderStates.Working;
                            break;
                        case "Queued":
                            orderInfo.Status = Lanverel.API.ProtoBufNet.OrderStates.Queued;
                            break;
                        case "Sent":
                            orderInfo.Status = Lanverel.API.ProtoBufNet.OrderStates.Sent;
                            break;
                        case "AmendPending":
                            orderInfo.Status = Lanverel.API.ProtoBufNet.OrderStates.AmendPending;
                            break;
                        case "CancelPending":
                            orderInfo.Status = Lanverel.API.ProtoBufNet.OrderStates.CancelPending;
                            break;
                    }
                    break;
                case "Quantity":
                    // An empty Quantity gives 0; non-numeric text throws FormatException.
                    orderInfo.Lots = orderValue == "" ? 0 : Int32.Parse(orderValue);
                    break;
                case "Price1":
                    orderInfo.Price1 = orderValue;
                    break;
                case "Price2":
                    orderInfo.Price2 = orderValue;
                    break;
                case "AmountFilled":
                    orderInfo.AmountFilled = orderValue == "" ? 0 : Int32.Parse(orderValue);
                    break;
                case "AveragePrice":
                    orderInfo.AveragePrice = orderValue;
                    break;
                case "OpenClose":
                    // The same letter codes that TranslateOCFlag sends for Open, Close and
                    // CloseToday; "A" maps to Auto.
                    switch (orderValue)
                    {
                        case "O":
                            orderInfo.OpenClose = OrderOpenOrClose.Open;
                            break;
                        case "C":
                            orderInfo.OpenClose = OrderOpenOrClose.Close;
                            break;
                        case "T":
                            orderInfo.OpenClose = OrderOpenOrClose.CloseToday;
                            break;
                        case "A":
                            orderInfo.OpenClose = OrderOpenOrClose.Auto;
                            break;
                    }
                    break;
                case "HedgeType":
                    // Reverse of TranslateHedgeFlag: S is Speculate, H is Arbitrage and A is
                    // Hedge.
                    switch (orderValue)
                    {
                        case "S":
                            orderInfo.HedgeFlag = PositionType.Speculate;
                            break;
                        case "H":
                            orderInfo.HedgeFlag = PositionType.Arbitrage;
                            break;
                        case "A":
                            orderInfo.HedgeFlag = PositionType.Hedge;
                            break;
                    }
                    break;
                case "Error":
                    orderInfo.NonExecReason = orderValue;
                    break;
                case "OrderType":
                    orderInfo.Type = GetOrderType(orderValue);
                    break;
                case "RelatedOrder":
                    orderInfo.RelatedOrder = orderValue;
                    break;
            }
        }

        /// <summary>
        /// Reverse of the enum names AddOrder writes into OrderType; any other text, empty
        /// included, maps to OrderTypes.Others.
        /// </summary>
        private OrderTypes GetOrderType(string orderValue)
        {
            switch (orderValue)
            {
                case "Market":
                    return OrderTypes.Market;
                case "Limit":
                    return OrderTypes.Limit;
                case "Stop":
                    return OrderTypes.Stop;
                case "StopLimit":
                    return OrderTypes.StopLimit;
                default:
                    return OrderTypes.Others;
            }
        }

        /// <summary>
        /// Sets one pbFillInfo field from one key/value pair, using the same codes as
        /// GenerateOrderInfo. Unknown keys are ignored, and a parse failure in Quantity or
        /// FilledTime throws back into the read callback.
        /// </summary>
        private void GenerateFillInfo(string fillKey, string fillValue, pbFillInfo fillInfo)
        {
            if (string.IsNullOrEmpty(fillKey))
            {
                return;
            }

            switch (fillKey)
            {
                case "FillID":
                    fillInfo.FillID = fillValue;
                    break;
                case "ClientOrderID":
                    fillInfo.ClientOrderID = fillValue;
                    break;
                case "ServerOrderID":
                    fillInfo.OrderID = fillValue;
                    break;
                case "Contract":
                    // Needs at least three backslash-separated parts, as in the order mapper.
                    string[] contractTokens = fillValue.Split(new char[] { '\\' }, StringSplitOptions.None);
                    fillInfo.ExchangeName = contractTokens[0];
                    fillInfo.ContractName = contractTokens[1];
                    fillInfo.ContractDate = contractTokens[2];
                    break;
                case "Account":
                    fillInfo.TraderAccount = fillValue;
                    break;
                case "BuySell":
                    if (fillValue == "Buy")
                    {
                        fillInfo.Side = OrderSides.Buy;
                    }
                    else if (fillValue == "Sell")
                    {
                        fillInfo.Side = OrderSides.Sell;
                    }
                    break;
                case "Quantity":
                    fillInfo.Lots = fillValue == "" ? 0 : Int32.Parse(fillValue);
                    break;
                case "Price":
                    fillInfo.Price = fillValue;
                    break;
                case "FilledTime":
                    // A new DateTimeFormatInfo is built on invariant settings. A time-only value
                    // such as "14:03:21" is parsed onto the current date, and text that cannot be
                    // parsed throws FormatException.
                    DateTimeFormatInfo format = new DateTimeFormatInfo();
                    format.ShortDatePattern = "HH:mm:ss";
                    fillInfo.FilledTime = Convert.ToDateTime(fillValue, format);
                    break;
                case "OpenClose":
                    switch (fillValue)
                    {
                        case "O":
                            fillInfo.OpenClose = OrderOpenOrClose.Open;
                            break;
                        case "C":
                            fillInfo.OpenClose = OrderOpenOrClose.Close;
                            break;
                        case "T":
                            fillInfo.OpenClose = OrderOpenOrClose.CloseToday;
                            break;
                        case "A":
                            fillInfo.OpenClose = OrderOpenOrClose.Auto;
                            break;
                    }
                    break;
                case "HedgeType":
                    switch (fillValue)
                    {
                        case "S":
                            fillInfo.HedgeFlag = PositionType.Speculate;
                            break;
                        case "H":
                            fillInfo.HedgeFlag = PositionType.Arbitrage;
                            break;
                        case "A":
                            fillInfo.HedgeFlag = PositionType.Hedge;
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets one pbAccountInfo field. Numbers are read with double.TryParse in the current
        /// culture, and a value that does not parse leaves the field unset instead of throwing.
        /// Unknown keys are ignored.
        /// </summary>
        private void GenerateAccountInfo(string accountKey, string accountValue, pbAccountInfo accountInfo)
        {
            if (string.IsNullOrEmpty(accountKey))
            {
                return;
            }

            switch (accountKey)
            {
                case "Account":
                    accountInfo.TraderAccount = accountValue;
                    break;
                case "Balance":
                    double tmpBalance;
                    if (!double.TryParse(accountValue, out tmpBalance))
                    {
                        break;
                    }
                    accountInfo.Balance = tmpBalance;
                    break;
                case "Margin":
                    double tmpMargin;
                    if (!double.TryParse(accountValue, out tmpMargin))
                    {
                        break;
                    }
                    accountInfo.UsedMargin = tmpMargin;
                    break;
                case "Cash":
                    double tmpCash;
                    if (!double.TryParse(accountValue, out tmpCash))
                    {
                        break;
                    }
                    accountInfo.Cash = tmpCash;
                    break;
                case "UnPL":
                    double tmpUnPL;
                    if (!double.TryParse(accountValue, out tmpUnPL))
                    {
                        break;
                    }
                    accountInfo.UnPL = tmpUnPL;
                    break;
                case "ClosePL":
                    double tmpClosePL;
                    // Same rule as the cases above, written as a positive test: only a value that
                    // parses is stored.
                    if (double.TryParse(accountValue, out tmpClosePL))
                    {
                        accountInfo.ClosedPL = tmpClosePL;
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets one pbPositionInfo field. The int and double values use TryParse, so bad numbers
        /// are skipped without error.
        /// </summary>
        private void GeneratePositionInfo(string positionKey, string positionValue, pbPositionInfo positionInfo)
        {
            if (string.IsNullOrEmpty(positionKey))
            {
                return;
            }

            switch (positionKey)
            {
                case "Account":
                    positionInfo.TraderAccount = positionValue;
                    break;
                case "Contract":
                    string[] contractTokens = positionValue.Split(new char[] { '\\' });
                    // Unlike the order and fill mappers, a Contract that does not have exactly
                    // three parts is ignored here instead of throwing.
                    if (contractTokens.Length != 3)
                    {
                        break;
                    }
                    positionInfo.ExchangeName = contractTokens[0];
                    positionInfo.ContractName = contractTokens[1];
                    positionInfo.ContractDate = contractTokens[2];
                    break;
                case "HedgeType":
                    switch (positionValue)
                    {
                        case "S":
                            positionInfo.HedgeFlag = PositionType.Speculate;
                            break;
                        case "H":
                            positionInfo.HedgeFlag = PositionType.Arbitrage;
                            break;
                        case "A":
                            positionInfo.HedgeFlag = PositionType.Hedge;
                            break;
                    }
                    break;
                case "Buys":
                    int tmpBuys;
                    if (!int.TryParse(positionValue, out tmpBuys))
                    {
                        break;
                    }
                    positionInfo.Buys = tmpBuys;
                    break;
                case "Sells":
                    int tmpSells;
                    if (!int.TryParse(positionValue, out tmpSells))
                    {
                        break;
                    }
                    positionInfo.Sells = tmpSells;
                    break;
                case "PrevBuys":
                    int tmpPrevBuys;
                    if (!int.TryParse(positionValue, out tmpPrevBuys))
                    {
                        break;
                    }
                    positionInfo.PrevBuys = tmpPrevBuys;
                    break;
                case "PrevSells":
                    int tmpPrevSells;
                    if (!int.TryParse(positionValue, out tmpPrevSells))
                    {
                        break;
                    }
                    positionInfo.PrevSells = tmpPrevSells;
                    break;
                case "BuyAveragePrice":
                    double tmpBuyAveragePrice;
                    if (!double.TryParse(positionValue, out tmpBuyAveragePrice))
                    {
                        break;
                    }
                    positionInfo.BuyAveragePrice = tmpBuyAveragePrice;
                    break;
                case "SellAveragePrice":
                    double tmpSellAveragePrice;
                    if (!double.TryParse(positionValue, out tmpSellAveragePrice))
                    {
                        break;
                    }
                    positionInfo.SellAveragePrice = tmpSellAveragePrice;
                    break;
                case "ClosedPL":
                    double tmpClosedPL;
                    if(double.TryParse(positionValue, out tmpClosedPL))
                    {
                        positionInfo.ClosedPL = tmpClosedPL;
                    }
                    break;
            }
        }

        /// <summary>
        /// Market-side counterpart of ProcessTradeMessage, with the same framing, header parsing,
        /// stale-client check and buffer shifting. Only PriceUpdate is parsed and passed to
        /// OnPriceUpdated; other non-keepalive frames are consumed and dropped.
        /// </summary>
        private void ProcessMarketMessage(IAsyncResult iar)
        {
            if (iar.AsyncState == null) return;

            // As on the trade side, every callback, including one for a closed link, resets the
            // keepalive timer.
            lastMarketReceiveTime = DateTime.Now;
            BeginReadInfo beginReadInfo = (BeginReadInfo)iar.AsyncState;
            byte[] buffer = beginReadInfo.ByteArray;
            NetworkStream stream = beginReadInfo.NetStream;
            MemoryStream memStream = beginReadInfo.MemStream;
            TcpClient client = beginReadInfo.Client;
            // A read chain left over from a replaced market client ends here without reading.
            if (client != marketClient)
            {
                return;
            }

            try
            {
                int numberOfBytesRead = stream.EndRead(iar);
                // The peer closed the price link; closing the client lets the monitor's Connected
                // check reconnect and resubscribe.
                if (numberOfBytesRead == 0)
                {
                    client.Close();
                    itradeAPIListener.OnPriceDisconnected(this);
                    return;
                }

                memStream.Write(buffer, 0, numberOfBytesRead);
                byte[] memBuffer = memStream.GetBuffer();
                while (true)
                {
                    int msgLen = 0;
                    if (memStream.Position >= 12)
                    {
                        // Same 12-byte header as on the trade link: '#', ten digits giving the
                        // body length in bytes, then '#'.
                        msgLen = Int32.Parse(Encoding.UTF8.GetString(memBuffer, 1, 10));//读取要处理的信息的长度
                    }

                    if (msgLen > 0 && memStream.Position >= 12 + msgLen)
                    {

                        #region process the market messages
                        string strMarketMessage = Encoding.UTF8.GetString(memBuffer, 12, msgLen - 1);//信息转换为字符串
                        if (strMarketMessage.StartsWith("ACKKeepAlive"))
                        {
                            isMarketConnectedByCheck = true;
                            for (int Index = 0; Index < memStream.Position - 12 - msgLen; Index++)
                            {
                                memBuffer[Index] = memBuffer[Index + 12 + msgLen];
                            }
                            memStream.Position = memStream.Position - 12 - msgLen;//当前的MemoryStream的索引

                        }
                        else
                        {

                            // Splitting on '=' and '\x01' together gives [command, key, value,
                            // ...] directly, which relies on no value containing '='.
                            string[] result = strMarketMessage.Split(new char[] { '=', '\x01' }, StringSplitOptions.None);//满足\x01处作为结束符，并把自己的关键字去掉
                            if (result[0] == "PriceUpdate")
                            {
                                pbPriceInfo priceInfo = new pbPriceInfo();
                                // Every nested item and both depth lists are created up front, so
                                // GeneratePriceInfo can fill fields without null checks, and
                                // fields the frame lacks stay at their defaults.
                                priceInfo.Last = new pbPriceItem();
                                priceInfo.Low = new pbPriceItem();
                                priceInfo.High = new pbPriceItem();
                                priceInfo.Total = new pbPriceItem();
                                priceInfo.Opening = new pbPriceItem();
                                priceInfo.Closing = new pbPriceItem();
                                priceInfo.BidDOM = new List<pbPriceItem>();
                                priceInfo.OfferDOM = new List<pbPriceItem>();
                                priceInfo.Settlement = new pbPriceItem();
                                for (int i = 1; i < result.Length; i += 2)
                                {
                                    GeneratePriceInfo(result[i], result[i + 1], priceInfo);
                                }
                                // A price update is passed on only when it named a Contract.
                                if (priceInfo.ExchangeName != null)
                                {
                                    itradeAPIListener.OnPriceUpdated(this, priceInfo);
                                }
                            }

                            // The frame is removed whatever its command, so unhandled market
                            // messages are dropped.
                            for (int Index = 0; Index < memStream.Position - 12 - msgLen; Index++)
                            {
                                memBuffer[Index] = memBuffer[Index + 12 + msgLen];
                            }
                            memStream.Position = memStream.Position - 12 - msgLen;
                        }
                        #endregion

                    }
                    else
                    {
                        break;
                    }
                }
                // Starts the next read with a fresh buffer and the same MemoryStream, continuing
                // the chain for this client.
                byte[] newBuffer = new byte[BUFFERSIZE];
                BeginReadInfo newInfo = new BeginReadInfo(stream, client, newBuffer, memStream);
                stream.BeginRead(newBuffer, 0, newBuffer.Length, new AsyncCallback(ProcessMarketMessage), newInfo);

            }
            catch (System.IO.IOException)
            {

                // Only a fixed line is traced; no new read is started, so this client's chain ends
                // and the market monitor decides whether to reconnect.
                Trace.WriteLine("IOException in ProcessMarketMessage And ConnectTrade ");

            }
            catch (Exception ex)
            {
                // Other exceptions, for example a bad number in a price field, are traced in full.
                Trace.TraceError("{0}\r\n{1}", ex.Message, ex.StackTrace);
                if (ex.InnerException != null)
                {
                    Trace.TraceError("{0}\r\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace);
                }
                if (client.Connected)   // a message that cannot be read ends the reading: the check connects again
                {
                    client.Close();
                    itradeAPIListener.OnPriceDisconnected(this);
                }
            }
        }

        /// <summary>
        /// Sets one pbPriceInfo field from one key/value pair. Bid and Offer add depth levels, Last
        /// fills volume and price, Low, High, Open, Close and Settlement store the price text
        /// unchanged, and unknown keys are ignored.
        /// </summary>
        private void GeneratePriceInfo(string priceKey, string priceValue, pbPriceInfo priceInfo)
        {
            if (string.IsNullOrEmpty(priceKey))
            {
                return;
            }
            switch (priceKey)
            {
                case "Contract":
                    // Three parts are needed; fewer make the indexing throw, and the read callback
                    // then closes the price link.
                    string[] Contract = priceValue.Split(new char[] { '\\' }, StringSplitOptions.None);
                    priceInfo.ExchangeName = Contract[0];
                    priceInfo.ContractName = Contract[1];
                    priceInfo.ContractDate = Contract[2];
                    break;
                case "Bid":
                    // The value alternates volume and price: "10,99.5,20,99.4" gives two bid
                    // levels, 10 at 99.5 and 20 at 99.4. An empty volume gives a level with volume
                    // 0 and an empty price.
                    string[] bids = priceValue.Split(new char[] { ',' }, StringSplitOptions.None);
                    for (int i = 0; i < bids.Length; i += 2)
                    {
                        pbPriceItem newBid = new pbPriceItem();
                        newBid.Volume = bids[i] == "" ? 0 : Convert.ToUInt32(bids[i]);
                        newBid.Price = bids[i] == "" ? "" : bids[i + 1];
                        priceInfo.BidDOM.Add(newBid);
                    }
                    break;
                case "Offer":
                    // Same volume,price pairing as Bid, added to OfferDOM in the order received.
                    string[] offers = priceValue.Split(new char[] { ',' }, StringSplitOptions.None);
                    for (int i = 0; i < offers.Length; i += 2)
                    {
                        pbPriceItem newOffer = new pbPriceItem();
                        newOffer.Volume = offers[i] == "" ? 0 : Convert.ToUInt32(offers[i]);
                        newOffer.Price = offers[i] == "" ? "" : offers[i + 1];
                        priceInfo.OfferDOM.Add(newOffer);
                    }
                    break;
                case "Last":
                    if(!string.IsNullOrEmpty(priceValue))
                    {
                        // A non-empty value must hold "volume,price", for example "3,99.6"; a
                        // value with no comma makes last[1] throw.
                        string[] last = priceValue.Split(new char[] { ',' }, StringSplitOptions.None);
                        priceInfo.Last.Volume = last[0] == "" ? 0 : Convert.ToUInt32(last[0]);
                        priceInfo.Last.Price = last[1];
                    }
                    break;
                case "Low":
                    priceInfo.Low.Price = priceValue;
                    break;
                case "High":
                    priceInfo.High.Price = priceValue;
                    break;
                case "Open":
                    priceInfo.Opening.Price = priceValue;
                    break;
                case "Close":
                    priceInfo.Closing.Price = priceValue;
                    break;
                case "Settlement":
                    priceInfo.Settlement.Price = priceValue;
                    break;
                case "Total":
                    // The value is read as a signed int and stored as its absolute value, so
                    // "-150" becomes 150 and an empty value becomes 0.
                    priceInfo.Total.Volume = (uint)(priceValue == "" ? 0 : Math.Abs(Convert.ToInt32(priceValue)));
                    break;
                case "Timestamp":
                    DateTimeFormatInfo format = new DateTimeFormatInfo();
                    format.ShortDatePattern = "HH:mm:ss";
                    // Parsed the same way as FilledTime: a time-only value is placed on the
                    // current date.
                    priceInfo.Timestamp = Convert.ToDateTime(priceValue, format);
                    break;
            }
        }

        /// <summary>
        /// Turns a position type into the code sent in HedgeType: Hedge is "A", Arbitrage is "H",
        /// and every other value, Speculate included, is "S".
        /// </summary>
        string TranslateHedgeFlag(PositionType hedgeFlag)
        {
            string hedgeType = "S";
            if (hedgeFlag == PositionType.Hedge)
            {
                hedgeType = "A";
            }
            else if (hedgeFlag == PositionType.Arbitrage)
            {
                hedgeType = "H";
            }
            else
            {
                hedgeType = "S";
            }
            return hedgeType;
        }

        /// <summary>
        /// Turns the open/close choice into the code sent in OpenClose: Open is "O", Close is "C",
        /// CloseToday is "T", and any other value is sent as "AUTO".
        /// </summary>
        string TranslateOCFlag(OrderOpenOrClose OC)
        {
            string openOrClose = "AUTO";
            if (OC == OrderOpenOrClose.Open)
            {
                openOrClose = "O";
            }
            else if (OC == OrderOpenOrClose.Close)
            {
                openOrClose = "C";
            }
            else if (OC == OrderOpenOrClose.CloseToday)
            {
                openOrClose = "T";
            }
            else
            {
                openOrClose = "AUTO";
            }
            return openOrClose;
        }
        #endregion

    }
}
