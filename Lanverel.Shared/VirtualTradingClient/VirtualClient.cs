/*
 * Keeps one TLS connection to a trading host, logs a user in, and keeps an in-memory cache of
 * commodities, contracts, currencies, accounts, positions, user commodities, orders, fills and
 * prices. The public methods read that cache under m_clientLock, and the request methods send
 * commands on the shared host socket. ProcessHostMessage, a background thread started by Connect,
 * reconnects, sends keep-alives and the login command, and cuts the received text into XML
 * messages that it applies to the cache. A successful login starts a one-shot data thread that
 * downloads and unpacks a compressed snapshot, then sets m_downloadDone. Listener notifications
 * are queued as tagged object arrays and delivered in order by CallbackProc on its own thread.
 * Callers must call Connect before Login; Login blocks until the host thread signals m_loginDone
 * and, on success, until the snapshot is in.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;     // Trace
using System.Xml;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;


using VirtualTradingCommons;   // ClientCodes, ServerCodes, ClientNetworkResponse, ServerNetworkResponse

using WlmTrader.Common;
using SelvaRia.SSLNet;


using TradingPlatformCommons.Data;
using System.IO.Compression;
using System.Data;
using System.Linq;

using pbCommodityInfo = Lanverel.API.ProtoBufNet.pbCommodityInfo;
using pbContractInfo = Lanverel.API.ProtoBufNet.pbContractInfo;
using pbCurrencyInfo = Lanverel.API.ProtoBufNet.pbCurrencyInfo;
using pbUserCommodity = Lanverel.API.ProtoBufNet.pbUserCommodity;
using pbAccountInfo = Lanverel.API.ProtoBufNet.pbAccountInfo;
using pbPositionInfo = Lanverel.API.ProtoBufNet.pbPositionInfo;
using pbPriceInfo = Lanverel.API.ProtoBufNet.pbPriceInfo;
using OrderSides = Lanverel.API.ProtoBufNet.OrderSides;
using pbOrderInfo = Lanverel.API.ProtoBufNet.pbOrderInfo;
using OrderTypes = Lanverel.API.ProtoBufNet.OrderTypes;
using OrderStates = Lanverel.API.ProtoBufNet.OrderStates;
using pbFillInfo = Lanverel.API.ProtoBufNet.pbFillInfo;
using FillStates = Lanverel.API.ProtoBufNet.FillStates;


namespace VirtualTradingClient
{
    /// <summary>
    /// Each construction overwrites Singleton with the newest instance. All mutable state below is
    /// shared by the caller threads, the host thread, the data thread and CallbackProc, and is read
    /// or written under m_clientLock, apart from the work queue, which has its own lock.
    /// </summary>
    public class VirtualClient
    {
        /// <summary>
        /// Assigned by the constructor, so it always refers to the most recently constructed
        /// client.
        /// </summary>
        public static VirtualClient Singleton { get; set; }
        /// <summary>
        /// Loaded once in the constructor and passed, together with CertName, to SslSocket.Connect
        /// for both the host connection and the data connection.
        /// </summary>
        public X509Certificate ServerCert;

        /// <summary>
        /// Passed with ServerCert on every SslSocket.Connect call; both connections use the same
        /// value.
        /// </summary>
        public const string CertName = "SelvaRiaServer";

        /// <summary>
        /// Most callbacks reach the listener through CallbackProc, but the wrong-password and
        /// force-logout paths in ProcessHostMessage call OnForceLogout and AsyncMessageBox directly
        /// on the host thread while m_clientLock is held.
        /// </summary>
        private VirtualClientListenerBase m_tradeAPIListener;
        public int MAX_DOM { get; set; }
        public int MAX_ORDER_LOTS { get; set; }

        /// <summary>
        /// Filled from the key=value pairs in the login-success ResponseMessage, and later logins
        /// overwrite keys with the same name. GetExchangeRate reads baseCurrency here before it
        /// takes m_clientLock, while the host thread writes under the lock, so this is the one
        /// cache with its own thread-safe type. Keys read in this class: SplitMonth, LotsMode,
        /// sessionToken, dataSessionToken and baseCurrency.
        /// </summary>
        public ConcurrentDictionary< string, string > MetaProperties = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Builds every cache empty, loads the certificate and starts the callback thread straight
        /// away. No network activity happens until Connect starts the host thread, so a client that
        /// is never connected only holds an idle callback thread.
        /// </summary>
        public VirtualClient( VirtualClientListenerBase tradeAPIListener )
        {
            Singleton = this;
            // A relative path, so the certificate file is looked up in the process's current
            // directory. A missing file makes the constructor throw after Singleton has already
            // been set.
            ServerCert = X509Certificate.CreateFromCertFile( "Lanverel.cer" );

            // Both events start unsignalled. Login resets and waits on them. The login-response
            // handling in ProcessHostMessage (including the OTP dialog it schedules) sets
            // m_loginDone, and only the data thread sets m_downloadDone.
            m_loginDone = new ManualResetEvent( false );
            m_downloadDone = new ManualResetEvent( false );

            m_tradeAPIListener = tradeAPIListener;

            MAX_DOM = 20;
            MAX_ORDER_LOTS = 100;

            // Keyed by ContractFullName, so lookups depend on that type's equality. Watch-list
            // keys are built from reverted names and price keys from the fields of price messages.
            m_watchList = new Dictionary<ContractFullName, int>();
            m_priceData = new Dictionary<ContractFullName, pbPriceInfo>();

            // Guards the caches, the connection fields and the login fields. The host thread holds
            // it for a whole polling pass, so public calls can wait that long, including the
            // 5-second pause on an already-logged-in retry, which sleeps inside the lock.
            m_clientLock = new object();
            // Commodity keys are "exchange\contract", contract keys are "exchange\contract\date",
            // and currency keys are the currency code. Names in all keys are the server's names,
            // not the translated ones.
            m_commodityData = new Dictionary<string, pbCommodityInfo>();
            m_contractData = new Dictionary<string, pbContractInfo>();
            m_currencyData = new Dictionary<string, pbCurrencyInfo>();
            m_traderAccounts = new List<string>();
            m_accountData = new Dictionary<string, pbAccountInfo>();
            // Two levels: the trader account, then "exchange\contract\date\hedgeFlag" for
            // positions or "exchange\contract" for user commodities.
            m_positionData = new Dictionary<string, Dictionary<string, pbPositionInfo>>();
            m_userCommodityData = new Dictionary<string, Dictionary<string, pbUserCommodity>>();
            // m_orders maps both the locally generated id and the server id to the same order
            // object. m_orderList holds orders in the order they were first added, for index
            // access by GetOrderCopy(int).
            m_orders = new Dictionary<string, pbOrderInfo>();
            m_orderList = new List<pbOrderInfo>();
            m_fillList = new List<pbFillInfo>();

            // Stays false until the first snapshot download completes. While it is false the login
            // command carries "restarted=True".
            m_readyBefore = false;

            // 10 KB read chunk. A message longer than this is assembled across several reads in
            // m_messageSoFar.
            m_receiveBuffer = new byte[10 * 1024];
            // The decoder is stateful and is reset together with m_messageSoFar whenever the host
            // connection is replaced, so leftover bytes from an old stream never join the new one.
            m_receiveDecoder = Encoding.UTF8.GetDecoder();
            m_messageSoFar = new StringBuilder();

            // Forward maps turn server names into the names callers see (Translate*), and reverse
            // maps turn them back (Revert*). A name missing from a map passes through unchanged.
            m_exchangeMappings = new Dictionary<string, string>();
            m_contractMappings = new Dictionary<string, string>();
            m_exchangeReverseMappings = new Dictionary<string, string>();
            m_contractReverseMappings = new Dictionary<string, string>();

            // Start order id with seconds since 2010
            m_nextOrderID = (ulong)DateTime.Now.Subtract(new DateTime(2010, 1, 1)).TotalSeconds;

            // True until the first successful Login. After that, wrong-password and
            // already-logged-in responses are handled as failures of an automatic re-login rather
            // than answers to a user.
            m_isInteractive = true;

            // Producer/consumer pair. Each Queue* method enqueues under the queue's own lock and
            // then calls Set. Because one Set on an auto-reset event can cover several items,
            // CallbackProc empties the whole queue on each wake-up.
            hasWork = new AutoResetEvent(false);
            workQueue = new Queue<object>();

            // A background thread, so it does not keep the process alive. It ends after it
            // dequeues a logout item.
            callbackThread = new Thread(CallbackProc) { IsBackground = true };
            callbackThread.Start();
        }

        /// <summary>
        /// Delivers queued notifications one at a time, in queue order and without m_clientLock
        /// held, so listener callbacks from here never overlap each other. Items queued after a
        /// logout item are never delivered, and an unknown tag is dropped without a callback. When
        /// the loop ends, the listener is told that both connections are down.
        /// </summary>
        void CallbackProc()
        {
            bool loggedOut = false;
            while (true)
            {
                // Several Set calls made before this wait collapse into one wake-up, which is why
                // the inner loop keeps dequeuing until the queue is empty rather than taking one
                // item.
                hasWork.WaitOne();  // Wait for request

                while (true)  // Stay in loop to process following requests, if any, till see "logout"
                {
                    object item = null;
                    // Only the dequeue is under the lock. The listener call runs outside it, so
                    // producers are not held up by a slow listener.
                    lock (workQueue)
                    {
                        if (workQueue.Count > 0)
                        {
                            item = workQueue.Dequeue();
                        }
                    }

                    if (item == null) // after processing all requests in workQueue, goto the outer loop, which waits for new requests
                        break;
                    
                    // Element 0 is the tag string written by the matching Queue* method, and the
                    // remaining elements are cast back to the types that method stored. A tag and
                    // its payload layout must be changed together in both places.
                    object[] work = (object[])item;
                    string requestType = (string)work[0];
                    if (requestType == "price")
                    {
                        m_tradeAPIListener.OnPriceUpdated((pbPriceInfo)work[1]);
                    }
                    else if (requestType == "order")
                    {
                        m_tradeAPIListener.OnOrderUpdated((pbOrderInfo)work[1], (string)work[2]);
                    }
                    else if (requestType == "fill")
                    {
                        // Fill and network payloads are wrapped in a nested array as element 1, in
                        // the argument order their Queue* method used.
                        object[] par = (object[])work[1];
                        m_tradeAPIListener.OnFillUpdated((pbFillInfo)par[0], (pbOrderInfo)par[1]);
                    }
                    else if (requestType == "accounts")
                    {
                        m_tradeAPIListener.OnTraderAccountsUpdated((List<string>)work[1]);
                    }
                    else if (requestType == "network")
                    {
                        object[] par = (object[])work[1];
                        m_tradeAPIListener.OnNetworkStatusChanged((bool)par[0], (bool)par[1]); 
                    }
                    else if (requestType == "forcelogout")
                    {
                        m_tradeAPIListener.OnForceLogout();
                    }
                    else if (requestType == "ready")
                    {
                        // The ready item causes no listener callback.
                        Constants.OutputTrace("OTC: ready");
                    }
                    else if (requestType == "logout")
                    {
                        // Setting the flag before the break lets the outer loop exit as well, so
                        // the thread ends instead of waiting on hasWork again.
                        loggedOut = true;
                        break;  // End this thread
                    }
                }

                if (loggedOut)
                    break;
            }
            m_tradeAPIListener.OnNetworkStatusChanged(false, false);
        }

        /// <summary>
        /// The Queue* methods are called from caller threads (AddOrder, Logout), the host thread
        /// and the data thread. Each locks workQueue only to enqueue and signals hasWork outside
        /// the lock.
        /// </summary>
        private void QueuePrice(pbPriceInfo price)
        {
            lock (workQueue)
            {
                workQueue.Enqueue(new object[] { "price", price });
            }
            hasWork.Set();
        }

        /// <summary>
        /// prevOrderID is the id the listener last saw for this order. An order's current id moves
        /// from the local id to the server id once OrderID is set, so the listener needs both to
        /// match the update.
        /// </summary>
        private void QueueOrder( pbOrderInfo order, string prevOrderID )
        {
            lock (workQueue)
            {
                workQueue.Enqueue(new object[] { "order", order, prevOrderID });
            }
            hasWork.Set();
        }

        /// <summary>
        /// The order can be null when the fill's OrderID is not in m_orders.
        /// </summary>
        private void QueueFill(pbFillInfo fill, pbOrderInfo order )
        {
            lock (workQueue)
            {
                workQueue.Enqueue(new object[] { "fill", new object[]{ fill, order } });
            }
            hasWork.Set();
        }

        /// <summary>
        /// The list is queued by reference. The data thread passes m_traderAccounts itself, and the
        /// host thread passes a new one-element list.
        /// </summary>
        private void QueueAccounts( List<String> accounts )
        {
            lock (workQueue)
            {
                workQueue.Enqueue(new object[] { "accounts", accounts });
            }
            hasWork.Set();
        }

        /// <summary>
        /// Packed as a nested two-element array, trade status first and price status second, which
        /// is the order CallbackProc unpacks.
        /// </summary>
        private void QueueNetwork(bool isTradeConnected, bool isPriceConnected)
        {
            lock (workQueue)
            {
                workQueue.Enqueue(new object[] { "network", new object[]{ isTradeConnected, isPriceConnected } } );
            }
            hasWork.Set();
        }

        private void QueueForcelogout()
        {
            lock (workQueue)
            {
                workQueue.Enqueue(new object[] { "forcelogout" });
            }
            hasWork.Set();
        }

        private void QueueReady()
        {
            lock (workQueue)
            {
                workQueue.Enqueue(new object[] { "ready" });
            }
            hasWork.Set();
        }

        /// <summary>
        /// CallbackProc stops after this item, so anything queued after it is never delivered.
        /// </summary>
        private void QueueLogout()
        {
            lock (workQueue)
            {
                workQueue.Enqueue(new object[] { "logout" });
            }
            hasWork.Set();
        }

        /// <summary>
        /// Only records the endpoints. If any of them differ from the stored ones, it nulls
        /// m_hostClient so the host thread reconnects on its next pass. It returns success because
        /// connecting happens later on the host thread; a failed connection shows up as a
        /// network-status callback and a 5-second retry loop, not as a return value.
        /// </summary>
        public ReturnedStatus Connect(string hostAddress, string hostPort, string priceAddress, string pricePort)
        {
            lock (m_clientLock)
            {
                // A non-numeric port string makes int.Parse throw FormatException out of Connect.
                if (m_hostAddress != hostAddress || m_hostPort != int.Parse(hostPort) || m_dataAddress != priceAddress || m_dataPort != int.Parse(pricePort))
                {
                    m_hostAddress = hostAddress;
                    m_hostPort = int.Parse(hostPort);
                    m_dataAddress = priceAddress;
                    m_dataPort = int.Parse(pricePort);

                    // Every thread uses null in m_hostClient as the request to the host thread to
                    // drop the connection and reconnect.
                    m_hostClient = null;    // mark that it needs to reconnect

                    // At most one host thread is started per client. Later Connect calls only
                    // change the fields it polls.
                    if (m_hostThread == null)
                    {
                        m_hostThread = new Thread(ProcessHostMessage) { IsBackground = true };
                        m_hostThread.Start();
                    }
                }
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Clearing the address and port makes the host thread's next pass drop its socket. With no
        /// address it does not reconnect, but it keeps polling every 50 ms. A pending login stays
        /// stored and is sent again if Connect is called later.
        /// </summary>
        public void Disconnect()
        {
            lock (m_clientLock)
            {
                // A null address with port -1 is the "stay disconnected" state that Logout and the
                // force-logout path also use.
                m_hostAddress = null;
                m_hostPort = -1;
                m_dataAddress = null;
                m_dataPort = -1;

                if (m_hostClient != null)
                    m_hostClient.Close();

                m_hostClient = null;
            }
        }

        /// <summary>
        /// Publishes the credentials for the host thread, which sends the login command once it is
        /// connected, and then blocks the caller. The wait is repeated while the OTP dialog is
        /// open, so timeout applies to each wait, not to the whole login. On success it also waits,
        /// with no timeout, for the data thread to finish the snapshot.
        /// </summary>
        public ReturnedStatus Login(string userID, string password, string newPassword, int timeout)
        {
            lock (m_clientLock)
            {
                // clear the wait events
                m_loginDone.Reset();
                // Reset before the credentials are published, so a signal left over from an
                // earlier attempt cannot satisfy this wait.
                m_downloadDone.Reset();

                // The host thread sends a login only while this field is null and m_loginUserID is
                // set, so clearing it is what triggers the send.
                m_triedLoginUserID = null;

                m_loginUserID = userID;
                m_loginPassword = password;
                m_loginNewPassword = newPassword;
            }
            bool signaled;
            do
            {
                // timeout is in milliseconds. Timeout.Infinite (-1) makes each wait unbounded.
                signaled = m_loginDone.WaitOne(timeout);
            }
            while (!signaled && m_OTP == WAIT_FOR_OTP);   // wait for user to enter OTP

            if (signaled)
            {
                Constants.OutputTrace("OTC: login result " + m_returnedStatus.IsSuccess + "/" + m_returnedStatus.Error);
                if (m_returnedStatus.IsSuccess)
                {
                    // From here on, login failures reported by the host thread are handled as
                    // failures of background re-logins.
                    m_isInteractive = false;

                    // Wait for the download to complete (set in message processing code)
                    m_downloadDone.WaitOne();
                }
                // Every path that sets m_loginDone assigns m_returnedStatus first, so this is the
                // status for the attempt that released the wait.
                return m_returnedStatus;
            }
            else
            {
                // Withdrawing m_loginUserID stops the host thread from sending this login again
                // after it reconnects.
                lock (m_clientLock)
                {
                    m_loginUserID = null;
                    m_hostClient = null;    // This will auto create the connection because the value is reset "OnLogin"
                }
                Constants.OutputTrace("OTC: login timeout");
                return new ReturnedStatus(false, TradeAPIErrors.API_host_connect_timeout);
            }
        }

        /// <summary>
        /// Tears everything down under m_clientLock: it clears the endpoint, closes the socket,
        /// aborts the host thread, queues the logout item, and waits for CallbackProc to drain the
        /// queue up to that item.
        /// </summary>
        public void Logout()
        {
            lock (m_clientLock)
            {
                m_hostAddress = null;
                m_hostPort = -1;
                m_dataAddress = null;
                m_dataPort = -1;

                if (m_hostClient != null)
                    m_hostClient.Close();

                m_hostClient = null;

                if( m_hostThread != null )
                    m_hostThread.Abort();

                // Queued after everything already in the queue, so those earlier notifications are
                // still delivered before CallbackProc ends.
                QueueLogout();
                try
                {
                    // Join and Abort are inside the empty catch, so Logout returns even if either
                    // throws.
                    if (callbackThread != null)
                    {
                        // Waits up to 30 seconds for CallbackProc to reach the logout item. Abort
                        // is used only if a listener callback is still running after that.
                        if (!callbackThread.Join(30 * 1000))
                        {
                            callbackThread.Abort();
                        }
                    }
                }
                catch
                {
                }
            }
        }

        Thread callbackThread;
        AutoResetEvent hasWork;
        Queue<object> workQueue;

        /// <summary>
        /// Sentinel stored in m_OTP while the OTP dialog is open. While it is set, the host thread
        /// sends no login and Login keeps waiting past its timeout.
        /// </summary>
        public const string WAIT_FOR_OTP = "_WAIT_FOR_OTP";

        /// <summary>
        /// Keeps a reference count per contract in m_watchList, so several subscribers share one
        /// entry. The subscribe request is sent on every call, whatever the count. When not
        /// connected, only the count is recorded; the data thread resubscribes every watched
        /// contract after each snapshot download.
        /// </summary>
        public ReturnedStatus SubscribePrice(string exchangeName, string contractName, string contractDate)
        {
            exchangeName = RevertExchange(exchangeName);
            contractName = RevertContract(contractName);
            contractDate = RevertDate(contractDate);
            ContractFullName cfn = new ContractFullName(exchangeName, contractName, contractDate);

            lock (m_clientLock)
            {
                int count;
                // Example: two SubscribePrice calls for the same contract leave a count of 2, so a
                // single UnsubscribePrice keeps the entry and the price stream.
                if (m_watchList.TryGetValue(cfn, out count))
                    m_watchList[cfn] = count + 1;
                else
                    m_watchList[cfn] = 1;

                // Sent under m_clientLock, so it cannot interleave with bytes the host thread
                // writes on the same socket.
                if (m_hostClient != null)
                {
                    ClientNetworkResponse cnr = new ClientNetworkResponse();
                    cnr.ClientCode = ClientCodes.Client_subscribe.ToString();
                    cnr.Arguments = new string[] { exchangeName, contractName, contractDate };

                    SendMessage(cnr, m_hostClient);
                }
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Decrements the count and removes the entry when it reaches zero. An unwatched contract
        /// returns success without sending anything. As with subscribing, the request is sent on
        /// every call, even when other subscribers keep the count above zero.
        /// </summary>
        public ReturnedStatus UnsubscribePrice(string exchangeName, string contractName, string contractDate)
        {
            exchangeName = RevertExchange(exchangeName);
            contractName = RevertContract(contractName);
            contractDate = RevertDate(contractDate);
            ContractFullName cfn = new ContractFullName(exchangeName, contractName, contractDate);

            lock (m_clientLock)
            {
                int count;
                // Names were reverted above, so this key matches the one SubscribePrice stored.
                if (m_watchList.TryGetValue(cfn, out count))
                {
                    count--;
                    if (count == 0)
                        m_watchList.Remove(cfn);
                    else
                        m_watchList[cfn] = count;
                }
                else
                    return new ReturnedStatus(true, TradeAPIErrors.API_no_error);

                // When disconnected only the count changes. The next resubscription after a
                // download sends just the contracts still in m_watchList.
                if (m_hostClient != null)
                {
                    ClientNetworkResponse cnr = new ClientNetworkResponse();
                    cnr.ClientCode = ClientCodes.Client_unsubscribe.ToString();
                    cnr.Arguments = new string[] { exchangeName, contractName, contractDate };

                    SendMessage(cnr, m_hostClient);
                }
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Takes the first complete message out of m_messageSoFar, from the first "&lt;?xml"
        /// through the end of the first "&lt;/NetworkMsg&gt;", and removes it from the buffer. Text
        /// before that "&lt;?xml" stays in the buffer. Returns null while either marker is still
        /// missing, so the caller simply waits for more bytes.
        /// </summary>
        private string GetCompleteMessage()
        {
            string messageSoFar = m_messageSoFar.ToString();

            string retMessage = null;

            // Both searches start at the beginning of the buffer, so a second message already
            // buffered is found on the next call, after the first has been removed.
            int start = messageSoFar.IndexOf("<?xml");
            int end = messageSoFar.IndexOf("</NetworkMsg>");
            int offset = 13;    // "</NetworkMsg>".Length  13

            // Only start or only end present means the message is still arriving.
            if (start < 0 && end < 0)
            {
                return null;
            }
            else if (start < 0 && end >= 0)
            {
                return null;
            }
            else if (start >= 0 && end < 0)
            {
                return null;
            }
            else // (start >= 0 && end >= 0)
            {
                // Example: start 0 and end 100 give a length of 113, which includes the whole
                // closing tag.
                retMessage = messageSoFar.Substring(start, end - start + offset);
                m_messageSoFar.Remove(start, end - start + offset);
            }

            return retMessage;

        }

        /// <summary>
        /// Removes no entries. It clears the Dirty flag on cached accounts, positions and user
        /// commodities. During unpacking, entries whose flag is still clear take the downloaded
        /// values, while entries that a host-port update marks Dirty after this call keep the newer
        /// values.
        /// </summary>
        private void ClearAll()
        {
            // mark position, account and user commodity info as not_dirty, so that they can refreshed by data downloaded from data port
            foreach (pbAccountInfo account in m_accountData.Values)
            {
                account.Dirty = false;
            }
            foreach (Dictionary<string, pbPositionInfo> accountPos in m_positionData.Values)
            {
                foreach (pbPositionInfo position in accountPos.Values)
                {
                    position.Dirty = false;
                }
            }
            foreach (Dictionary<string, pbUserCommodity> accountUserCommodity in m_userCommodityData.Values)
            {
                foreach (pbUserCommodity userCommodity in accountUserCommodity.Values)
                {
                    userCommodity.Dirty = false;
                }
            }
        }

        /// <summary>
        /// Applies the three forward conversions part by part. RevertContractFullName applies the
        /// reverse ones.
        /// </summary>
        public ContractFullName TranslateContractFullName( ContractFullName contractFullName )
        {
            return new ContractFullName(TranslateExchange(contractFullName.ExchangeName),
                                        TranslateContract(contractFullName.ContractName),
                                        TranslateDate(contractFullName.ContractDate));
            
        }

        public ContractFullName RevertContractFullName(ContractFullName contractFullName)
        {
            return new ContractFullName(RevertExchange(contractFullName.ExchangeName),
                                        RevertContract(contractFullName.ContractName),
                                        RevertDate(contractFullName.ContractDate));
        }

        /// <summary>
        /// An unmapped name is returned as given, so an empty map leaves the name unchanged.
        /// </summary>
        public string TranslateExchange( string exchangeName )
        {
            if (m_exchangeMappings.ContainsKey(exchangeName))
            {
                return m_exchangeMappings[exchangeName];
            }
            else
            {
                return exchangeName;
            }
        }

        /// <summary>
        /// Reverse lookup for names shown to callers. Requests that carry exchange names pass them
        /// through here before sending.
        /// </summary>
        public string RevertExchange(string exchangeName)
        {
            if (m_exchangeReverseMappings.ContainsKey(exchangeName))
            {
                return m_exchangeReverseMappings[exchangeName];
            }
            else
            {
                return exchangeName;
            }
        }

        public string TranslateContract( string contractName )
        {
            if (m_contractMappings.ContainsKey(contractName))
            {
                return m_contractMappings[contractName];
            }
            else
            {
                return contractName;
            }
        }

        public string RevertContract(string contractName)
        {
            if (m_contractReverseMappings.ContainsKey(contractName))
            {
                return m_contractReverseMappings[contractName];
            }
            else
            {
                return contractName;
            }
        }

        /// <summary>
        /// Maps an upper-case three-letter English month code to its Chinese month name. Any other
        /// text, including lower-case codes, comes back unchanged.
        /// </summary>
        public string TranslateMonth( string month )
        {
            if (month == "JAN")
                month = "一月";
            else if (month == "FEB")
                month = "二月";
            else if (month == "MAR")
                month = "三月";
            else if (month == "APR")
                month = "四月";
            else if (month == "MAY")
                month = "五月";
            else if (month == "JUN")
                month = "六月";
            else if (month == "JUL")
                month = "七月";
            else if (month == "AUG")
                month = "八月";
            else if (month == "SEP")
                month = "九月";
            else if (month == "OCT")
                month = "十月";
            else if (month == "NOV")
                month = "十一月";
            else if (month == "DEC")
                month = "十二月";

            return month;
        }

        /// <summary>
        /// Inverse of TranslateMonth for exactly the twelve names it produces. Any other text is
        /// returned unchanged.
        /// </summary>
        public string RevertMonth(string month)
        {
            if (month == "一月")
                month = "JAN";
            else if (month == "二月")
                month = "FEB";
            else if (month == "三月")
                month = "MAR";
            else if (month == "四月")
                month = "APR";
            else if (month == "五月")
                month = "MAY";
            else if (month == "六月")
                month = "JUN";
            else if (month == "七月")
                month = "JUL";
            else if (month == "八月")
                month = "AUG";
            else if (month == "九月")
                month = "SEP";
            else if (month == "十月")
                month = "OCT";
            else if (month == "十一月")
                month = "NOV";
            else if (month == "十二月")
                month = "DEC";

            return month;
        }

        /// <summary>
        /// Translates a contract date code for display. A null date throws NullReferenceException
        /// at the length check.
        /// </summary>
        public string TranslateDate( string date )
        {
            // The whole-string code "3M" is shown as the March name, and RevertDate turns that
            // exact text back into "3M".
            if( date == "3M" )
                return "三月";

            // Five characters are a month code plus two trailing characters. Example: "MAR24"
            // becomes the March name followed by "24".
            if (date.Length == 5)
            {
                return TranslateMonth(date.Substring(0, 3)) + date.Substring(3);
            }
            else if (date.Length == 10)
            {
                string month1 = date.Substring(0, 3);
                string sep = date.Substring(3, 2);
                string month2 = date.Substring(5, 3);
                string day = date.Substring(8);

                return TranslateMonth(month1) + sep + TranslateMonth(month2) + day;
            }

            return date;
        }

        /// <summary>
        /// Reverses TranslateDate. It locates month names by the character 月 rather than by fixed
        /// offsets, because translated names are two or three characters long (for example 一月
        /// against 十一月).
        /// </summary>
        public string RevertDate(string date)
        {
            // Checked first, so the bare March name always reverts to "3M" rather than to a month
            // code.
            if (date == "三月")
                return "3M";
 
            //11月 or 11月21日
            else if(date.Length>=4 && date.Length<=5)
            {
                // Example: "三月24" has 月 at index 1, so "三月" reverts to MAR and the result is
                // "MAR24". Text of this length without 月 is returned unchanged.
                int pos = date.IndexOf("月");
                if( pos == -1)
                    return date;

                return RevertMonth(date.Substring(0, pos+1)) + date.Substring(pos+1);
            }
                //11月/12月21日 or 11月-12月21日
            else if( date.Length >= 8 && date.Length <= 10 )
            {
                // Requires room for the two middle characters after the first name. Otherwise the
                // text is returned unchanged.
                int pos1 = date.IndexOf("月");
                if( pos1 == -1 || pos1+3 >= date.Length )
                    return date;

                // The second search starts after the first name and the two middle characters, at
                // pos1+3.
                int pos2 = date.IndexOf("月",pos1+3);
                if (pos2 == -1)
                    return date;

                // Example: "十一月24十二月24" has pos1 2 and pos2 7. The second name is Substring(5,
                // 7-2-2), i.e. "十二月", and the result is "NOV24DEC24".
                return RevertMonth(date.Substring(0, pos1+1)) + date.Substring(pos1+1, 2) + RevertMonth(date.Substring(pos1+3, pos2-2-pos1)) + date.Substring(pos2+1);
            }

            return date;
        }

        /// <summary>
        /// Returns a Chinese display label for an order state. With a non-zero amountPending, only
        /// Working, Filled, Cancelled and Rejected get their own label; other states fall back to
        /// the generic label, and every label gets the "/待定" suffix.
        /// </summary>
        private string GetOrderStatusString(OrderStates status, int amountPending )
        {
            string text = "";

            // Zero pending covers the common case, where each known state has its own label and
            // unknown states get the generic one.
            if (amountPending == 0)
            {
                if (status == OrderStates.Queued)
                    text = "已排队";
                else if (status == OrderStates.Sent)
                    text = "已发送";
                else if (status == OrderStates.Working)
                    text = "挂单";
                else if (status == OrderStates.Rejected)
                    text = "拒绝";
                else if (status == OrderStates.Filled)
                    text = "成交";
                else if (status == OrderStates.Cancelled)
                    text = "取消";
                else if (status == OrderStates.CancelPending)
                    text = "取消中";
                else if (status == OrderStates.AmendPending)
                    text = "修改中";
                else
                    text = "其它";
            }
            else
            {
                if (status == OrderStates.Working)
                    text = "挂单/待定";
                else if (status == OrderStates.Filled)
                    text = "成交/待定";
                else if (status == OrderStates.Cancelled)
                    text = "取消/待定";
                else if (status == OrderStates.Rejected)
                    text = "拒绝/待定";
                else
                    text = "其它/待定";
            }

            return text;
        }

        /// <summary>
        /// Two-level lookup: trader account, then "exchange\contract" in server names. Returns null
        /// when either level is missing. It takes no lock; its callers here already hold
        /// m_clientLock.
        /// </summary>
        private pbUserCommodity GetUserCommodity( string traderAccount, string exchangeName, string contractName )
        {
            Dictionary<string, pbUserCommodity> userCommodityList;

            if (!m_userCommodityData.TryGetValue(traderAccount, out userCommodityList))
                return null;

            pbUserCommodity userCommodity;
            if (!userCommodityList.TryGetValue(exchangeName + "\\" + contractName, out userCommodity))
                return null;

            return userCommodity;
        }

        /// <summary>
        /// Returns null for an unknown account and takes no lock. The callers reached from public
        /// methods hold m_clientLock.
        /// </summary>
        private pbAccountInfo GetAccount( string traderAccount )
        {
            pbAccountInfo account;
            if (!m_accountData.TryGetValue(traderAccount, out account))
                return null;

            return account;
        }

        /// <summary>
        /// Converts each cash balance of the account with its downloaded currency rate and sums the
        /// results. Only currencies present in m_currencyData contribute. Example: USD 1000 at rate
        /// 1 plus HKD 7800 at rate 0.128 gives 1000 + 998.4 = 1998.4. An account missing from
        /// m_accountData makes the first currency term throw NullReferenceException; with no
        /// currencies downloaded the result is 0.
        /// </summary>
        private double GetCash( string traderAccount )
        {
            double cashValue = 0;

            // Iterates the currency table rather than the account fields, so a balance in a
            // currency that was not downloaded is left out of the sum.
            foreach (KeyValuePair<string, pbCurrencyInfo> kvp in m_currencyData)
            {
                string currency = kvp.Value.Currency;
                double exRate = kvp.Value.ExchangeRate;

                pbAccountInfo account = GetAccount( traderAccount );

                switch (currency)
                {
                    case "USD":
                        cashValue += (account.USD) * exRate;
                        break;
                    case "SGD":
                        cashValue += (account.SGD) * exRate;
                        break;
                    case "HKD":
                        cashValue += (account.HKD) * exRate;
                        break;
                    case "EUR":
                        cashValue += (account.EUR) * exRate;
                        break;
                    case "GBP":
                        cashValue += (account.GBP) * exRate;
                        break;
                    case "JPY":
                        cashValue += (account.JPY) * exRate;
                        break;
                    case "CAD":
                        cashValue += (account.CAD) * exRate;
                        break;
                    case "AUD":
                        cashValue += (account.AUD) * exRate;
                        break;
                    case "CHF":
                        cashValue += (account.CHF) * exRate;
                        break;
                    case "NZD":
                        cashValue += (account.NZD) * exRate;
                        break;
                    default:
                        // A currency code outside the ten account fields adds nothing and only
                        // writes a trace line.
                        Trace.WriteLine("Unrecognized curreny symbol: " + currency);
                        break;
                }
            }

            return cashValue;
        }

        /// <summary>
        /// Sums each position's unrealised P/L converted by its commodity's currency rate. It
        /// returns 0 when the account has no positions or no account record. Positions whose
        /// commodity is not cached are left out, and an unknown currency has rate 0, so those
        /// positions also add nothing.
        /// </summary>
        private double GetUnPL( string traderAccount )
        {
            Dictionary<string, pbPositionInfo> accountPosition;
            pbAccountInfo account;

            if (!m_positionData.TryGetValue(traderAccount, out accountPosition))
                return 0;

            if (!m_accountData.TryGetValue(traderAccount, out account))
                return 0;

            double unPL = 0;
            foreach (pbPositionInfo position in accountPosition.Values)
            {
                pbCommodityInfo commodity = GetCommodity(position.ExchangeName, position.ContractName);
                if (commodity != null)
                {
                    unPL += position.UnPL * GetExchangeRate(commodity.Currency);
                }
            }

            return unPL;

        }

        /// <summary>
        /// Same aggregation as GetUnPL, over each position's ClosedPL.
        /// </summary>
        private double GetClosedPL( string traderAccount )
        {
            Dictionary<string, pbPositionInfo> accountPosition;
            pbAccountInfo account;

            if (!m_positionData.TryGetValue(traderAccount, out accountPosition))
                return 0;

            if (!m_accountData.TryGetValue(traderAccount, out account))
                return 0;

            double closedPL = 0;
            foreach (pbPositionInfo position in accountPosition.Values)
            {
                pbCommodityInfo commodity = GetCommodity(position.ExchangeName, position.ContractName);
                if (commodity != null)
                {
                    closedPL += position.ClosedPL * GetExchangeRate(commodity.Currency);
                }
            }
            return closedPL;
        }

        /// <summary>
        /// Same aggregation over UsedMargin. Example: margins of 500 at rate 1 and 2000 at rate
        /// 0.128 sum to 500 + 256 = 756.
        /// </summary>
        private double GetUsedMargin(string traderAccount)
        {
            Dictionary<string, pbPositionInfo> accountPosition;
            pbAccountInfo account;

            if (!m_positionData.TryGetValue(traderAccount, out accountPosition))
                return 0;

            if (!m_accountData.TryGetValue(traderAccount, out account))
                return 0;

            double usedMargin = 0;
            foreach (pbPositionInfo position in accountPosition.Values)
            {
                pbCommodityInfo commodity = GetCommodity(position.ExchangeName, position.ContractName);
                if (commodity != null)
                {
                    usedMargin += position.UsedMargin * GetExchangeRate(commodity.Currency);
                }
            }

            return usedMargin;
        }

        /// <summary>
        /// Same aggregation over each position's Commission, converted by its commodity's currency
        /// rate.
        /// </summary>
        private double GetCommission(string traderAccount)
        {
            Dictionary<string, pbPositionInfo> accountPosition;
            pbAccountInfo account;

            if (!m_positionData.TryGetValue(traderAccount, out accountPosition))
                return 0;

            if (!m_accountData.TryGetValue(traderAccount, out account))
                return 0;

            double commission = 0;
            foreach (pbPositionInfo position in accountPosition.Values)
            {
                pbCommodityInfo commodity = GetCommodity(position.ExchangeName, position.ContractName);
                if (commodity != null)
                {
                    commission += position.Commission * GetExchangeRate(commodity.Currency);
                }
            }

            return commission;
        }

        /// <summary>
        /// Example: cash 1998.4 and used margin 756 give a balance of 2754.4.
        /// </summary>
        private double GetBalance( string traderAccount )
        {
            // BALANCE = CASH + USED MARGIN
            return GetCash(traderAccount) + GetUsedMargin(traderAccount);
        }

        /// <summary>
        /// Example: a balance of 2754.4 and a Finance charge of 54.4 give an equity of 2700.
        /// </summary>
        private double GetEquity( string traderAccount )
        {
            pbAccountInfo account = GetAccount( traderAccount );

            // EQUITY  = BALANCE - FINANCIAL CHARGE
            double equity = GetBalance(traderAccount) - account.Finance;
            return equity;
        }

        /// <summary>
        /// Copies one DataRow into a dictionary keyed by column name. Null database values arrive
        /// as DBNull.Value, and a null row gives null.
        /// </summary>
        private static Dictionary<string, object> DataRow2Dict(DataRow row)
        {
            if (row == null)
                return null;
            Dictionary<string, object> d = new Dictionary<string, object>();
            foreach (DataColumn col in row.Table.Columns)
            {
                d[col.ColumnName] = row[col];
            }
            return d;
        }

        /// <summary>
        /// The server id once one has been assigned, otherwise the locally generated id. This is
        /// the value reported to the listener as an order's previous id.
        /// </summary>
        private string GetCurrentOrderID( pbOrderInfo order )
        {
            if (string.IsNullOrEmpty(order.OrderID))
            {
                return order.OldOrderID;
            }
            else
            {
                return order.OrderID;
            }
        }

        /// <summary>
        /// Expands a date code into year-month strings. A code starting with Q gives the three
        /// months of that quarter, one starting with C gives all twelve months of the year taken
        /// from index 3 on, and anything else is returned as a single element.
        /// </summary>
        private static List<string> GetDates(string date)
        {
            List<string> dates = new List<string>();
            // A Q code without '-' makes parts[1] throw IndexOutOfRangeException, and a
            // non-numeric quarter makes int.Parse throw.
            if (date.StartsWith("Q"))
            {
                string[] parts = date.Split('-');
                int q = int.Parse(parts[0].Substring(1));
                // Quarter q covers months 3q-2 to 3q. Example: "Q2-2024" gives 202404, 202405 and
                // 202406.
                dates.Add(parts[1] + (q * 3 - 2).ToString("00"));
                dates.Add(parts[1] + (q * 3 - 1).ToString("00"));
                dates.Add(parts[1] + (q * 3).ToString("00"));
            }
            else if (date.StartsWith("C"))
            {
                // Example: a seven-character C code ending in 2024 gives 202401 through 202412.
                string yearText = date.Substring(3);
                for (int month = 1; month <= 12; month++)
                {
                    dates.Add(yearText + month.ToString("00"));
                }
            }
            else
            {
                dates.Add(date);
            }
            return dates;
        }

        /// <summary>
        /// Splits an order's contract and date into fill legs and a divisor that scales per-leg lot
        /// counts back to order lots; RecomputeAmountFilledOnFill uses both. With m_splitMonth off,
        /// every order is one leg with divisor 1. With it on, a contract ending in " SP" gets buy
        /// legs (value 1) and sell legs (value -1) from the two '|'-separated date codes, and any
        /// other contract gets one buy leg per expanded month.
        /// </summary>
        private List<Lanverel.API.ProtoBufNet.FillLeg> GetMMY(string contractName, string date, out int lotsDivisor)
        {
            // The prefix is removed before the legs are built, so leg contract names are compared
            // with fill contract names without it.
            if (contractName != null && contractName.StartsWith("AON_"))
            {
                contractName = contractName.Substring(4);
            }
            List<Lanverel.API.ProtoBufNet.FillLeg> legs = new List<Lanverel.API.ProtoBufNet.FillLeg>();
            // m_splitMonth comes from the login properties, so orders built before the login
            // response always get a single leg.
            if (!m_splitMonth)
            {
                legs.Add(new Lanverel.API.ProtoBufNet.FillLeg(contractName, date, 1));
                lotsDivisor = legs.Count;
                return legs;
            }
            // The " SP" suffix is removed from the leg contract names. The date must contain '|',
            // otherwise parts[1] throws.
            if (contractName.EndsWith(" SP"))
            {
                contractName = contractName.Substring(0, contractName.Length - 3);
                string[] parts = date.Split('|');
                List<string> buyDates = GetDates(parts[0]);
                List<string> sellDates = GetDates(parts[1]);
                foreach (string d in buyDates)
                {
                    legs.Add(new Lanverel.API.ProtoBufNet.FillLeg(contractName, d, 1));
                }
                foreach (string d in sellDates)
                {
                    legs.Add(new Lanverel.API.ProtoBufNet.FillLeg(contractName, d, -1));
                }
                // LotsMode 0 divides by the number of months per side; any other mode uses 1.
                // Example: "Q1-2024|Q2-2024" gives 3 buy and 3 sell legs, so the divisor is 6/2 =
                // 3.
                if (m_lotsMode == 0)  // quote lots
                {
                    lotsDivisor = legs.Count / 2;
                }
                else // net lots
                {
                    lotsDivisor = 1;
                }
            }
            else
            {
                List<string> dates = GetDates(date);
                foreach (string d in dates)
                {
                    legs.Add(new Lanverel.API.ProtoBufNet.FillLeg(contractName, d, 1));
                }
                if (m_lotsMode == 0)  // quote lots
                {
                    // Example: "Q3-2024" gives 3 legs and, in LotsMode 0, a divisor of 3.
                    lotsDivisor = legs.Count;
                }
                else // net lots
                {
                    lotsDivisor = 1;
                }
            }
            return legs;
        }

        /// <summary>
        /// Adds an accepted or rejected fill to the per-leg totals in order.OrderFills. Once every
        /// leg shows the same accepted count and the same rejected count, it rewrites the order's
        /// filled, rejected and pending amounts and average prices from those totals. Fills in any
        /// other state leave the order unchanged. The order object is changed in place and also
        /// returned.
        /// </summary>
        private pbOrderInfo RecomputeAmountFilledOnFill(pbOrderInfo order, pbFillInfo fill)
        {
            // Only traced, not corrected; the same check is made again after the update.
            if (order.AmountFilled > order.Lots)
            {
                Trace.WriteLine(DateTime.Now.ToLongTimeString() + "Error: RecomputeAmountFilledOnFill, order's AmountFilled prior to update is greater than lots value. OrderID=" + order.OrderID + ", AmountFilled=" + order.AmountFilled + ", Lots= " + order.Lots);
            }

            // Each accepted or rejected fill is added to every leg whose contract and date match;
            // repeating a fill adds it again. GetFillInfo callers prevent that for fill ids
            // already seen.
            if (fill.Status == FillStates.Accepted || fill.Status == FillStates.Rejected)
            {
                Lanverel.API.ProtoBufNet.OrderFillInfo orderFill = order.OrderFills;
                // A fill that matches no leg changes no totals, and the consistency check below
                // then uses the unchanged values. A non-numeric fill price makes double.Parse
                // throw.
                for (int i = 0; i < orderFill.Legs.Count; i++)
                {
                    if (orderFill.Legs[i].ContractName == fill.ContractName && orderFill.Legs[i].ContractDate == fill.ContractDate)
                    {
                        if (fill.Status == FillStates.Accepted)
                        {
                            orderFill.AcceptedLots[i] += fill.Lots;
                            orderFill.AcceptedValue[i] += fill.Lots * double.Parse(fill.Price);
                        }
                        else
                        {
                            orderFill.RejectedLots[i] += fill.Lots;
                            orderFill.RejectedValue[i] += fill.Lots * double.Parse(fill.Price);
                        }
                    }
                }

                // -1 means "no common value". The first leg sets the reference count, and the
                // first leg with a different count resets it to -1 and stops the loop, which means
                // the legs are not filled equally yet.
                int accepted = -1;
                double acceptedBuyValue = 0;
                double acceptedSellValue = 0;
                int rejected = -1;
                double rejectedBuyValue = 0;
                double rejectedSellValue = 0;
                for (int i = 0; i < orderFill.Legs.Count; i++)
                {
                    if (accepted == -1)
                    {
                        accepted = orderFill.AcceptedLots[i];
                    }
                    else if (accepted != orderFill.AcceptedLots[i])
                    {
                        accepted = -1;
                        break;
                    }
                    // These are assignments, not sums: with several buy or sell legs, the value of
                    // the last such leg seen is the one used.
                    if (orderFill.Legs[i].Value > 0)
                    {
                        acceptedBuyValue = orderFill.AcceptedValue[i];
                    }
                    else
                    {
                        acceptedSellValue = orderFill.AcceptedValue[i];
                    }
                    if (rejected == -1)
                    {
                        rejected = orderFill.RejectedLots[i];
                    }
                    else if (rejected != orderFill.RejectedLots[i])
                    {
                        rejected = -1;
                        break;
                    }
                    if (orderFill.Legs[i].Value > 0)
                    {
                        rejectedBuyValue = orderFill.RejectedValue[i];
                    }
                    else
                    {
                        rejectedSellValue = orderFill.RejectedValue[i];
                    }
                }

                if (accepted >= 0 && rejected >= 0) // otherwise fill info is not available for some legs.
                {
                    int total = order.TotalAmountFilled;
                    double value = order.FilledValue;

                    // Example: one buy and one sell leg with divisor 1, TotalAmountFilled 2, and
                    // each leg accepted 1 lot, the buy at 101.5 and the sell at 100. Then accepted
                    // is 1 and rejected 0, pending is 2 - 1 - 0 = 1, AmountFilled is 1, and
                    // AveragePrice is (101.5 - 100) / 1 = 1.5.
                    int newAmountPending = total - accepted * orderFill.LotsDivisor - rejected * orderFill.LotsDivisor;
                    // When newAmountPending is 0 this division gives infinity or NaN, which is why
                    // the stored pending price is replaced by "0" in that case.
                    double newPendingAveragePrice = ((value - (acceptedBuyValue - acceptedSellValue) * orderFill.LotsDivisor - (rejectedBuyValue - rejectedSellValue) * orderFill.LotsDivisor) / newAmountPending);
            
                    order.AmountPending = newAmountPending;
                    // "0.#####" keeps up to five decimals and drops trailing zeros, so 1.50000 is
                    // stored as "1.5".
                    order.PendingAveragePrice = newAmountPending == 0 ? "0" : newPendingAveragePrice.ToString("0.#####");

                    order.AmountFilled = accepted * orderFill.LotsDivisor;
                    order.AveragePrice = accepted == 0 ? "0" : (((acceptedBuyValue - acceptedSellValue) / accepted)).ToString("0.#####");

                    order.AmountRejected = rejected * orderFill.LotsDivisor;
                    order.RejectedAveragePrice = rejected == 0 ? "0" : (((rejectedBuyValue - rejectedSellValue) / rejected)).ToString("0.#####");
                }
            }

            if (order.AmountFilled > order.Lots)
            {
                Trace.WriteLine(DateTime.Now.ToLongTimeString() + "Error: RecomputeAmountFilledOnFill, order's AmountFilled after update is greater than lots value. OrderID=" + order.OrderID + ", AmountFilled=" + order.AmountFilled + ", Lots= " + order.Lots);
            }

            return order;
        }


        /// <summary>
        /// Only Working orders count as amendable.
        /// </summary>
        public bool CanAmend(OrderStates orderStatus)
        {
            if (orderStatus == OrderStates.Working)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// CancelOrderByID refuses to send a cancel when this returns false.
        /// </summary>
        public bool CanCancel(OrderStates orderStatus)
        {
            if (orderStatus == OrderStates.Working)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the order locally before the server knows of it. A new "user|counter" id is
        /// generated, a Queued order is cached under it and announced to the listener, and then the
        /// add request is sent. Later order messages whose second field equals this id update this
        /// entry instead of creating another. A type or side that is not an enum name makes
        /// Enum.Parse throw after the counter has advanced, so that id is skipped and nothing is
        /// cached or sent.
        /// </summary>
        public ReturnedStatus AddOrder(string exchangeName, string contractName, string contractDate, string orderType, string buyOrSell, int lots, string price1, string price2, string traderAccount, out string orderID)
        {
            lock (m_clientLock)
            {
                orderID = null;

                if (m_hostClient == null)
                    return new ReturnedStatus(false, TradeAPIErrors.API_not_connected);

                // Access 1 is the only value that allows orders. GetPermission reports 0 for an
                // unknown account.
                if (GetPermission(traderAccount) != 1)
                    return new ReturnedStatus(false, TradeAPIErrors.API_no_permission);

                // Only the text before the first '|' of the login string is the user name. The
                // rest carries options such as otp and the session tokens that the host thread
                // appends.
                string userName = m_loginUserID.Split('|')[0];
                // Example: user "u1" with counter 4242 gives the id "u1|4242".
                orderID = userName + "|" + m_nextOrderID;
                // Snapshot unpacking raises this counter above any downloaded id of the same
                // "user|number" form, so new ids continue above those.
                ++m_nextOrderID;

                pbOrderInfo tempOrder = new pbOrderInfo();
                tempOrder.APIID = "OTC";
                tempOrder.OldOrderID = orderID;
                tempOrder.UserName = userName;
                tempOrder.TraderAccount = traderAccount;
                tempOrder.Status = OrderStates.Queued;
                tempOrder.ExchangeName = exchangeName;
                tempOrder.ContractName = contractName;
                tempOrder.ContractDate = contractDate;
                tempOrder.Type = (OrderTypes)Enum.Parse(typeof(OrderTypes), orderType);
                tempOrder.Side = (OrderSides)Enum.Parse(typeof(OrderSides), buyOrSell);
                tempOrder.Lots = lots;
                tempOrder.Price1 = price1;
                tempOrder.Price2 = price2;

                tempOrder.AmountFilled = 0;
                tempOrder.AveragePrice = "0";

                tempOrder.SubmitTime = DateTime.Now;
                tempOrder.NonExecReason = string.Empty;
                // Unpacking replaces an order's fields only for a record with a larger SeqNo, so
                // any downloaded record of this order overwrites these local values.
                tempOrder.SeqNo = -10000;

                tempOrder.FilledValue = 0;
                tempOrder.AmountPending = 0;
                tempOrder.PendingAveragePrice = "0";
                tempOrder.AmountRejected = 0;
                tempOrder.RejectedAveragePrice = "0";

                tempOrder.OrderID = orderID;

                int lotsDivisor;
                // GetMMY reads the split and lots settings in force now, so the legs of this order
                // stay fixed even if a later login changes them.
                List<Lanverel.API.ProtoBufNet.FillLeg> legs = GetMMY(contractName, contractDate, out lotsDivisor);
                Lanverel.API.ProtoBufNet.OrderFillInfo orderFill = new Lanverel.API.ProtoBufNet.OrderFillInfo(legs, lotsDivisor);
                tempOrder.OrderFills = orderFill;

                // Cached before the request is sent. The whole method holds m_clientLock, which
                // the host thread also needs before it can process the response, so the reply
                // always finds this entry.
                m_orders[orderID] = tempOrder;
                m_orderList.Add(tempOrder);
                // The listener sees the Queued order first, with the new id given as both the
                // current and the previous id.
                QueueOrder(tempOrder, orderID);

                ClientNetworkResponse cnr = new ClientNetworkResponse();
                cnr.ClientCode = ClientCodes.Client_add_order.ToString();
                // Only the message carries reverted server names. The cached order keeps the
                // caller's names until a server order message overwrites them.
                cnr.Arguments = new string[] { RevertExchange(exchangeName), RevertContract(contractName), RevertDate(contractDate), orderType, buyOrSell, lots.ToString(), price1, price2, traderAccount, orderID };

                SendMessage(cnr, m_hostClient);
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Accepts either id under which the order is cached and always sends the locally generated
        /// one. Lots and prices go out as given, and the cache changes only when the server answers
        /// with an order message.
        /// </summary>
        public ReturnedStatus AmendOrderByID(string orderID, string lots, string price1, string price2)
        {
            lock (m_clientLock)
            {

                if (m_hostClient == null)
                    return new ReturnedStatus(false, TradeAPIErrors.API_not_connected);

                pbOrderInfo order;
                if (!m_orders.TryGetValue(orderID, out order))
                {
                    return new ReturnedStatus(false, TradeAPIErrors.API_unknown_orderID);
                }
                // Whichever key the caller used, the request names the order by OldOrderID.
                orderID = order.OldOrderID;
                string traderAccount = order.TraderAccount;

                if (GetPermission(traderAccount) != 1)
                    return new ReturnedStatus(false, TradeAPIErrors.API_no_permission);

                ClientNetworkResponse cnr = new ClientNetworkResponse();
                cnr.ClientCode = ClientCodes.Client_modify_order_by_id.ToString();
                cnr.Arguments = new string[] { orderID, lots, price1, price2, traderAccount };

                SendMessage(cnr, m_hostClient);
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Sends one request that names a contract and a from/to price. This method does not decide
        /// which orders change, and the cache is updated only by later order messages.
        /// </summary>
        public ReturnedStatus AmendOrderByContractPirce(string exchangeName, string contractName, string contractDate, string fromPrice, string toPrice, string traderAccount)
        {
            lock (m_clientLock)
            {

                if (m_hostClient == null)
                    return new ReturnedStatus(false, TradeAPIErrors.API_not_connected);

                if (GetPermission(traderAccount) != 1)
                    return new ReturnedStatus(false, TradeAPIErrors.API_no_permission);

                ClientNetworkResponse cnr = new ClientNetworkResponse();
                cnr.ClientCode = ClientCodes.Client_modify_order_by_price.ToString();
                cnr.Arguments = new string[] { RevertExchange(exchangeName), RevertContract(contractName), RevertDate(contractDate), fromPrice, toPrice, traderAccount };

                SendMessage(cnr, m_hostClient);
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Refuses unless the cached order is Working. The cached state is the last one received,
        /// so it can lag behind the server.
        /// </summary>
        public ReturnedStatus CancelOrderByID(string orderID)
        {
            lock (m_clientLock)
            {
                if (m_hostClient == null)
                    return new ReturnedStatus(false, TradeAPIErrors.API_not_connected);

                pbOrderInfo order;
                if (!m_orders.TryGetValue(orderID, out order))
                {
                    return new ReturnedStatus(false, TradeAPIErrors.API_unknown_orderID);
                }
                // The state check comes before the permission check, so a non-working order of an
                // account without permission reports the state error.
                if (!CanCancel(order.Status))
                    return new ReturnedStatus(false, TradeAPIErrors.API_invalid_state_for_cancel);
                orderID = order.OldOrderID;
                string traderAccount = order.TraderAccount;

                if (GetPermission(traderAccount) != 1)
                    return new ReturnedStatus(false, TradeAPIErrors.API_no_permission);

                ClientNetworkResponse cnr = new ClientNetworkResponse();
                cnr.ClientCode = ClientCodes.Client_cancel_order_by_id.ToString();
                cnr.Arguments = new string[] { orderID, traderAccount };

                SendMessage(cnr, m_hostClient);
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Same checks as the other requests: connection first, then permission for traderAccount.
        /// The three names are reverted before sending.
        /// </summary>
        public ReturnedStatus CancelOrderByContractPrice(string exchangeName, string contractName, string contractDate, string price, string traderAccount)
        {
            lock (m_clientLock)
            {

                if (m_hostClient == null)
                    return new ReturnedStatus(false, TradeAPIErrors.API_not_connected);

                if (GetPermission(traderAccount) != 1)
                    return new ReturnedStatus(false, TradeAPIErrors.API_no_permission);

                ClientNetworkResponse cnr = new ClientNetworkResponse();
                cnr.ClientCode = ClientCodes.Client_cancel_order_by_contract_price.ToString();
                cnr.Arguments = new string[] { RevertExchange(exchangeName), RevertContract(contractName), RevertDate(contractDate), price, traderAccount };

                SendMessage(cnr, m_hostClient);
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Like CancelOrderByContractPrice without a price. Which orders are affected is decided by
        /// whoever handles the request, not here.
        /// </summary>
        public ReturnedStatus CancelAllByContract(string exchangeName, string contractName, string contractDate, string traderAccount)
        {
            lock (m_clientLock)
            {

                if (m_hostClient == null)
                    return new ReturnedStatus(false, TradeAPIErrors.API_not_connected);

                if (GetPermission(traderAccount) != 1)
                    return new ReturnedStatus(false, TradeAPIErrors.API_no_permission);

                ClientNetworkResponse cnr = new ClientNetworkResponse();
                cnr.ClientCode = ClientCodes.Client_cancel_order_by_contract.ToString();
                cnr.Arguments = new string[] { RevertExchange(exchangeName), RevertContract(contractName), RevertDate(contractDate), traderAccount };

                SendMessage(cnr, m_hostClient);
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Same shape as CancelAllByContract, with a buy-only request code.
        /// </summary>
        public ReturnedStatus CancelAllBuyByContract(string exchangeName, string contractName, string contractDate, string traderAccount )
        {
            lock (m_clientLock)
            {

                if (m_hostClient == null)
                    return new ReturnedStatus(false, TradeAPIErrors.API_not_connected);

                if (GetPermission(traderAccount) != 1)
                    return new ReturnedStatus(false, TradeAPIErrors.API_no_permission);

                ClientNetworkResponse cnr = new ClientNetworkResponse();
                cnr.ClientCode = ClientCodes.Client_cancel_buy_by_contract.ToString();
                cnr.Arguments = new string[] { RevertExchange(exchangeName), RevertContract(contractName), RevertDate(contractDate), traderAccount };

                SendMessage(cnr, m_hostClient);
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Same shape as CancelAllByContract, with a sell-only request code.
        /// </summary>
        public ReturnedStatus CancelAllSellByContract(string exchangeName, string contractName, string contractDate, string traderAccount )
        {
            lock (m_clientLock)
            {

                if (m_hostClient == null)
                    return new ReturnedStatus(false, TradeAPIErrors.API_not_connected);

                if (GetPermission(traderAccount) != 1)
                    return new ReturnedStatus(false, TradeAPIErrors.API_no_permission);

                ClientNetworkResponse cnr = new ClientNetworkResponse();
                cnr.ClientCode = ClientCodes.Client_cancel_sell_by_contract.ToString();
                cnr.Arguments = new string[] { RevertExchange(exchangeName), RevertContract(contractName), RevertDate(contractDate), traderAccount };

                SendMessage(cnr, m_hostClient);
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Needs only the account. Permission is checked for that account before sending.
        /// </summary>
        public ReturnedStatus CancelAll(string traderAccount)
        {
            lock (m_clientLock)
            {

                if (m_hostClient == null)
                    return new ReturnedStatus(false, TradeAPIErrors.API_not_connected);

                if (GetPermission(traderAccount) != 1)
                    return new ReturnedStatus(false, TradeAPIErrors.API_no_permission);

                ClientNetworkResponse cnr = new ClientNetworkResponse();
                cnr.ClientCode = ClientCodes.Client_cancel_all.ToString();
                cnr.Arguments = new string[] { traderAccount };

                SendMessage(cnr, m_hostClient);
            }
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error);
        }

        /// <summary>
        /// Returns a new list on every call, so callers can iterate it while the data thread
        /// replaces m_traderAccounts.
        /// </summary>
        public List<string> GetTraderAccounts()
        {
            lock (m_clientLock)
            {
                if (m_traderAccounts == null)
                    return new List<string>();

                return new List<string>(m_traderAccounts);
            }
        }

        /// <summary>
        /// Keys are "exchange\contract\date" in server names, in the dictionary's enumeration
        /// order, which is unspecified.
        /// </summary>
        public List<string> GetContractList()
        {
            lock (m_clientLock)
            {
                List<string> retList = new List<string>();

                foreach (KeyValuePair<string, pbContractInfo> kvp in m_contractData)
                {
                    retList.Add(kvp.Key);
                }

                return retList;
            }
        }

        /// <summary>
        /// Builds a ladder of price strings by stepping from price in tickSize increments, using
        /// integer arithmetic on the whole and fractional parts, with ticksPerPoint fractional
        /// units making one whole unit. This also handles fractions that count ticks rather than
        /// decimals. The first begin steps are skipped, then |steps| prices are produced, upwards
        /// for steps &gt;= 0 and downwards otherwise.
        /// </summary>
        public List<String> GetPrices(string tickSize, int ticksPerPoint, string price, int begin, int steps)
        {
            // ticksDecimals is the number of decimal digits needed to write a fraction below
            // ticksPerPoint: 100 gives 2, 32 gives 2, 10 gives 1, and 1 gives 0.
            int r = 1;
            int ticksDecimals = 0;
            while (r < ticksPerPoint)
            {
                r *= 10;
                ticksDecimals++;
            }

            string[] parts;
            int tickSizeP1 = 0, tickSizeP2 = 0;
            int tickSizedecimals = 0;

            // Digits are counted from the text, so "0.05" becomes whole part 0 and fraction 5 with
            // 2 digits, keeping it as five hundredths. A whole-number tick has fraction 0 and no
            // digits.
            parts = tickSize.Split('.');
            tickSizeP1 = Convert.ToInt32(parts[0]);
            if (parts.Length == 2)
            {
                tickSizeP2 = Convert.ToInt32(parts[1]);
                tickSizedecimals = parts[1].Length;
            }
            else
            {
                tickSizeP2 = 0;
            }

            int priceP1 = 0, priceP2 = 0;
            int pricedecimals = 0;
            bool negative = false;

            // The sign is removed before splitting, because the whole part of "-0.25" would parse
            // as 0 and lose it. A lone "-" is not stripped.
            if (price.Length > 1 && price[0] == '-')
            {
                price = price.Substring(1);
                negative = true;
            }

            parts = price.Split('.');
            priceP1 = Convert.ToInt32(parts[0]);
            if (parts.Length == 2)
            {
                priceP2 = Convert.ToInt32(parts[1]);
                pricedecimals = parts[1].Length;
            }
            else
            {
                priceP2 = 0;
            }

            // Both parts carry the sign, so -1.25 is held as whole -1 and fraction -25.
            if (negative)
            {
                priceP1 = -priceP1;
                priceP2 = -priceP2;
            }

            // All fractions are brought to the same number of digits. ticksPerPoint is scaled the
            // same way, so the carry threshold stays in the same units.
            int decimals = ticksDecimals;

            if (tickSizedecimals > decimals)
                decimals = tickSizedecimals;
            if (pricedecimals > decimals)
                decimals = pricedecimals;

            // Example: ticksPerPoint 100, tick "0.005" and price "100.5": decimals is 3,
            // ticksPerPoint becomes 1000, the tick fraction stays 5, and the price fraction 5
            // becomes 500.
            for (int i = 0; i < decimals - ticksDecimals; i++)
            {
                ticksPerPoint *= 10;
            }
            for (int i = 0; i < decimals - tickSizedecimals; i++)
            {
                tickSizeP2 *= 10;
            }
            for (int i = 0; i < decimals - pricedecimals; i++)
            {
                priceP2 *= 10;
            }

            // Pads the printed fraction to decimals digits, so 5 with two digits prints as "05".
            // It is used only when ticksDecimals is above 0, so it is never empty.
            string zeroFormat = "";
            for (int i = 0; i < decimals; i++)
            {
                zeroFormat += "0";
            }

            List<String> prices = new List<string>();

            // begin 0 starts the ladder at price itself. begin 2 starts two ticks away in the
            // stepping direction.
            if (steps >= 0)
            {
                // These steps move the start without producing output, using the same carry rules
                // as the loop that produces the prices.
                for (int i = 0; i < begin; i++)
                {
                    priceP2 += tickSizeP2;
                    priceP1 += tickSizeP1;

                    // Example with ticksPerPoint 32 and tick "0.01": 99.31 plus one tick gives a
                    // fraction of 32, which carries to 100.00.
                    if (priceP2 >= ticksPerPoint)
                    {
                        priceP1++;
                        priceP2 -= ticksPerPoint;
                    }
                    // After crossing zero the two parts can disagree in sign. These branches make
                    // them agree again; for example (1, -25) with ticksPerPoint 100 becomes (0,
                    // 75), still 0.75.
                    if (priceP1 > 0 && priceP2 < 0)
                    {
                        priceP1--;
                        priceP2 += ticksPerPoint;
                    }
                    else if (priceP1 < 0 && priceP2 > 0)
                    {
                        priceP1++;
                        priceP2 -= ticksPerPoint;
                    }
                }

                for (int i = 0; i < steps; i++)
                {
                    // With ticksPerPoint 1 or less there are no decimals, so only the whole part
                    // is printed.
                    if (ticksDecimals == 0)
                    {
                        prices.Add(priceP1.ToString());
                    }
                    else
                    {
                        // The minus must be added only when the whole part is 0, since a negative
                        // whole part prints its own sign. Math.Abs keeps the fraction unsigned.
                        // Example: (0, -25) prints "-0.25" and (-1, -25) prints "-1.25".
                        string neg = priceP1 == 0 && priceP2 < 0 ? "-" : "";
                        prices.Add(neg + priceP1.ToString() + "." + Math.Abs(priceP2).ToString(zeroFormat));
                    }

                    priceP2 += tickSizeP2;
                    priceP1 += tickSizeP1;

                    if (priceP2 >= ticksPerPoint)
                    {
                        priceP1++;
                        priceP2 -= ticksPerPoint;
                    }
                    if (priceP1 > 0 && priceP2 < 0)
                    {
                        priceP1--;
                        priceP2 += ticksPerPoint;
                    }
                    else if (priceP1 < 0 && priceP2 > 0)
                    {
                        priceP1++;
                        priceP2 -= ticksPerPoint;
                    }
                }
            }
            else
            {
                // Mirror of the upward branch, with a borrow from the whole part when the fraction
                // reaches -ticksPerPoint.
                for (int i = 0; i < begin; i++)
                {
                    priceP2 -= tickSizeP2;
                    priceP1 -= tickSizeP1;

                    // Example with ticksPerPoint 100: (0, -75) minus 25 gives -100, which becomes
                    // (-1, 0). From (100, 0), subtracting 25 gives (100, -25), which the sign rule
                    // turns into (99, 75).
                    if (priceP2 <= -ticksPerPoint)
                    {
                        priceP1--;
                        priceP2 += ticksPerPoint;
                    }
                    if (priceP1 > 0 && priceP2 < 0)
                    {
                        priceP1--;
                        priceP2 += ticksPerPoint;
                    }
                    else if (priceP1 < 0 && priceP2 > 0)
                    {
                        priceP1++;
                        priceP2 -= ticksPerPoint;
                    }
                }

                // steps is negative in this branch, so -steps prices are produced.
                for (int i = 0; i < -steps; i++)
                {
                    if (ticksDecimals == 0)
                    {
                        prices.Add(priceP1.ToString());
                    }
                    else
                    {
                        string neg = priceP1 == 0 && priceP2 < 0 ? "-" : "";
                        prices.Add(neg + priceP1.ToString() + "." + Math.Abs(priceP2).ToString(zeroFormat));
                    }

                    priceP2 -= tickSizeP2;
                    priceP1 -= tickSizeP1;

                    if (priceP2 <= -ticksPerPoint)
                    {
                        priceP1--;
                        priceP2 += ticksPerPoint;
                    }
                    if (priceP1 > 0 && priceP2 < 0)
                    {
                        priceP1--;
                        priceP2 += ticksPerPoint;
                    }
                    else if (priceP1 < 0 && priceP2 > 0)
                    {
                        priceP1++;
                        priceP2 -= ticksPerPoint;
                    }
                }
            }

            return prices;
        }

        /// <summary>
        /// Reverts the names, looks up the commodity and delegates to the numeric overload. An
        /// unknown commodity leaves commodity null, and reading its tick fields then throws
        /// NullReferenceException.
        /// </summary>
        public int GetSteps(string basePriceString, string priceString, string exchangeName, string contractName, string contractDate)
        {
            lock (m_clientLock)
            {
                // GetCommodity takes m_clientLock again. Monitor locks are re-entrant on the same
                // thread, so this does not block.
                pbCommodityInfo commodity = GetCommodity(RevertExchange(exchangeName), RevertContract(contractName));
                return GetSteps(basePriceString, priceString, commodity.TickSize, commodity.TicksPerPoint);
            }
        }

        /// <summary>
        /// Same lookup as GetSteps, then the tick arithmetic of the numeric GetPrices. The price
        /// string itself is not translated.
        /// </summary>
        public List<String> GetPrices(string exchangeName, string contractName, string price, int begin, int steps)
        {
            lock (m_clientLock)
            {
                exchangeName = RevertExchange(exchangeName);
                contractName = RevertContract(contractName);
                
                pbCommodityInfo commodity = GetCommodity(exchangeName, contractName);
                return GetPrices(commodity.TickSize, commodity.TicksPerPoint, price, begin, steps);
            }
        }

        /// <summary>
        /// Counts the ticks between two prices, rounded to the nearest whole number. When
        /// ticksPerPoint is a power of ten, the values are divided directly; for example, base
        /// 100.50, price 101.00 and tick 0.25 give 2.
        /// </summary>
        public int GetSteps( string basePriceString, string priceString, string tickSizeString, int ticksPerPoint)
        {
            // r is the smallest power of ten not below ticksPerPoint: 32 gives 100, and 100 stays
            // 100.
            int r = 1;
            while (r < ticksPerPoint)
            {
                r *= 10;
            }

            double basePrice = double.Parse(basePriceString);
            double price = double.Parse(priceString);
            double tickSize = double.Parse(tickSizeString);

            double basePrice2 = basePrice;
            double price2 = price;
            double tickSize2 = tickSize;

            // Otherwise each fraction is read as a tick count written in hundredths and rescaled
            // by r/ticksPerPoint. Example with 32: factor 3.125, base 99.31 becomes 99.96875,
            // price 100.00 stays 100, tick 0.01 becomes 0.03125, and (100 - 99.96875) / 0.03125
            // gives 1 step.
            if (r != ticksPerPoint)
            {
                // convert each to a double value that have a 1/ r factional part
                double factor = 1.0 * r / ticksPerPoint;

                // Whole parts are truncated towards zero, so a negative price keeps a negative
                // fraction, the same sign rule GetPrices uses.
                int basepricei = (basePrice >= 0) ? (int)Math.Floor(basePrice) : (int)Math.Ceiling(basePrice);
                double basepricef = basePrice - basepricei;
                basePrice2 = basepricei + basepricef * factor;

                int pricei = (price > 0) ? (int)Math.Floor(price) : (int)Math.Ceiling(price);
                double pricef = price - pricei;
                price2 = pricei + pricef * factor;

                int ticksPerPointi = (int) Math.Floor(tickSize);
                double ticksPerPointf = tickSize - ticksPerPointi;
                tickSize2 = ticksPerPointi + ticksPerPointf * factor;
            }

            // double.Parse uses the current culture's decimal separator when reading all three
            // strings.
            return (int)Math.Round((price2 - basePrice2) / tickSize2);
        }

        /// <summary>
        /// False both when the user commodity is disabled and when no record exists for that
        /// account and contract.
        /// </summary>
        public bool GetIsEnabled(string traderAccount, string exchangeName, string contractName)
        {
            lock (m_clientLock)
            {
                exchangeName = RevertExchange(exchangeName);
                contractName = RevertContract(contractName);

                pbUserCommodity uc = GetUserCommodity(traderAccount, exchangeName, contractName);
                if (uc == null)
                    return false;

                return uc.Enabled;
            }
        }

        /// <summary>
        /// 0 when no record exists. Otherwise it is the margin from the snapshot or from the last
        /// UserCommodity message.
        /// </summary>
        public double GetMarginPerLot(string traderAccount, string exchangeName, string contractName)
        {
            lock (m_clientLock)
            {
                pbUserCommodity uc = GetUserCommodity(traderAccount, RevertExchange(exchangeName), RevertContract(contractName) );
                if (uc == null)
                    return 0;

                return uc.Margin;
            }
        }

        /// <summary>
        /// A single total converted by currency rates, as computed by GetUsedMargin, not a
        /// per-currency figure.
        /// </summary>
        public double GetTotalMargin(string traderAccount)
        {
            lock (m_clientLock)
            {
                return GetUsedMargin(traderAccount);
            }
        }

        /// <summary>
        /// The key is built from the arguments as given, so server names are expected. The value is
        /// the position's own UsedMargin, not converted by a currency rate.
        /// </summary>
        public double GetPositionMargin(string traderAccount, string exchangeName, string contractName, string contractDate, string hedgeFlag)
        {
            lock (m_clientLock)
            {
                Dictionary<string, pbPositionInfo> accountPosition;
                if (!m_positionData.TryGetValue(traderAccount, out accountPosition))
                    return 0;
                string key = exchangeName + "\\" + contractName + "\\" + contractDate + "\\" + hedgeFlag;
                pbPositionInfo position;
                if( !accountPosition.TryGetValue( key, out position ) )
                    return 0;

                return position.UsedMargin;
            }
        }

        /// <summary>
        /// Null when no user-commodity record exists for that account and contract.
        /// </summary>
        public string GetAPIID(string traderAccount, string exchangeName, string contractName)
        {
            exchangeName = RevertExchange(exchangeName);
            contractName = RevertContract(contractName);
            lock (m_clientLock)
            {
                pbUserCommodity uc = GetUserCommodity(traderAccount, exchangeName, contractName);
                if (uc == null)
                    return null;

                return uc.APIID;
            }
        }

        /// <summary>
        /// When MetaProperties names a baseCurrency, that code is looked up as "USD". Example: with
        /// baseCurrency SGD, GetExchangeRate("SGD") returns the rate stored for USD. An unknown
        /// currency gives 0, so amounts in it drop out of every converted sum.
        /// </summary>
        public double GetExchangeRate(string currency)
        {
            string baseCurrency;
            if (MetaProperties.TryGetValue("baseCurrency", out baseCurrency))
            {
                if (currency == baseCurrency)
                {
                    currency = "USD";
                }
            }
            lock (m_clientLock)
            {
                pbCurrencyInfo currencyInfo;
                if (!m_currencyData.TryGetValue(currency, out currencyInfo))
                    return 0;

                return currencyInfo.ExchangeRate;
            }
        }

        /// <summary>
        /// Returns the cached object itself, so a caller that changes it changes the cache, as
        /// GetNeutralCommodity does.
        /// </summary>
        public pbCommodityInfo GetCommodity(string exchangeName, string contractName)
        {
            lock (m_clientLock)
            {
                pbCommodityInfo commodity;
                if (!m_commodityData.TryGetValue(exchangeName + "\\" + contractName, out commodity))
                    return null;

                return commodity;
            }

        }

        /// <summary>
        /// Sets Currency on the cached commodity object, so after one call GetCommodity also
        /// reports the base currency for it. The P/L and margin sums then look up that code, which
        /// GetExchangeRate maps back to USD. Without a baseCurrency property the commodity is
        /// returned unchanged.
        /// </summary>
        public pbCommodityInfo GetNeutralCommodity(string exchangeName, string contractName)
        {
            lock (m_clientLock)
            {
                pbCommodityInfo commodity = GetCommodity(exchangeName, contractName);
                if (commodity == null)
                    return null;

                string baseCurrency;
                if (MetaProperties.TryGetValue("baseCurrency", out baseCurrency))
                {
                    string currency = commodity.Currency;
                    if (currency == "USD")
                    {
                        commodity.Currency = baseCurrency;
                    }
                }

                return commodity;
            }

        }

        /// <summary>
        /// Expects server names. The key is "exchange\contract\date", the format the snapshot
        /// loader uses.
        /// </summary>
        public pbContractInfo GetContract(string exchangeName, string contractName, string contractDate)
        {
            lock (m_clientLock)
            {
                string key = exchangeName + "\\" + contractName + "\\" + contractDate;

                pbContractInfo contract;
                if (!m_contractData.TryGetValue(key, out contract))
                    return null;

                return contract;
            }
        }

        /// <summary>
        /// Accepts either cached id and returns the result of GetCopy instead of the cached
        /// instance.
        /// </summary>
        public pbOrderInfo GetOrderCopy(string orderID)
        {
            lock (m_clientLock)
            {
                pbOrderInfo order;
                if (!m_orders.TryGetValue(orderID, out order))
                    return null;

                return order.GetCopy();
            }
        }

        /// <summary>
        /// Index positions follow the order in which entries were added to m_orderList.
        /// </summary>
        public pbOrderInfo GetOrderCopy(int index)
        {
            lock (m_clientLock)
            {
                if (index < 0 || index >= m_orderList.Count) // strong asymmetry: 0 <= [x,y) < size
                    return null;

                return m_orderList[index].GetCopy();
            }
        }

        public int GetNumOrders()
        {
            lock (m_clientLock)
            {
                return m_orderList.Count();
            }
        }

        public int GetNumFills()
        {
            lock (m_clientLock)
            {
                return m_fillList.Count;
            }
        }

        /// <summary>
        /// Index positions follow the order fills were first received, whether from history or from
        /// live messages.
        /// </summary>
        public pbFillInfo GetFillCopy(int index)
        {
            lock (m_clientLock)
            {
                if (index < 0 || index >= m_fillList.Count) // strong asymmetry
                    return null;

                return m_fillList[index].GetCopy();
            }
        }

        /// <summary>
        /// Returns the cached price object itself, which the host thread updates in place on each
        /// later price message. The names must match the fields of the price messages.
        /// </summary>
        public pbPriceInfo GetPrice(string exchangeName, string contractName, string contractDate)
        {
            pbPriceInfo prices;
            lock (m_clientLock)
            {
                if (m_priceData.TryGetValue(new ContractFullName(exchangeName, contractName, contractDate), out prices))
                    return prices;
            }

            return null;
        }

        /// <summary>
        /// Null when the account or the four-part key is missing. The host thread and the data
        /// thread look positions up with hedge flag "Speculate".
        /// </summary>
        public pbPositionInfo GetPosition(string traderAccount, string exchangeName, string contractName, string contractDate, string hedgeFlag)
        {
            lock (m_clientLock)
            {
                Dictionary<string, pbPositionInfo> accountPosition;
                if (!m_positionData.TryGetValue(traderAccount, out accountPosition))
                    return null;

                pbPositionInfo position;
                string key = exchangeName + "\\" + contractName + "\\" + contractDate + "\\" + hedgeFlag;
                if (!accountPosition.TryGetValue(key, out position))
                    return null;

                return position;
            }
        }

        /// <summary>
        /// Each entry is built from the position's own fields in the same four-part form used as
        /// the inner key of m_positionData.
        /// </summary>
        public List<String> GetPositionContracts(string traderAccount)
        {
            List<String> contracts = new List<string>();

            lock (m_clientLock)
            {
                Dictionary<string, pbPositionInfo> accountPosition;
                if (m_positionData.TryGetValue(traderAccount, out accountPosition))
                {
                    foreach (pbPositionInfo position in accountPosition.Values)
                    {
                        contracts.Add(position.ExchangeName + "\\" + position.ContractName + "\\" + position.ContractDate + "\\" + position.HedgeFlag);
                    }
                }
            }

            return contracts;
        }

        /// <summary>
        /// 0 for an unknown account. The request methods treat any value other than 1 as no
        /// permission.
        /// </summary>
        public int GetPermission(string traderAccount)
        {
            lock (m_clientLock)
            {
                pbAccountInfo account = GetAccount(traderAccount);
                if (account == null)
                    return 0;

                return account.Access;
            }
        }

        /// <summary>
        /// All three values are computed under one lock, so they come from the same cache state.
        /// </summary>
        public void GetAccountDetails(string traderAccount, out double balance, out double cash, out double closedPL)
        {
            lock (m_clientLock)
            {
                balance = GetBalance(traderAccount);
                cash = GetCash(traderAccount);
                closedPL = GetClosedPL(traderAccount);
            }
        }

        /// <summary>
        /// The endpoint the host thread should use. A null address with port -1 means stay
        /// disconnected. The data address and port are read only when a login succeeds, to start
        /// the data thread.
        /// </summary>
        string m_hostAddress, m_dataAddress;
        int m_hostPort, m_dataPort;

        /// <summary>
        /// The live host socket, or null to ask the host thread to reconnect. Any thread may null
        /// it under m_clientLock, but only the host thread assigns a new socket.
        /// </summary>
        SslSocket m_hostClient = null;

        /// <summary>
        /// m_loginUserID is the '|'-separated login string, and null means no login is wanted. The
        /// host thread splices otp, sessionToken and dataSessionToken segments into it.
        /// </summary>
        string m_loginUserID, m_loginPassword, m_loginNewPassword;
        /// <summary>
        /// Null when no OTP is pending, WAIT_FOR_OTP while the dialog is open, and otherwise the
        /// code to splice into the next login command.
        /// </summary>
        string m_OTP;
        /// <summary>
        /// The login string last sent. Null means a login command may be sent, or sent again.
        /// </summary>
        string m_triedLoginUserID;

        /// <summary>
        /// Login waits on these: m_loginDone for the login response and m_downloadDone for the
        /// snapshot.
        /// </summary>
        ManualResetEvent m_loginDone, m_downloadDone;

        ReturnedStatus m_returnedStatus;

        bool m_readyBefore;
        byte[] m_receiveBuffer;
        Decoder m_receiveDecoder;
        StringBuilder m_messageSoFar;

        /// <summary>
        /// A new data thread is created on every successful login, and the field keeps only the
        /// latest one.
        /// </summary>
        Thread m_hostThread, m_dataThread;

        object m_clientLock;

        /// <summary>
        /// Reference tables loaded from the first block of the snapshot, and only when all three
        /// are empty.
        /// </summary>
        Dictionary<String, pbCommodityInfo> m_commodityData;
        Dictionary<String, pbContractInfo> m_contractData;
        Dictionary<String, pbCurrencyInfo> m_currencyData;

        List<String> m_traderAccounts;
        Dictionary<String, pbAccountInfo> m_accountData;
        Dictionary<String, Dictionary<String, pbPositionInfo>> m_positionData;
        Dictionary<String, Dictionary<String, pbUserCommodity>> m_userCommodityData;
        Dictionary<String, pbOrderInfo> m_orders;
        List<pbOrderInfo> m_orderList;
        List<pbFillInfo> m_fillList;
        Dictionary<ContractFullName, int> m_watchList;
        Dictionary<ContractFullName, pbPriceInfo> m_priceData;


        Dictionary<string, string> m_exchangeMappings;
        Dictionary<string, string> m_contractMappings;
        Dictionary<string, string> m_exchangeReverseMappings;
        Dictionary<string, string> m_contractReverseMappings;

        /// <summary>
        /// Environment.TickCount of the last message received, or the last successful send on the
        /// current host socket. It drives the keep-alive and timeout checks.
        /// </summary>
        long m_lastActiveTime;
        /// <summary>
        /// Counter for locally generated order ids. Snapshot unpacking raises it above any
        /// downloaded id of the form user|number.
        /// </summary>
        ulong m_nextOrderID;

        bool m_isInteractive;

        /// <summary>
        /// Both come from the SplitMonth and LotsMode login properties and only affect how GetMMY
        /// builds legs for orders seen afterwards.
        /// </summary>
        bool m_splitMonth;
        int m_lotsMode;

        /// <summary>
        /// SendMessage allocates a buffer of this size for each message, and the host socket's send
        /// buffer is set to it.
        /// </summary>
        private const int SendBufferSize = 40 * 1024;
        /// <summary>
        /// After TestConn ms without activity a test message is sent, and after ServerTimeout ms
        /// the connection is dropped. Example: last activity at tick 1000 means a pass at tick
        /// 11000 sends a test, and a successful send resets the idle time.
        /// </summary>
        private const int TestConn = 10000;
        private const int ServerTimeout = 15000;

        /// <summary>
        /// The host thread loop. Each pass takes m_clientLock and reconnects if needed, checks
        /// keep-alive and timeout, sends a pending login, then reads all available bytes and
        /// applies every complete message to the cache. Listener notifications for these changes
        /// are queued only after m_downloadDone is set. Login responses set m_returnedStatus and
        /// m_loginDone, and a successful login starts the data thread. The loop ends only on a
        /// force-logout message or when the thread is aborted.
        /// </summary>
        void ProcessHostMessage()
        {
            string currentHostAddress = null;
            int currentHostPort = -1;

            SslSocket client = null;

            bool needReconnect = false;

            DateTime prevTime = System.DateTime.Now;

            HashSet<ContractFullName> subscribedContracts = new HashSet<ContractFullName>();
            HashSet<ContractFullName> unsubscribedContracts = new HashSet<ContractFullName>();

            while (true)
            {
                DateTime now = System.DateTime.Now;
                TimeSpan span = now.Subtract(prevTime);
                // Sleeps only what remains of 50 ms since the previous pass started, so a slow
                // pass is followed by the next one at once.
                if (span.TotalMilliseconds < 50)
                {
                    System.Threading.Thread.Sleep(50 - (int) span.TotalMilliseconds);
                }
                prevTime = System.DateTime.Now;

                lock (m_clientLock)
                {
                    // Three triggers: the address or the port changed through Connect, Disconnect
                    // or Logout, or some thread nulled m_hostClient to request a reconnect.
                    if (currentHostAddress != m_hostAddress || currentHostPort != m_hostPort || m_hostClient == null)
                    {
                        Constants.OutputTrace("OTC: Going to reconnect");

                        QueueNetwork(false,false);

                        if (client != null)
                        {
                            Constants.OutputTrace("OTC: Disconnect from existing connection");

                            // A logout message is tried on the old socket before it is closed. A
                            // failed send is ignored, because SendMessage reports it as false.
                            ClientNetworkResponse cnr = new ClientNetworkResponse();
                            cnr.ClientCode = ClientCodes.Client_logout.ToString();
                            SendMessage(cnr, client);

                            client.Close();

                            client = null;
                            // Everything tied to the old session is reset: the login will be sent
                            // again on the new socket, the login and download events are cleared,
                            // and partial text and decoder state are dropped so they cannot join
                            // the new stream.
                            m_triedLoginUserID = null;

                            m_loginDone.Reset();
                            m_downloadDone.Reset();

                            m_messageSoFar.Remove(0, m_messageSoFar.Length);
                            m_receiveDecoder.Reset();

                            QueueNetwork(false,false);
                        }

                        currentHostAddress = m_hostAddress;
                        currentHostPort = m_hostPort;

                        if (currentHostAddress != null)
                        {
                            Constants.OutputTrace("OTC: Reconnecting");

                            client = new SslSocket();
                            client.NoDelay = true;
                            client.SendBufferSize = SendBufferSize;
                            try
                            { 
                                // Connect runs while m_clientLock is held, so public calls wait
                                // until it returns or throws.
                                client.Connect( currentHostAddress, currentHostPort, CertName, ServerCert);
                            
                                m_hostClient = client;
                                client.GetStream().WriteTimeout = 3000;

                                needReconnect = false;
                                // Idle time counts from the moment of connecting, so the first
                                // keep-alive is due 10 seconds later.
                                m_lastActiveTime = Environment.TickCount;

                                Constants.OutputTrace("OTC: Connected");

                                QueueNetwork(true, true);
                            }
                            catch (Exception)
                            {
                                // currentHostAddress is already updated, but m_hostClient stays
                                // null, so the next pass retries after the 5-second pause that
                                // needReconnect causes.
                                client.Close();
                                client = null;
                                needReconnect = true;  // retry connecting
                            }
                        }
                    }

                    if (m_hostClient != null)
                    {
                        int currentTime = Environment.TickCount;
                        // The timeout is checked before the keep-alive, so a connection idle for
                        // the full 15 seconds is dropped without a final test.
                        if (currentTime - m_lastActiveTime >= ServerTimeout)
                        {
                            m_hostClient = null;
                            needReconnect = true;
                            Constants.OutputTrace("OTC: connection to server timeout");
                        }
                        else if (currentTime - m_lastActiveTime >= TestConn)
                        {
                            ClientNetworkResponse cnr = new ClientNetworkResponse();
                            cnr.ClientCode = ClientCodes.Client_test.ToString();

                            bool result = SendMessage(cnr, client);

                            // A failed keep-alive drops the connection without setting
                            // needReconnect, so the next pass reconnects after only the 50 ms
                            // throttle.
                            if (!result)
                            {
                                m_hostClient = null;
                                needReconnect = false;
                                Constants.OutputTrace("OTC: test msg sending failure");
                            }
                            else
                            {
                                Constants.OutputTrace("OTC: test msg sent");
                            }
                        }
                    }

                    // A login is sent only when connected, a login is wanted, none has been sent
                    // on this connection (m_triedLoginUserID is null), and no OTP dialog is open.
                    if (m_hostClient != null && m_loginUserID != null && m_triedLoginUserID == null && m_OTP != WAIT_FOR_OTP )
                    {
                        if (m_OTP != null)  // OTP entered
                        {
                            // An entered OTP replaces an existing "|otp=" segment in place or is
                            // appended. Example: "u1|otp=111|x" with OTP 222 becomes
                            // "u1|otp=222|x".
                            int pos = m_loginUserID.IndexOf("|otp=");
                            if (pos >= 0)
                            {
                                int nextPos = m_loginUserID.IndexOf('|', pos + 1);
                                m_loginUserID = m_loginUserID.Substring(0, pos) + "|otp=" + m_OTP + ((nextPos < 0) ? "" : m_loginUserID.Substring(nextPos));
                            }
                            else
                            {
                                m_loginUserID = m_loginUserID + "|otp=" + m_OTP;
                            }
                            // Cleared so the code is used for this attempt only. The success
                            // handler later removes it from the stored login string too.
                            m_OTP = null;
                        }

                        string loginPassword = m_loginPassword;
                        string loginNewPassword = m_loginNewPassword;

                        // The fourth argument is "restarted=True" until the first snapshot
                        // download has completed, and "restarted=False" on every later login.
                        string[] loginCommand = new string[] { m_loginUserID, loginPassword, loginNewPassword, "restarted=" + (!m_readyBefore).ToString() };

                        ClientNetworkResponse cnr = new ClientNetworkResponse();
                        cnr.ClientCode = ClientCodes.Client_loggin.ToString();
                        cnr.Arguments = loginCommand;

                        bool result = SendMessage(cnr, client);

                        if (result)
                        {
                            // Recording the sent string blocks repeats until a response clears it
                            // or the connection is reset.
                            m_triedLoginUserID = m_loginUserID;
                        }
                        else
                        {
                            // A failed send drops the connection. The reset on the next pass
                            // clears m_triedLoginUserID, so the login is sent again on the new
                            // socket.
                            m_hostClient = null;
                            needReconnect = false;
                        }
                    }

                    if (m_hostClient != null)
                    {
                        try
                        {
                            SslTcpStream stream = client.GetStream();

                            // Reads until the stream reports no more data. One pass can therefore
                            // yield several complete messages, or none when a message is still
                            // arriving.
                            while (stream.DataAvailable)
                            {
                                int bytesRead = stream.Read(m_receiveBuffer, 0, m_receiveBuffer.Length);
                                char[] chars = new char[m_receiveDecoder.GetCharCount(m_receiveBuffer, 0, bytesRead)];
                                m_receiveDecoder.GetChars(m_receiveBuffer, 0, bytesRead, chars, 0);   // a character split between reads is kept for the next
                                m_messageSoFar.Append(chars);

                            }

                            string completeMessage = null;
                            // Complete messages are handled in arrival order, and a partial one
                            // stays buffered for the next pass.
                            while ((completeMessage = GetCompleteMessage()) != null)
                            {
                                // Any complete message counts as activity for both the keep-alive
                                // and the timeout.
                                m_lastActiveTime = Environment.TickCount;

                                subscribedContracts.Clear();
                                unsubscribedContracts.Clear();

                                XmlDocument doc = new XmlDocument();
                                // A null XmlResolver stops the parser from resolving external
                                // entities or DTDs.
                                doc.XmlResolver = null;
                                doc.PreserveWhitespace = true;
                                try
                                {
                                    doc.LoadXml(completeMessage);
                                }
                                catch (XmlException e)
                                {
                                    Constants.OutputTrace("OTC: parse message exception\r\n" + e.ToString());
                                    // A malformed message is skipped and the loop goes on to the
                                    // next buffered one.
                                    continue;
                                }

                                XmlElement root = doc.DocumentElement;

                                // Each child section is optional, and several can appear in one
                                // message. They are applied in a fixed order: user commodity,
                                // position, account, price, order, fill, then the response code.
                                XmlNode nodePacket = root.SelectSingleNode("Content");
                                XmlNode nodeClientStates = nodePacket.SelectSingleNode("ClientStatus");
                                XmlNode nodeServerStates = nodePacket.SelectSingleNode("ResponseCode");
                                XmlNode nodeServerMessage = nodePacket.SelectSingleNode("ResponseMessage");
                                XmlNode nodePosition = nodePacket.SelectSingleNode("Position");
                                XmlNode nodeAccount = nodePacket.SelectSingleNode("Account");
                                XmlNode nodePrice = nodePacket.SelectSingleNode("Price");
                                XmlNode nodeOrder = nodePacket.SelectSingleNode("Order");
                                XmlNode nodeFill = nodePacket.SelectSingleNode("Fill");
                                XmlNode nodeUserCommodity = nodePacket.SelectSingleNode("UserCommodity");

                                string[] positionData = null;
                                string[] accountData = null;
                                string[] priceData = null;
                                string[] orderData = null;
                                string[] fillData = null;
                                string[] userCommodityData = null;

                                pbPriceInfo updatedPrice = null;
                                pbOrderInfo updatedOrder = null;
                                pbFillInfo updatedFill = null;

                                if (nodeUserCommodity != null) // single user commodity message from order triggered error
                                {
                                    // Fields are account, API id, exchange, contract, enabled
                                    // flag, margin and commission. "1" means enabled; any other
                                    // text means disabled.
                                    userCommodityData = nodeUserCommodity.InnerText.Split('\n');

                                    string traderAccount = userCommodityData[0];
                                    string apiID = userCommodityData[1];
                                    string exchangeName = userCommodityData[2];
                                    string contractName = userCommodityData[3];
                                    string enabled = userCommodityData[4];
                                    string margin = userCommodityData[5];
                                    string commission = userCommodityData[6];

                                    pbUserCommodity uc = GetUserCommodity(traderAccount, exchangeName, contractName);
                                    if (uc == null)
                                    {
                                        Dictionary<string, pbUserCommodity> userCommodities;
                                        if (!m_userCommodityData.TryGetValue(traderAccount, out userCommodities))
                                        {
                                            userCommodities = new Dictionary<string, pbUserCommodity>();
                                        }

                                        uc = new pbUserCommodity();
                                        uc.TraderAccount = traderAccount;
                                        uc.ExchangeName = exchangeName;
                                        uc.ContractName = contractName;
                                        // Add cannot collide here, because this branch runs only
                                        // when GetUserCommodity found no entry under this key.
                                        userCommodities.Add(exchangeName + "\\" + contractName, uc);
                                        // Stored back in case the account's dictionary was created
                                        // just above.
                                        m_userCommodityData[traderAccount] = userCommodities;
                                    }
                                    uc.APIID = apiID;
                                    uc.Enabled = (enabled == "1" ? true : false);
                                    uc.Margin = double.Parse(margin);
                                    uc.Commission = double.Parse(commission);
                                    uc.Dirty = true;
                                }

                                if (nodePosition != null)  // single position update
                                {
                                    // Fields are account, exchange, contract, date, buys, sells,
                                    // temporary buys, temporary sells, average price, unrealised
                                    // P/L, closed P/L, used margin, commission and last price.
                                    // Dirty is set so a snapshot unpacked concurrently does not
                                    // overwrite these newer values.
                                    positionData = nodePosition.InnerText.Split('\n');
                                    pbPositionInfo position = GetPosition(positionData[0], positionData[1], positionData[2], positionData[3], "Speculate");
                                    if (position == null)
                                    {
                                        position = new pbPositionInfo();
                                        Dictionary<string, pbPositionInfo> accountPosition;
                                        if (!m_positionData.TryGetValue(positionData[0], out accountPosition))
                                        {
                                            accountPosition = new Dictionary<string, pbPositionInfo>();
                                        }
                                        position.TraderAccount = positionData[0];
                                        position.ExchangeName = positionData[1];
                                        position.ContractName = positionData[2];
                                        position.ContractDate = positionData[3];
                                        accountPosition[position.ExchangeName + "\\" + position.ContractName + "\\" + position.ContractDate + "\\" + position.HedgeFlag] = position;
                                        m_positionData[position.TraderAccount] = accountPosition;
                                    }
                                    position.Buys = int.Parse(positionData[4]);
                                    position.Sells = int.Parse(positionData[5]);
                                    position.TempBuys = int.Parse(positionData[6]);
                                    position.TempSells = int.Parse(positionData[7]);
                                    // Only one average price arrives. It is stored as the buy
                                    // average when buys > 0 and otherwise as the sell average, and
                                    // the other average is zeroed. Example: buys 3 at 101.5 gives
                                    // BuyAveragePrice 101.5 and SellAveragePrice 0.
                                    if (position.Buys > 0)
                                    {
                                        position.BuyAveragePrice = double.Parse(positionData[8]);
                                        position.SellAveragePrice = 0;
                                    }
                                    else
                                    {
                                        position.SellAveragePrice = double.Parse(positionData[8]);
                                        position.BuyAveragePrice = 0;
                                    }
                                    position.UnPL = double.Parse(positionData[9]);
                                    position.ClosedPL = double.Parse(positionData[10]);
                                    position.UsedMargin = double.Parse(positionData[11]);
                                    position.Commission = double.Parse(positionData[12]);
                                    position.LastPrice = positionData[13];
                                    position.Dirty = true;
                                }

                                if (nodeAccount != null)  // single account update
                                {
                                    // Fields are account, finance, margin-call level, cut level,
                                    // the ten balances in USD, SGD, HKD, EUR, GBP, JPY, CAD, AUD,
                                    // CHF, NZD order, trade limit, day buys and day sells. Access
                                    // is not carried here, so permissions are set only by the
                                    // snapshot.
                                    accountData = nodeAccount.InnerText.Split('\n');

                                    pbAccountInfo account = GetAccount(accountData[0]);
                                    if (account == null)
                                    {
                                        account = new pbAccountInfo();
                                        account.TraderAccount = accountData[0];
                                        m_accountData.Add(account.TraderAccount, account);
                                    }

                                    account.Finance = double.Parse(accountData[1]);
                                    account.MarginCallLevel = double.Parse(accountData[2]);
                                    account.CutLevel = double.Parse(accountData[3]);
                                    account.USD = double.Parse(accountData[4]);
                                    account.SGD = double.Parse(accountData[5]);
                                    account.HKD = double.Parse(accountData[6]);
                                    account.EUR = double.Parse(accountData[7]);
                                    account.GBP = double.Parse(accountData[8]);
                                    account.JPY = double.Parse(accountData[9]);
                                    account.CAD = double.Parse(accountData[10]);
                                    account.AUD = double.Parse(accountData[11]);
                                    account.CHF = double.Parse(accountData[12]);
                                    account.NZD = double.Parse(accountData[13]);
                                    account.TradeLimit = int.Parse(accountData[14]);
                                    account.DayBuys = int.Parse(accountData[15]);
                                    account.DaySells = int.Parse(accountData[16]);
                                    account.Dirty = true;
                                }

                                if (nodePrice != null)  // price update for single contract
                                {
                                    // Fields 0-2 name the contract, 3-4, 5-6 and 7-8 are the top
                                    // bid, top offer and last pairs, 9-13 are single prices, 14 is
                                    // the total, and the depth lists follow from field 15.
                                    priceData = nodePrice.InnerText.Split('\n');
                                    
                                    ContractFullName price = new ContractFullName(priceData[0],priceData[1],priceData[2]);
                                    
                                    // The cached object is reused. References handed out earlier,
                                    // through GetPrice or queued items, see these new values.
                                    m_priceData.TryGetValue(price, out updatedPrice);
                                    if (updatedPrice == null)
                                    {
                                        updatedPrice = new pbPriceInfo();
                                        m_priceData[price] = updatedPrice;
                                    }

                                    updatedPrice.ExchangeName = priceData[0];
                                    updatedPrice.ContractName = priceData[1];
                                    updatedPrice.ContractDate = priceData[2];
                                    updatedPrice.BidDOM = new List<Lanverel.API.ProtoBufNet.pbPriceItem>() { new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[3], uint.Parse(priceData[4])) };
                                    updatedPrice.OfferDOM = new List<Lanverel.API.ProtoBufNet.pbPriceItem>() { new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[5], uint.Parse(priceData[6])) };
                                    updatedPrice.Last = new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[7], uint.Parse(priceData[8]));
                                    updatedPrice.High = new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[9]);
                                    updatedPrice.Low = new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[10]);
                                    updatedPrice.Opening = new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[11]);
                                    updatedPrice.Closing = new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[12]);
                                    updatedPrice.PrevSettlement = new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[13]);
                                    updatedPrice.Total = new Lanverel.API.ProtoBufNet.pbPriceItem(uint.Parse(priceData[14]));

                                    // pos walks the variable-length tail. Field 15 holds the bid
                                    // count, and pos starts after it.
                                    int pos = 16;

                                    int buyCount = int.Parse(priceData[15]); //-1 null
                                    if(buyCount>=0)
                                    {
                                        updatedPrice.IsBidDOMEmpty = false;
                                        // The first pair of each list is skipped, because the top
                                        // pair from fields 3-6 is already in the list. Example: a
                                        // bid count of 3 skips fields 16-17, adds 18-19 and 20-21,
                                        // and reads the offer count from field 22.
                                        for (int i = 0; i < buyCount; ++i)
                                        {
                                            if (i != 0)
                                            {
                                                // Arguments are evaluated left to right, so the
                                                // price comes from pos and the second value from
                                                // pos+1.
                                                updatedPrice.BidDOM.Add(new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[pos++], uint.Parse(priceData[pos++])));
                                            }
                                            else
                                            {
                                                pos += 2;
                                            }
                                        }
                                    }

                                    // With a bid count of 0 or -1 no pairs follow, so the offer
                                    // count is read from field 16.
                                    int sellCount=int.Parse(priceData[pos++]);

                                    if(sellCount>=0)
                                    {
                                        updatedPrice.IsOfferDOMEmpty = false;
                                        for (int i = 0; i < sellCount; ++i)
                                        {
                                            if (i != 0)
                                            {
                                                updatedPrice.OfferDOM.Add(new Lanverel.API.ProtoBufNet.pbPriceItem(priceData[pos++], uint.Parse(priceData[pos++])));
                                            }
                                            else
                                            {
                                                pos += 2;
                                            }
                                        }
                                    }
                                }

                                // Shared by the order and fill sections, so one message reports a
                                // single previous id, taken before either section changes the
                                // order.
                                string prevOrderID = null;

                                if (nodeOrder != null)  // single order update
                                {
                                    // Fields are API id, local id, server id, exchange, contract,
                                    // date, side, type and state (as enum names), price 1, price
                                    // 2, lots, user, total amount, average price, submit time as
                                    // DateTime binary, non-execution reason, sequence number and
                                    // account.
                                    orderData = nodeOrder.InnerText.Split('\n');

                                    int oldAmountFilled = 0, oldAmountPending = 0, oldAmountRejected = 0;
                                    double oldAveragePrice = 0, oldPendingAveragePrice = 0, oldRejectedAveragePrice = 0;

                                    // Looked up by the local id, so an order created by AddOrder
                                    // is updated rather than duplicated.
                                    updatedOrder = GetOrderInfo(orderData[1]);
                                    if (updatedOrder == null)
                                    {
                                        updatedOrder = new pbOrderInfo();
                                        updatedOrder.APIID = orderData[0];
                                        updatedOrder.OldOrderID = orderData[1];
                                        // A new order starts with zero filled, pending and
                                        // rejected amounts, so the recalculation below puts the
                                        // whole reported total into pending at the reported
                                        // average.
                                        updatedOrder.AmountFilled = 0;
                                        updatedOrder.AveragePrice = "0";

                                        updatedOrder.AmountPending = 0;
                                        updatedOrder.PendingAveragePrice = "0";
                                        updatedOrder.AmountRejected = 0;
                                        updatedOrder.RejectedAveragePrice = "0";

                                        int lotsDivisor;
                                        List<Lanverel.API.ProtoBufNet.FillLeg> legs = GetMMY(orderData[4], orderData[5], out lotsDivisor);
                                        Lanverel.API.ProtoBufNet.OrderFillInfo orderFill = new Lanverel.API.ProtoBufNet.OrderFillInfo(legs, lotsDivisor);
                                        updatedOrder.OrderFills = orderFill;

                                        m_orderList.Add(updatedOrder);
                                    }
                                    else
                                    {
                                        // For a known order the old amounts and prices are kept,
                                        // so only the difference to the new total is added.
                                        prevOrderID = GetCurrentOrderID(updatedOrder);
                                        oldAmountFilled = updatedOrder.AmountFilled;
                                        oldAmountPending = updatedOrder.AmountPending;
                                        oldAmountRejected = updatedOrder.AmountRejected;
                                        oldAveragePrice = double.Parse(updatedOrder.AveragePrice);
                                        oldPendingAveragePrice = double.Parse(updatedOrder.PendingAveragePrice);
                                        oldRejectedAveragePrice = double.Parse(updatedOrder.RejectedAveragePrice);
                                    }

                                    // The total and its average price feed both FilledValue and
                                    // the pending recalculation.
                                    int totalAmountFilled = int.Parse(orderData[13]);
                                    double filledAveragePrice = double.Parse(orderData[14]);

                                    updatedOrder.OrderID = orderData[2];

                                    updatedOrder.ExchangeName = orderData[3];
                                    updatedOrder.ContractName = orderData[4];
                                    updatedOrder.ContractDate = orderData[5];

                                    updatedOrder.Side = (OrderSides)Enum.Parse(typeof(OrderSides), orderData[6]);
                                    updatedOrder.Type = (OrderTypes)Enum.Parse(typeof(OrderTypes), orderData[7]);
                                    updatedOrder.Status = (OrderStates)Enum.Parse(typeof(OrderStates), orderData[8]);

                                    updatedOrder.Price1 = orderData[9];
                                    updatedOrder.Price2 = orderData[10];
                                    updatedOrder.Lots = int.Parse(orderData[11]);

                                    updatedOrder.UserName = orderData[12];

                                    updatedOrder.SubmitTime = DateTime.FromBinary(long.Parse(orderData[15]));
                                    updatedOrder.NonExecReason = orderData[16];
                                    updatedOrder.SeqNo = int.Parse(orderData[17]);

                                    updatedOrder.TraderAccount = orderData[18];

                                    updatedOrder.TotalAmountFilled = totalAmountFilled;
                                    // Example: a total of 5 at an average of 101.2 gives a
                                    // FilledValue of 506.
                                    updatedOrder.FilledValue = totalAmountFilled * filledAveragePrice;

                                    if (updatedOrder.AmountFilled > updatedOrder.Lots)
                                    {
                                        Trace.WriteLine(DateTime.Now.ToLongTimeString() + "Error: OrderNode's Lots value of " + updatedOrder.Lots + " received is less than Amount Filled of " + updatedOrder.AmountFilled);
                                    }

                                    // recompute pending amount and pending average price with the new order lot quantity
                                    if (totalAmountFilled != oldAmountFilled + oldAmountPending + oldAmountRejected)
                                    {
                                        // Lots reported beyond those already split into filled,
                                        // pending and rejected are added to pending, and their
                                        // value is merged into the pending average. Example: old
                                        // filled 2 at 100 and nothing else, new total 5 at 101.2:
                                        // newLots is 3, the new value is 506 - 200 = 306, so
                                        // pending becomes 3 at 102.
                                        int newLots = totalAmountFilled - oldAmountFilled - oldAmountPending - oldAmountRejected;
                                        double newFilledValue = totalAmountFilled * filledAveragePrice - oldAmountFilled * oldAveragePrice - oldAmountPending * oldPendingAveragePrice - oldAmountRejected * oldRejectedAveragePrice;
                                        double newPendingValue = oldAmountPending * oldPendingAveragePrice + newFilledValue;
                                        int newAmountPending = oldAmountPending + newLots;
                                        updatedOrder.AmountPending = newAmountPending;
                                        updatedOrder.PendingAveragePrice = (newPendingValue / newAmountPending).ToString("0.#####");
                                    }

                                    // A new order has no earlier id, so its current id is reported
                                    // as the previous one too.
                                    if (prevOrderID == null)
                                    {
                                        prevOrderID = GetCurrentOrderID(updatedOrder);
                                    }
                                    // Indexed under the local id and, once known, under the server
                                    // id, so lookups by either one succeed.
                                    m_orders[orderData[1]] = updatedOrder;
                                    if (!string.IsNullOrEmpty(updatedOrder.OrderID))
                                    {
                                        m_orders[updatedOrder.OrderID] = updatedOrder;
                                    }
                                }

                                if (nodeFill != null)  // single fill update
                                {
                                    // Fields are API id, fill id, order id, exchange, contract,
                                    // date, side, lots, price, account, a field not read here,
                                    // filled time as DateTime binary, and fill status.
                                    fillData = nodeFill.InnerText.Split('\n');

                                    // GetFillInfo scans the whole fill list, so its cost grows
                                    // with the number of fills received.
                                    updatedFill = GetFillInfo(fillData[1]);
                                    if (updatedFill == null)
                                    {
                                        updatedFill = new pbFillInfo();
                                        updatedFill.APIID = fillData[0];
                                        updatedFill.FillID = fillData[1];
                                        m_fillList.Add(updatedFill);
                                    }

                                    updatedFill.OrderID = fillData[2];

                                    updatedFill.ExchangeName = fillData[3];
                                    updatedFill.ContractName = fillData[4];
                                    updatedFill.ContractDate = fillData[5];

                                    updatedFill.Side = (OrderSides)Enum.Parse(typeof(OrderSides), fillData[6]);

                                    updatedFill.Lots = int.Parse(fillData[7]);
                                    updatedFill.Price = fillData[8];

                                    updatedFill.TraderAccount = fillData[9];
                                    updatedFill.FilledTime = DateTime.FromBinary(long.Parse(fillData[11]));

                                    updatedFill.Status = (FillStates)Enum.Parse(typeof(FillStates), fillData[12]);

                                    // From here updatedOrder refers to the fill's order, or null
                                    // if that order is not cached.
                                    updatedOrder = GetOrderInfo(updatedFill.OrderID);
                                    if (updatedOrder != null)
                                    {
                                        // A previous id already taken in the order section is
                                        // kept, so it is the one from before this message.
                                        if (prevOrderID == null)
                                        {
                                            prevOrderID = GetCurrentOrderID(updatedOrder);
                                        }

                                        // recompute amount filled:
                                        System.Diagnostics.Trace.WriteLine(DateTime.Now.ToLongTimeString() + "Recomputing AmountFilled for Fill Received: orderID= " + updatedFill.OrderID);
                                        updatedOrder = RecomputeAmountFilledOnFill(updatedOrder, updatedFill);
                                    }
                                }

                                if (m_downloadDone.WaitOne(0)) // checks if downloaded data from data port
                                {
                                    // Until m_downloadDone is set, these changes are applied to
                                    // the cache without any listener notification.
                                    if (updatedPrice != null) QueuePrice(updatedPrice);
                                    if (updatedOrder != null) QueueOrder(updatedOrder, prevOrderID);
                                    // The fill is queued with a fresh lookup of its order, which
                                    // can be null.
                                    if (updatedFill != null) QueueFill(updatedFill, GetOrderInfo( updatedFill.OrderID ));
                                    if (accountData != null)
                                    {
                                        // Only the account named in the message is reported, as a
                                        // one-element list.
                                        List<String> accounts = new List<string>() { accountData[0] };
                                        QueueAccounts(accounts);
                                    }
                                }

                                if (nodeClientStates != null)
                                {
                                    ClientStates clientState = (ClientStates)Enum.Parse(typeof(ClientStates), nodeClientStates.InnerText);
                                }

                                if (nodeServerStates != null)
                                {
                                    // The initial value is never used. An unrecognised code makes
                                    // Enum.Parse throw, and the message is skipped.
                                    ServerCodes serverState = ServerCodes.Server_user_loggin_success;
                                    try
                                    {
                                        serverState = (ServerCodes)Enum.Parse(typeof(ServerCodes), nodeServerStates.InnerText);
                                    }
                                    catch (Exception) { continue; }

                                    // Every handled case except Server_custom_message and force
                                    // logout ends with continue, so only custom messages reach the
                                    // ResponseMessage display below.
                                    switch (serverState)
                                    {
                                        case ServerCodes.Server_Version_Incompatible:
                                            {
                                                // The DownloadURL text goes to Login as the third
                                                // argument of the failed ReturnedStatus.
                                                XmlNode nodeDownloadURL = nodePacket.SelectSingleNode("DownloadURL");
                                                string downloadURL = nodeDownloadURL.InnerText;

                                                // Clearing m_loginUserID stops further login
                                                // attempts. The other failure cases below do the
                                                // same.
                                                m_loginUserID = null;
                                                m_returnedStatus = new ReturnedStatus(false, TradeAPIErrors.API_incompatible_version, downloadURL);

                                                m_loginDone.Set();
                                            }
                                            continue;

                                        case ServerCodes.Server_user_loggin_success:
                                            {
                                                Constants.OutputTrace("OTC: Login successful");
                                                // The one-time code is removed from the stored login
                                                // string so reconnects do not send it again.
                                                // Example: "u1|otp=222|x" becomes "u1|x".
                                                int pos = m_loginUserID.IndexOf("|otp=");
                                                if (pos >= 0)
                                                {
                                                    int nextPos = m_loginUserID.IndexOf('|', pos + 1);
                                                    m_loginUserID = m_loginUserID.Substring(0, pos) + ((nextPos < 0) ? "" : m_loginUserID.Substring(nextPos));
                                                }
                                                // After a password change succeeds, the new password
                                                // is the one used for later reconnects and snapshot
                                                // downloads.
                                                if (!string.IsNullOrEmpty(m_loginNewPassword))
                                                {
                                                    m_loginPassword = m_loginNewPassword;
                                                    m_loginNewPassword = null;
                                                }
                                                nodeServerMessage = nodePacket.SelectSingleNode("ResponseMessage");
                                                if (nodeServerMessage != null)
                                                {
                                                    // Tab-separated key=value pairs. The text after the
                                                    // first '=' is the value, and an entry without '='
                                                    // is ignored. Example:
                                                    // "LotsMode=1\tbaseCurrency=SGD" sets two keys.
                                                    string[] props = nodeServerMessage.InnerText.Split('\t');
                                                    foreach(string prop in props)
                                                    {
                                                        int index = prop.IndexOf('=');
                                                        if (index >= 0)
                                                        {
                                                            MetaProperties[prop.Substring(0, index)] = prop.Substring(index + 1);
                                                        }
                                                    }
                                                }
                                                if (MetaProperties.ContainsKey("SplitMonth"))
                                                {
                                                    // bool.Parse accepts "True" or "False" in any case
                                                    // and throws on other text; the outer catch then
                                                    // drops the connection.
                                                    m_splitMonth = bool.Parse(MetaProperties["SplitMonth"]);
                                                }
                                                if (MetaProperties.ContainsKey("LotsMode"))
                                                {
                                                    m_lotsMode = int.Parse(MetaProperties["LotsMode"]);
                                                }
                                                // Spliced into m_loginUserID the same way as the
                                                // OTP, so later login commands and the data-port
                                                // request carry the token.
                                                if (MetaProperties.ContainsKey("sessionToken"))
                                                {
                                                    int pos1 = m_loginUserID.IndexOf("|sessionToken=");
                                                    if (pos1 >= 0)
                                                    {
                                                        int nextPos = m_loginUserID.IndexOf('|', pos1 + 1);
                                                        m_loginUserID = m_loginUserID.Substring(0, pos1) + "|sessionToken=" + MetaProperties["sessionToken"] + ((nextPos < 0) ? "" : m_loginUserID.Substring(nextPos));
                                                    }
                                                    else
                                                    {
                                                        m_loginUserID = m_loginUserID + "|sessionToken=" + MetaProperties["sessionToken"];
                                                    }
                                                }
                                                // Same splice for the second token. A login string
                                                // can therefore carry both segments, each replaced
                                                // in place on later logins.
                                                if (MetaProperties.ContainsKey("dataSessionToken"))
                                                {
                                                    int pos1 = m_loginUserID.IndexOf("|dataSessionToken=");
                                                    if (pos1 >= 0)
                                                    {
                                                        int nextPos = m_loginUserID.IndexOf('|', pos1 + 1);
                                                        m_loginUserID = m_loginUserID.Substring(0, pos1) + "|dataSessionToken=" + MetaProperties["dataSessionToken"] + ((nextPos < 0) ? "" : m_loginUserID.Substring(nextPos));
                                                    }
                                                    else
                                                    {
                                                        m_loginUserID = m_loginUserID + "|dataSessionToken=" + MetaProperties["dataSessionToken"];
                                                    }
                                                }

                                                // Runs once per successful login on its own thread.
                                                // It connects to the data port, sends the login
                                                // string and password, reads two length-prefixed
                                                // compressed blocks, loads reference data from the
                                                // first and trading state from the second, then
                                                // queues notifications, sets m_downloadDone,
                                                // resubscribes watched prices and queues ready.
                                                m_dataThread = new Thread((obj) =>
                                                {
                                                    object[] args = (object[])obj;
                                                    string dataAddress = (string)args[0];
                                                    int dataPort = (int)args[1];

                                                    SslSocket dataClient = new SslSocket();

                                                    SslTcpStream ns = null;

                                                    try
                                                    {
                                                        // The connect and the reads run without
                                                        // m_clientLock, so the host thread keeps processing
                                                        // messages while the snapshot downloads.
                                                        dataClient.Connect(dataAddress, dataPort, CertName, ServerCert);

                                                        ns = dataClient.GetStream();

                                                        Constants.OutputTrace("OTC: Data port connected");

                                                        // The password is read without the lock. The login
                                                        // string is taken under it together with ClearAll,
                                                        // so no host update falls between the two.
                                                        string loginPassword = m_loginPassword;

                                                        ClientNetworkResponse cnr = new ClientNetworkResponse();
                                                        cnr.ClientCode = ClientCodes.Client_get_data.ToString();

                                                        lock (m_clientLock)
                                                        {
                                                            cnr.Arguments = new string[] { m_loginUserID, loginPassword };

                                                            // From here, any entry the host thread updates is
                                                            // marked Dirty and keeps its newer values when the
                                                            // older snapshot is unpacked.
                                                            ClearAll();  // clear existing cache data
                                                        }

                                                        bool result = SendMessage(cnr, dataClient);

                                                        // Nulling m_hostClient makes the host thread
                                                        // reconnect and log in again, and that login starts
                                                        // a new data thread.
                                                        if (!result)
                                                        {
                                                            lock (m_clientLock)
                                                            {
                                                                m_hostClient = null;

                                                            }
                                                            dataClient.Close();
                                                            return;
                                                        }

                                                        // receive response
                                                        int recvCount = 0;
                                                        // Large enough for the two compressed blocks
                                                        // together. The 8-byte header that comes first holds
                                                        // their sizes.
                                                        byte[] recvBuf = new byte[20000000];

                                                        // Read can return fewer bytes than asked for, so
                                                        // both the header and the body are read in loops
                                                        // until complete.
                                                        while (recvCount < 8)
                                                        {
                                                            int bytesRead = ns.Read(recvBuf, recvCount, 8 - recvCount);
                                                            if (bytesRead == 0)
                                                                throw new EndOfStreamException();   // the server closed before the whole answer
                                                            recvCount += bytesRead;
                                                        }
                                                        // The sizes are read with BitConverter, so they are
                                                        // taken in the machine's byte order.
                                                        int size1 = BitConverter.ToInt32(recvBuf, 0);
                                                        int size2 = BitConverter.ToInt32(recvBuf, 4);
                                                        // The first block (size1 bytes) is immediately
                                                        // followed by the second (size2 bytes). Example:
                                                        // sizes 3000 and 5000 mean 8000 body bytes, with the
                                                        // second block starting at offset 3000.
                                                        int size = size1 + size2;

                                                        recvCount = 0;
                                                        while (recvCount < size)
                                                        {
                                                            int bytesRead = ns.Read(recvBuf, recvCount, size - recvCount);
                                                            if (bytesRead == 0)
                                                                throw new EndOfStreamException();
                                                            recvCount += bytesRead;
                                                        }

                                                        // decompress
                                                        byte[] unzippedBuf = new byte[10240000];
                                                        int unzippedSize = 0;
                                                        MemoryStream ms = new MemoryStream(recvBuf, 0, size1);
                                                        DeflateStream unzipStream = new DeflateStream(ms, CompressionMode.Decompress);

                                                        // A single Read call fills at most 10,240,000 bytes
                                                        // of output, and only what that one call returns is
                                                        // decoded.
                                                        unzippedSize = unzipStream.Read(unzippedBuf, 0, 10240000);
                                                        // The first block is UTF-8 text made of
                                                        // newline-separated records.
                                                        string xmlData = Encoding.UTF8.GetString(unzippedBuf, 0, unzippedSize);

                                                        ms.Close();
                                                        unzipStream.Close();

                                                        lock (m_clientLock)
                                                        {
                                                            // Reference data is loaded only while all three
                                                            // tables are empty, so later downloads ignore the
                                                            // first block's contents.
                                                            if (m_currencyData.Count == 0 && m_commodityData.Count == 0 && m_contractData.Count == 0)
                                                            {
                                                                // Currency codes and their rates alternate one per
                                                                // record until an empty record. Example:
                                                                // "USD\n1\nHKD\n0.128\n\n" gives two currencies, and
                                                                // the loop stops at the empty record.
                                                                string[] records = xmlData.Split('\n');
                                                                string currency;
                                                                int index = 0;
                                                                while (index < xmlData.Length && !string.IsNullOrEmpty(currency = records[index]))
                                                                {
                                                                    index++;
                                                                    double exchangeRate = double.Parse(records[index]);
                                                                    index++;

                                                                    pbCurrencyInfo currencyInfo = new pbCurrencyInfo();
                                                                    currencyInfo.Currency = currency;
                                                                    currencyInfo.ExchangeRate = exchangeRate;

                                                                    // Add throws on a currency code repeated within the
                                                                    // download, and the data thread's catch then drops
                                                                    // the connection.
                                                                    m_currencyData.Add(currency, currencyInfo);
                                                                }
                                                                // Steps past the empty record that ends the currency
                                                                // section.
                                                                index++;
                                                                for (int i = index; i < records.Length; i++)
                                                                {
                                                                    // Each remaining record is one exchange: its name,
                                                                    // then one '\r'-separated entry per commodity.
                                                                    string[] commodities = records[i].Split('\r');

                                                                    string exchange = commodities[0];

                                                                    for (int j = 1; j < commodities.Length; j++)
                                                                    {
                                                                        // Entries are tab-separated: name, currency, tick
                                                                        // size, ticks per point, an optional point size,
                                                                        // then one triplet per contract date.
                                                                        string[] contracts = commodities[j].Split('\t');

                                                                        string contractName = contracts[0];
                                                                        string commodityCurrency = contracts[1];
                                                                        string tickSize = contracts[2];
                                                                        int ticksPerPoint = int.Parse(contracts[3]);
                                                                        bool containsPointSize = false;
                                                                        double pointSize = 0;
                                                                        // Four fixed fields plus triplets leave a remainder
                                                                        // of 1; a fifth field makes it 2. Example: 5 + 2×3 =
                                                                        // 11 fields, and 11 % 3 == 2.
                                                                        if (contracts.Length % 3 == 2)   // name, currency, tickSize, ticksPerPoint, pointSize, then date triplets
                                                                        {
                                                                            containsPointSize = true;
                                                                            pointSize = double.Parse(contracts[4]);
                                                                        }

                                                                        // A commodity already present keeps its first
                                                                        // values, but its date triplets are still added.
                                                                        pbCommodityInfo commodity = GetCommodity(exchange, contractName);
                                                                        if (commodity == null)
                                                                        {
                                                                            commodity = new pbCommodityInfo();
                                                                            commodity.ExchangeName = exchange;
                                                                            commodity.ContractName = contractName;
                                                                            commodity.Currency = commodityCurrency;
                                                                            commodity.TickSize = tickSize;
                                                                            commodity.TicksPerPoint = ticksPerPoint;
                                                                            if (containsPointSize)
                                                                            {
                                                                                commodity.PointValue = pointSize.ToString();
                                                                            }
                                                                            m_commodityData.Add(exchange + "\\" + contractName, commodity);
                                                                        }

                                                                        // Triplets start after the fixed fields: index 5
                                                                        // with a point size and 4 without.
                                                                        for (int n = containsPointSize ? 5 : 4; n < contracts.Length; n += 3)
                                                                        {
                                                                            string dates = contracts[n];
                                                                            string expiryDate = contracts[n + 1];
                                                                            string tradeDate = contracts[n + 2];

                                                                            pbContractInfo contract = new pbContractInfo();
                                                                            contract.ExchangeName = exchange;
                                                                            contract.ContractName = contractName;
                                                                            contract.ContractDate = dates;
                                                                            contract.ExpiryDate = expiryDate;
                                                                            contract.LastTradeDate = tradeDate;
                                                                            if (containsPointSize)
                                                                            {
                                                                                contract.OnePoint = (decimal) pointSize;
                                                                            }
                                                                            // Add throws on a repeated exchange\contract\date
                                                                            // key, which ends the download through the catch.
                                                                            m_contractData.Add(exchange + "\\" + contractName + "\\" + dates, contract);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        // unzip
                                                        unzippedSize = 0;
                                                        // The second block is decompressed the same way and
                                                        // read with a BinaryReader as sections of user
                                                        // commodities, orders, positions, accounts and fill
                                                        // history. Each section ends with an empty string,
                                                        // and the sequence repeats until the stream is used
                                                        // up.
                                                        ms = new MemoryStream(recvBuf, size1, size2);
                                                        unzipStream = new DeflateStream(ms, CompressionMode.Decompress);

                                                        unzippedSize = unzipStream.Read(unzippedBuf, 0, 10240000);
                                                        // Like the first block, only the output of one Read
                                                        // call is used.
                                                        BinaryReader reader = new BinaryReader(new MemoryStream(unzippedBuf, 0, unzippedSize));

                                                        lock (m_clientLock)
                                                        {
                                                            // A new list replaces the old one, so a list already
                                                            // queued to the listener keeps its contents.
                                                            m_traderAccounts = new List<string>();

                                                            // Notifications are collected while unpacking and
                                                            // queued only after every section has been applied.
                                                            List<object[]> newFills = new List<object[]>();   // [fill,order]

                                                            // Maps each changed order to the id the listener
                                                            // knew it by before this download. Keys are order
                                                            // objects, so an order changed by several records is
                                                            // queued only once.
                                                            Dictionary<pbOrderInfo, string> prevOrderIDs = new Dictionary<pbOrderInfo, string>();

                                                            // Sections repeat in the same order until the stream
                                                            // position reaches its length.
                                                            while (reader.BaseStream.Position < reader.BaseStream.Length)
                                                            {
                                                                // user commodity
                                                                while (true)
                                                                {
                                                                    // ReadString reads a length-prefixed string. An
                                                                    // empty one ends the section.
                                                                    string traderAccount = reader.ReadString();

                                                                    if (string.IsNullOrEmpty(traderAccount))
                                                                        break;

                                                                    string exchangeName = reader.ReadString();
                                                                    string contractName = reader.ReadString();
                                                                    string apiID = reader.ReadString();

                                                                    // A single signed byte, where 1 means enabled.
                                                                    sbyte isEnabled = reader.ReadSByte();
                                                                    double margin = reader.ReadDouble();
                                                                    double commission = reader.ReadDouble();

                                                                    pbUserCommodity userCommodity = GetUserCommodity(traderAccount, exchangeName, contractName);
                                                                    if (userCommodity == null)
                                                                    {
                                                                        Dictionary<string, pbUserCommodity> userCommodities;
                                                                        if (!m_userCommodityData.TryGetValue(traderAccount, out userCommodities))
                                                                        {
                                                                            userCommodities = new Dictionary<string, pbUserCommodity>();
                                                                        }

                                                                        userCommodity = new pbUserCommodity();
                                                                        userCommodity.TraderAccount = traderAccount;
                                                                        userCommodity.ExchangeName = exchangeName;
                                                                        userCommodity.ContractName = contractName;

                                                                        userCommodity.APIID = apiID; 
                                                                        userCommodity.Enabled = isEnabled == 1;
                                                                        userCommodity.Margin = margin;
                                                                        userCommodity.Commission = commission;
                                                                        // A new entry starts without Dirty. An existing
                                                                        // Dirty entry, updated by the host thread since
                                                                        // ClearAll, keeps its newer values.
                                                                        userCommodity.Dirty = false;

                                                                        userCommodities.Add(exchangeName + "\\" + contractName, userCommodity);
                                                                        m_userCommodityData[traderAccount] = userCommodities;
                                                                    }
                                                                    else if( !userCommodity.Dirty )
                                                                    {
                                                                        // Only fields carried by the record are refreshed.
                                                                        // Account, exchange and contract already match the
                                                                        // lookup key.
                                                                        userCommodity.APIID = apiID;
                                                                        userCommodity.Enabled = isEnabled == 1;
                                                                        userCommodity.Margin = margin;
                                                                        userCommodity.Commission = commission;
                                                                    }
                                                                }

                                                                // order
                                                                while (true)
                                                                {
                                                                    string apiID = reader.ReadString();

                                                                    if (string.IsNullOrEmpty(apiID))
                                                                        break;

                                                                    string orderID = reader.ReadString();
                                                                    string userName = reader.ReadString();

                                                                    string exchangeName = reader.ReadString();
                                                                    string contractName = reader.ReadString();
                                                                    string contractDate = reader.ReadString();

                                                                    // Side, status and type arrive as numbers and are
                                                                    // cast directly, so an unknown number becomes an
                                                                    // undefined enum value rather than an error.
                                                                    OrderSides side = (OrderSides)reader.ReadSByte();
                                                                    OrderStates status = (OrderStates)reader.ReadSByte();

                                                                    int lots = reader.ReadInt32();

                                                                    string price1 = reader.ReadString();
                                                                    string price2 = reader.ReadString();

                                                                    DateTime submitTime = DateTime.FromBinary(reader.ReadInt64());
                                                                    string pendingAveragePrice = reader.ReadString();
                                                                    int amountPending = reader.ReadInt32();

                                                                    OrderTypes type = (OrderTypes)reader.ReadSByte();

                                                                    string traderAccount = reader.ReadString();

                                                                    string oldID = reader.ReadString();

                                                                    string non_exec_reason = reader.ReadString();

                                                                    int seqNo = reader.ReadInt32();


                                                                    // Local ids have the form user|number. Example: a
                                                                    // downloaded "u1|5000" with m_nextOrderID at 4000
                                                                    // raises the counter to 5001, so AddOrder continues
                                                                    // above it.
                                                                    string[] oid = oldID.Split('|');
                                                                    if (oid.Length == 2)
                                                                    {
                                                                        ulong newOrderID = ulong.Parse(oid[1]);
                                                                        // Only raised, never lowered, so several downloaded
                                                                        // ids leave the counter above the largest.
                                                                        if (newOrderID + 1 > m_nextOrderID)
                                                                        {
                                                                            m_nextOrderID = newOrderID + 1;
                                                                        }
                                                                    }

                                                                    // Looked up by the local id, like host-port order
                                                                    // messages.
                                                                    pbOrderInfo orderInfo = GetOrderInfo(oldID);
                                                                    if (orderInfo == null)
                                                                    {
                                                                        orderInfo = new pbOrderInfo();
                                                                        orderInfo.APIID = apiID;
                                                                        orderInfo.OldOrderID = oldID;
                                                                        orderInfo.OrderID = orderID;
                                                                        orderInfo.UserName = userName;

                                                                        orderInfo.ExchangeName = exchangeName;
                                                                        orderInfo.ContractName = contractName;
                                                                        orderInfo.ContractDate = contractDate;

                                                                        orderInfo.Side = side;
                                                                        orderInfo.Status = status;
                                                                        orderInfo.Type = type;
                                                                        orderInfo.Lots = lots;
                                                                        orderInfo.Price1 = price1;
                                                                        orderInfo.Price2 = price2;
                                                                        orderInfo.SubmitTime = submitTime;
                                                                        orderInfo.AveragePrice = "0";
                                                                        orderInfo.AmountFilled = 0;
                                                                        orderInfo.PendingAveragePrice = pendingAveragePrice;
                                                                        orderInfo.AmountPending = amountPending;

                                                                        orderInfo.RejectedAveragePrice = "0";
                                                                        orderInfo.AmountRejected = 0;

                                                                        orderInfo.NonExecReason = non_exec_reason;

                                                                        orderInfo.TraderAccount = traderAccount;

                                                                        orderInfo.SeqNo = seqNo;

                                                                        // In this section the amountPending field is the
                                                                        // order's reported total: TotalAmountFilled is set
                                                                        // from it, and with filled and rejected at 0 it all
                                                                        // starts as pending until fill history splits it.
                                                                        orderInfo.TotalAmountFilled = amountPending;
                                                                        // A non-numeric pending average price makes
                                                                        // double.Parse throw and ends the download through
                                                                        // the catch.
                                                                        orderInfo.FilledValue = amountPending * double.Parse(pendingAveragePrice);

                                                                        int lotsDivisor;
                                                                        List<Lanverel.API.ProtoBufNet.FillLeg> legs = GetMMY(contractName, contractDate, out lotsDivisor);
                                                                        Lanverel.API.ProtoBufNet.OrderFillInfo orderFill = new Lanverel.API.ProtoBufNet.OrderFillInfo(legs, lotsDivisor);
                                                                        orderInfo.OrderFills = orderFill;
                                                                        m_orderList.Add( orderInfo );
                                                                        m_orders[oldID] = orderInfo;
                                                                        m_orders[orderID] = orderInfo;

                                                                        // New orders are announced with their current id as
                                                                        // the previous id.
                                                                        prevOrderIDs[orderInfo] = GetCurrentOrderID(orderInfo);
                                                                    }
                                                                    // incremental update: use seqNo to discard obsolete data. needed for some server implementations.
                                                                    else if (seqNo > orderInfo.SeqNo)
                                                                    {
                                                                        // Example: cached SeqNo 12 with a record SeqNo of 12
                                                                        // is skipped, while 13 is applied. Orders created by
                                                                        // AddOrder start at -10000, so any record replaces
                                                                        // them.
                                                                        string oldCurrentID = GetCurrentOrderID(orderInfo);
                                                                        int oldAmountFilled = orderInfo.AmountFilled;
                                                                        int oldAmountPending = orderInfo.AmountPending;
                                                                        int oldAmountRejected = orderInfo.AmountRejected;
                                                                        double oldAveragePrice = double.Parse(orderInfo.AveragePrice);
                                                                        double oldPendingAveragePrice = double.Parse(orderInfo.PendingAveragePrice);
                                                                        double oldRejectedAveragePrice = double.Parse(orderInfo.RejectedAveragePrice);

                                                                        // recompute pending amount and pending average price with the new order lot quantity
                                                                        if (amountPending != oldAmountFilled + oldAmountPending + oldAmountRejected)
                                                                        {
                                                                            // Same pending recalculation as for host-port order
                                                                            // messages, with amountPending standing for the
                                                                            // reported total.
                                                                            int newLots = amountPending - oldAmountFilled - oldAmountPending - oldAmountRejected;
                                                                            double newFilledValue = amountPending * double.Parse(pendingAveragePrice) - oldAmountFilled * oldAveragePrice - oldAmountPending * oldPendingAveragePrice - oldAmountRejected * oldRejectedAveragePrice;
                                                                            double newPendingValue = oldAmountPending * oldPendingAveragePrice + newFilledValue;
                                                                            int newAmountPending = oldAmountPending + newLots;
                                                                            orderInfo.AmountPending = newAmountPending;
                                                                            orderInfo.PendingAveragePrice = (newPendingValue / newAmountPending).ToString("0.#####");
                                                                        }

                                                                        // mapping updated orders to the old ones
                                                                        orderInfo.APIID = apiID;
                                                                        orderInfo.OldOrderID = oldID;
                                                                        orderInfo.OrderID = orderID;
                                                                        orderInfo.UserName = userName;

                                                                        orderInfo.ExchangeName = exchangeName;
                                                                        orderInfo.ContractName = contractName;
                                                                        orderInfo.ContractDate = contractDate;

                                                                        orderInfo.Side = side;
                                                                        orderInfo.Status = status;
                                                                        orderInfo.Type = type;
                                                                        orderInfo.Lots = lots;

                                                                        orderInfo.Price1 = price1;
                                                                        orderInfo.Price2 = price2;
                                                                        orderInfo.SubmitTime = submitTime;

                                                                        orderInfo.NonExecReason = non_exec_reason;

                                                                        orderInfo.TraderAccount = traderAccount;
                                                                        orderInfo.SeqNo = seqNo;

                                                                        orderInfo.TotalAmountFilled = amountPending;
                                                                        orderInfo.FilledValue = amountPending * double.Parse(pendingAveragePrice);

                                                                        // during periodic downloads/updates, use the newest order id(oldID) as a key
                                                                        m_orders[oldID] = orderInfo;
                                                                        m_orders[orderID] = orderInfo;

                                                                        // Keeps the id from before this record, so the
                                                                        // listener receives the id it was last given.
                                                                        prevOrderIDs[orderInfo] = oldCurrentID;
                                                                    }
                                                                }

                                                                // position
                                                                while (true)
                                                                {
                                                                    string traderAccount= reader.ReadString();

                                                                    if (string.IsNullOrEmpty(traderAccount))
                                                                        break;

                                                                    string exchangeName = reader.ReadString();
                                                                    string contractName = reader.ReadString();
                                                                    string contractDate = reader.ReadString();

                                                                    int buys = reader.ReadInt32();
                                                                    int sells = reader.ReadInt32();

                                                                    int tempBuys = reader.ReadInt32();
                                                                    int tempSells = reader.ReadInt32();

                                                                    double averagePrice = reader.ReadDouble();
                                                                    string lastPrice = reader.ReadString();

                                                                    double UnPL = reader.ReadDouble();
                                                                    double closedPL = reader.ReadDouble();

                                                                    double usedMargin = reader.ReadDouble();
                                                                    double commission = reader.ReadDouble();

                                                                    // Looked up with hedge flag "Speculate", as
                                                                    // host-port position messages are. An existing
                                                                    // position without Dirty is overwritten, and a Dirty
                                                                    // one keeps its newer values.
                                                                    pbPositionInfo contractPosition = GetPosition(traderAccount,exchangeName, contractName, contractDate, "Speculate");
                                                                    if (contractPosition == null)
                                                                    {
                                                                        contractPosition = new pbPositionInfo();

                                                                        Dictionary<string, pbPositionInfo> accountPosition;
                                                                        if (!m_positionData.TryGetValue(traderAccount, out accountPosition))
                                                                        {
                                                                            accountPosition = new Dictionary<string, pbPositionInfo>();
                                                                        }

                                                                        contractPosition.TraderAccount = traderAccount;
                                                                        contractPosition.ExchangeName = exchangeName;
                                                                        contractPosition.ContractName = contractName;
                                                                        contractPosition.ContractDate = contractDate;
                                                                        contractPosition.Buys = buys;
                                                                        contractPosition.Sells = sells;
                                                                        contractPosition.TempBuys = tempBuys;
                                                                        contractPosition.TempSells = tempSells;

                                                                        // Same single-average rule as the host-port position
                                                                        // message: buy average when buys > 0, otherwise sell
                                                                        // average.
                                                                        if (buys > 0)
                                                                        {
                                                                            contractPosition.BuyAveragePrice = averagePrice;
                                                                            contractPosition.SellAveragePrice = 0;
                                                                        }
                                                                        else
                                                                        {
                                                                            contractPosition.SellAveragePrice = averagePrice;
                                                                            contractPosition.BuyAveragePrice = 0;
                                                                        }

                                                                        contractPosition.LastPrice = lastPrice;
                                                                        contractPosition.UnPL = UnPL;
                                                                        contractPosition.ClosedPL = closedPL;
                                                                        contractPosition.UsedMargin = usedMargin;
                                                                        contractPosition.Commission = commission;

                                                                        accountPosition.Add(exchangeName + "\\" + contractName + "\\" + contractDate + "\\" + contractPosition.HedgeFlag, contractPosition);
                                                                        m_positionData[traderAccount] = accountPosition;
                                                                    }
                                                                    else if (!contractPosition.Dirty)
                                                                    {
                                                                        contractPosition.TraderAccount = traderAccount;
                                                                        contractPosition.ExchangeName = exchangeName;
                                                                        contractPosition.ContractName = contractName;
                                                                        contractPosition.ContractDate = contractDate;
                                                                        contractPosition.Buys = buys;
                                                                        contractPosition.Sells = sells;
                                                                        contractPosition.TempBuys = tempBuys;
                                                                        contractPosition.TempSells = tempSells;

                                                                        if (buys > 0)
                                                                        {
                                                                            contractPosition.BuyAveragePrice = averagePrice;
                                                                            contractPosition.SellAveragePrice = 0;
                                                                        }
                                                                        else
                                                                        {
                                                                            contractPosition.SellAveragePrice = averagePrice;
                                                                            contractPosition.BuyAveragePrice = 0;
                                                                        }

                                                                        contractPosition.LastPrice = lastPrice;
                                                                        contractPosition.UnPL = UnPL;
                                                                        contractPosition.ClosedPL = closedPL;
                                                                        contractPosition.UsedMargin = usedMargin;
                                                                        contractPosition.Commission = commission;
                                                                    }
                                                                }

                                                                // account
                                                                while (true)
                                                                {
                                                                    string traderAccount = reader.ReadString();

                                                                    if (string.IsNullOrEmpty(traderAccount))
                                                                        break;

                                                                    // Every account in the snapshot is listed, Dirty or
                                                                    // not, so the queued account list is complete.
                                                                    m_traderAccounts.Add(traderAccount);

                                                                    double USD = reader.ReadDouble();
                                                                    double SGD = reader.ReadDouble();
                                                                    double HKD = reader.ReadDouble();
                                                                    double EUR = reader.ReadDouble();
                                                                    double GBP = reader.ReadDouble();
                                                                    double JPY = reader.ReadDouble();
                                                                    double CAD = reader.ReadDouble();
                                                                    double AUD = reader.ReadDouble();
                                                                    double CHF = reader.ReadDouble();
                                                                    double NZD = reader.ReadDouble();

                                                                    double CutLevel = reader.ReadDouble();
                                                                    double MarginCallLevel = reader.ReadDouble();

                                                                    double finance = reader.ReadDouble();

                                                                    int tradeLimit = reader.ReadInt32();

                                                                    int dayBuys = reader.ReadInt32();
                                                                    int daySells = reader.ReadInt32();
                                                                    // Access, which the order requests check, is
                                                                    // assigned only here and in the branch below.
                                                                    int access = reader.ReadInt32();

                                                                    pbAccountInfo account = GetAccount(traderAccount);
                                                                    if (account == null)
                                                                    {
                                                                        account = new pbAccountInfo();
                                                                        account.TraderAccount = traderAccount;
                                                                        account.USD = USD;
                                                                        account.SGD = SGD;
                                                                        account.HKD = HKD;
                                                                        account.EUR = EUR;
                                                                        account.GBP = GBP;
                                                                        account.JPY = JPY;
                                                                        account.CAD = CAD;
                                                                        account.AUD = AUD;
                                                                        account.CHF = CHF;
                                                                        account.NZD = NZD;
                                                                        account.CutLevel = CutLevel;
                                                                        account.MarginCallLevel = MarginCallLevel;
                                                                        account.Finance = finance;
                                                                        account.TradeLimit = tradeLimit;
                                                                        account.DayBuys = dayBuys;
                                                                        account.DaySells = daySells;
                                                                        account.Access = access;
                                                                        m_accountData.Add(account.TraderAccount, account);
                                                                    }
                                                                    else if (!account.Dirty)
                                                                    {
                                                                        account.TraderAccount = traderAccount;
                                                                        account.USD = USD;
                                                                        account.SGD = SGD;
                                                                        account.HKD = HKD;
                                                                        account.EUR = EUR;
                                                                        account.GBP = GBP;
                                                                        account.JPY = JPY;
                                                                        account.CAD = CAD;
                                                                        account.AUD = AUD;
                                                                        account.CHF = CHF;
                                                                        account.NZD = NZD;
                                                                        account.CutLevel = CutLevel;
                                                                        account.MarginCallLevel = MarginCallLevel;
                                                                        account.Finance = finance;
                                                                        account.TradeLimit = tradeLimit;
                                                                        account.DayBuys = dayBuys;
                                                                        account.DaySells = daySells;
                                                                        account.Access = access;
                                                                    }
                                                                }
                                
                                                                // fill history
                                                                while (true)
                                                                {
                                                                    // The tag is used only to detect the empty string
                                                                    // that ends the section.
                                                                    string fillTag = reader.ReadString();

                                                                    if (string.IsNullOrEmpty(fillTag))
                                                                        break;

                                                                    string apiID = reader.ReadString();
                                                                    string fillID = reader.ReadString();
                                                                    string orderID = reader.ReadString();

                                                                    int lots = reader.ReadInt32();
                                                                    string price = reader.ReadString();

                                                                    DateTime filledTime = DateTime.FromBinary(reader.ReadInt64());

                                                                    OrderSides side = (OrderSides)reader.ReadSByte();

                                                                    string exchangeName = reader.ReadString();
                                                                    string contractName = reader.ReadString();
                                                                    string contractDate = reader.ReadString();
                                    
                                                                    // Status arrives as an Int32 here, unlike the sbyte
                                                                    // enums in the order section.
                                                                    int status = reader.ReadInt32();

                                                                    string traderAccount = reader.ReadString();

                                                                    pbFillInfo fillInfo = GetFillInfo(fillID);
                                                                    // all fills in fillhistory are new fills.
                                                                    if (fillInfo == null)
                                                                    {
                                                                        // A fill already in m_fillList is skipped without
                                                                        // touching its order, so re-downloaded history is
                                                                        // not counted twice.
                                                                        fillInfo = new pbFillInfo();
                                                                        fillInfo.APIID = apiID;
                                                                        fillInfo.FillID = fillID;
                                                                        fillInfo.OrderID = orderID;
                                                                        fillInfo.Lots = lots;
                                                                        fillInfo.Price = price;
                                                                        fillInfo.FilledTime = filledTime;
                                                                        fillInfo.Side = side;
                                                                        fillInfo.ExchangeName = exchangeName;
                                                                        fillInfo.ContractName = contractName;
                                                                        fillInfo.ContractDate = contractDate;
                                                                        fillInfo.TraderAccount = traderAccount;
                                                                        fillInfo.Status = (FillStates)status;
                                                                        m_fillList.Add(fillInfo);

                                                                        // The order section comes before fill history in
                                                                        // each pass, so orders from this snapshot are
                                                                        // already cached here.
                                                                        pbOrderInfo updatedOrderInfo = GetOrderInfo(orderID);
                                                                        if (updatedOrderInfo != null)
                                                                        {
                                                                            // recompute amount filled:
                                                                            System.Diagnostics.Trace.WriteLine(DateTime.Now.ToLongTimeString() + "Recomputing AmountFilled for FillHistory: orderID= " + orderID);
                                                                            updatedOrderInfo = RecomputeAmountFilledOnFill(updatedOrderInfo, fillInfo);

                                                                            // Only the first previous id is kept for an order,
                                                                            // so several fills produce one order notification
                                                                            // carrying the id from before the download.
                                                                            if (!prevOrderIDs.ContainsKey(updatedOrderInfo))
                                                                            {
                                                                                prevOrderIDs[updatedOrderInfo] = GetCurrentOrderID(updatedOrderInfo);
                                                                            }
                                                                        }

                                                                        // The order paired with the fill can be null.
                                                                        newFills.Add(new object[] { fillInfo, updatedOrderInfo });
                                                                    }
                                                                }
                                                            }

                                                            // Orders are queued before fills, and the account
                                                            // list after both. CallbackProc delivers in queue
                                                            // order, so the listener sees them in that sequence.
                                                            foreach (pbOrderInfo updatedOrderInfo in prevOrderIDs.Keys)
                                                            {
                                                                QueueOrder(updatedOrderInfo, prevOrderIDs[updatedOrderInfo]);
                                                            }

                                                            foreach (object[] fill in newFills)
                                                            {
                                                                QueueFill((pbFillInfo)fill[0], (pbOrderInfo)fill[1]);
                                                            }

                                                            // All accounts from this snapshot go out in one
                                                            // notification.
                                                            QueueAccounts(m_traderAccounts);

                                                            Constants.OutputTrace("OTC: Data unpacked");

                                                            // Later logins send "restarted=False" from now on.
                                                            if (!m_readyBefore)
                                                            {
                                                                m_readyBefore = true;
                                                            }

                                                            m_downloadDone.Set();  // now everything is inited so signal main thread

                                                            // Watched contracts are resubscribed after every
                                                            // download, using the stored server names. The cnr
                                                            // object from the data request is reused with a new
                                                            // code and arguments for each send. A failed send
                                                            // drops the host connection and stops the
                                                            // resubscription.
                                                            if (m_hostClient != null)
                                                            {
                                                                foreach (ContractFullName contractFullName in m_watchList.Keys)
                                                                {

                                                                    cnr.ClientCode = ClientCodes.Client_subscribe.ToString();
                                                                    cnr.Arguments = new string[] { contractFullName.ExchangeName, contractFullName.ContractName, contractFullName.ContractDate };

                                                                    if (!SendMessage(cnr, m_hostClient))
                                                                    {
                                                                        m_hostClient = null;
                                                                        break;
                                                                    }
                                                                }
                                                            }

                                                            // Queued last, so the ready item follows every
                                                            // notification from this snapshot.
                                                            QueueReady();
                                                        }

                                                        Constants.OutputTrace("OTC: download data completed");
                                                    }
                                                    catch(Exception)
                                                    {
                                                        // 10/25 connection reset by peer was received here.
                                                        lock (m_clientLock)
                                                        {
                                                            // Any failure during the download or unpacking,
                                                            // including a parse error, drops the host
                                                            // connection. m_downloadDone stays unset, so a
                                                            // waiting Login stays blocked until a later download
                                                            // succeeds.
                                                            m_hostClient = null;
                                                        }
                                                    }

                                                    dataClient.Close();
                                                });
                                                m_dataThread.IsBackground = true;
                                                // The endpoint values are passed when the thread
                                                // starts, so a later Connect does not change this
                                                // download.
                                                m_dataThread.Start(new object[] { m_dataAddress, m_dataPort });

                                                // Login success is reported before the snapshot
                                                // arrives. Login then waits separately on
                                                // m_downloadDone.
                                                m_returnedStatus = new ReturnedStatus(true, TradeAPIErrors.API_no_error);

                                                m_loginDone.Set();
                                            }
                                            continue;

                                        case ServerCodes.Server_user_wrong_password:
                                            {
                                                Constants.OutputTrace("OTC: Wrong password");
                                                m_loginUserID = null;
                                                m_returnedStatus = new ReturnedStatus(false, TradeAPIErrors.API_login_incorrect);

                                                m_loginDone.Set();

                                                // After a successful interactive login, this means a
                                                // background re-login failed. The client clears its
                                                // endpoint, tells the listener directly from this
                                                // thread, and queues the logout item that ends
                                                // CallbackProc.
                                                if (!m_isInteractive)
                                                {
                                                    m_tradeAPIListener.OnForceLogout();
                                                    m_hostAddress = null;
                                                    m_hostPort = -1;
                                                    m_dataAddress = null;
                                                    m_dataPort = -1;
                                                    m_hostClient = null;
                                                    QueueLogout();
                                                    m_tradeAPIListener.AsyncMessageBox("OTC Msg", "OTC user " + m_triedLoginUserID + " relogin failed!");
                                                }
                                            }
                                            continue;

                                        case ServerCodes.Server_user_already_logged_in:
                                            {
                                                Constants.OutputTrace("OTC: User already logged in");
                                                // During an interactive login this is a failure.
                                                // Afterwards the login is retried every 5 seconds by
                                                // clearing m_triedLoginUserID, and the sleep happens
                                                // while m_clientLock is held.
                                                if (m_isInteractive)
                                                {
                                                    m_loginUserID = null;
                                                    m_returnedStatus = new ReturnedStatus(false, TradeAPIErrors.API_already_logged_in);

                                                    m_loginDone.Set();
                                                }
                                                else
                                                {
                                                    // With m_loginUserID still set, clearing this field
                                                    // makes the next pass send the login again.
                                                    m_triedLoginUserID = null;
                                                    Constants.OutputTrace("OTC: Already logged in. Retry in 5 secs");
                                                    System.Threading.Thread.Sleep(5 * 1000);
                                                }
                                            }
                                            continue;

                                        case ServerCodes.Server_user_invalid_newPassword:
                                            {
                                                Constants.OutputTrace("OTC: Invalid new password");
                                                m_loginUserID = null;
                                                m_returnedStatus = new ReturnedStatus(false, TradeAPIErrors.API_invalid_new_password);

                                                m_loginDone.Set();
                                            }
                                            continue;

                                        case ServerCodes.Server_user_IP_restricted:
                                            {
                                                Constants.OutputTrace("OTC: IP restricted");
                                                m_loginUserID = null;
                                                // Reported with the API_login_timeout code and the
                                                // text "IP restricted".
                                                m_returnedStatus = new ReturnedStatus(false, TradeAPIErrors.API_login_timeout, "IP restricted");

                                                m_loginDone.Set();
                                            }
                                            continue;

                                        case ServerCodes.Server_otp_required:
                                            {
                                                Constants.OutputTrace("OTC: OTP required");
                                                // Setting the sentinel stops further login sends and
                                                // keeps Login waiting past its timeout until the
                                                // dialog closes.
                                                m_OTP = WAIT_FOR_OTP;
                                                Form form1 = null;
                                                Form form2 = null;
                                                // Forms are matched by type name, so these strings
                                                // and the form class names must change together.
                                                foreach( Form f in Application.OpenForms )
                                                {
                                                    string temp = f.GetType().Name;
                                                    if( temp == "B1_Login" )
                                                        form1 = f;

                                                    if ( temp == "MainFormBase" )
                                                        form2 = f;
                                                }
                                                // The main form is preferred when both forms are
                                                // open.
                                                Form mainForm = null;
                                                if (form2!= null) {
                                                    mainForm = form2;
                                                } else if (form1!= null) {
                                                    mainForm = form1;
                                                }
                                                
                                                // BeginInvoke returns at once, so the host thread
                                                // keeps running while the dialog is open. The
                                                // delegate later either fails the login or stores
                                                // the code and clears m_triedLoginUserID so the
                                                // login is sent again with it.
                                                mainForm.BeginInvoke((MethodInvoker)delegate()
                                                {
                                                    OTPForm myform = new OTPForm();
                                                    myform.ShowDialog();
                                                    if (myform.OTP == null)
                                                    {
                                                        m_loginUserID = null;
                                                        m_returnedStatus = new ReturnedStatus(false, TradeAPIErrors.API_login_timeout, "No valid OTP");

                                                        m_loginDone.Set();
                                                    }
                                                    else
                                                    {
                                                        m_triedLoginUserID = null;
                                                        m_OTP = myform.OTP;
                                                    }
                                                });
                                            }
                                            continue;

                                        case ServerCodes.Server_force_logout:
                                            // Clears the endpoint, notifies the listener directly,
                                            // queues the logout item, and ends this thread by
                                            // returning, so no further messages are read.
                                            m_tradeAPIListener.OnForceLogout();
                                            m_hostAddress = null;
                                            m_hostPort = -1;
                                            m_dataAddress = null;
                                            m_dataPort = -1;
                                            m_hostClient = null;
                                            QueueLogout();
                                            m_tradeAPIListener.AsyncMessageBox("OTC Msg", "OTC user " + m_loginUserID + " force-logged out!");
                                            return;

                                        case ServerCodes.Server_custom_message:
                                            // Only custom messages get past the switch, and their
                                            // ResponseMessage text is shown through
                                            // AsyncMessageBox.
                                            break;

                                        default:
                                            continue;
                                    }

                                    // Looked up again, because the login-success branch may have
                                    // reassigned this variable in an earlier iteration.
                                    nodeServerMessage = nodePacket.SelectSingleNode("ResponseMessage");

                                    if (!(nodeServerMessage == null))
                                    {
                                        m_tradeAPIListener.AsyncMessageBox("OTC Msg", nodeServerMessage.InnerText);
                                    }
                                    
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Any other failure while reading or applying messages drops the
                            // connection. needReconnect stays false, so reconnecting happens on
                            // the next pass without the 5-second pause.
                            m_hostClient = null;
                            needReconnect = false;
                        }
                    }
                }

                // The pause happens outside m_clientLock, so other threads are not blocked while
                // the host thread waits.
                if (needReconnect)
                {
                    Constants.OutputTrace("OTC: Connection attempt failed. Retry in 5 secs");
                    System.Threading.Thread.Sleep(5 * 1000);
                }
            }
        }

        /// <summary>
        /// Looks up by either cached id and returns the cached object itself, which callers change
        /// in place.
        /// </summary>
        private pbOrderInfo GetOrderInfo(string orderID)
        {
            lock (m_clientLock)
            {
                pbOrderInfo order;
                if (!m_orders.TryGetValue(orderID, out order))
                {
                    return null;
                }
                return order;
            }
        }

        /// <summary>
        /// Linear scan by FillID returning the first match. It takes no lock; its callers here hold
        /// m_clientLock. ToList never returns null, so only the count check matters.
        /// </summary>
        private pbFillInfo GetFillInfo(string fillID)
        {
            List<pbFillInfo> fillList = (from fill in m_fillList where fill.FillID == fillID select fill).ToList();
            if (fillList == null || fillList.Count == 0)
            {
                return null;
            }
            return fillList[0];
        }

        /// <summary>
        /// Serialises cnr into a new buffer and writes it in one call. It returns false if nothing
        /// was serialised or the write throws IOException or InvalidOperationException; other
        /// exceptions reach the caller. A successful write refreshes m_lastActiveTime only when it
        /// went to the current host socket, so data-port sends do not count as host activity.
        /// </summary>
        private bool SendMessage(ClientNetworkResponse cnr, SslSocket client)
        {
            byte[] sendBuf = new byte[SendBufferSize];
            // A length of zero or less is treated as nothing to send and returns false.
            int msgLength = cnr.GetBytes(sendBuf);

            if (msgLength > 0)
            {
                try
                {
                    SslTcpStream ns = client.GetStream();
                    ns.Write(sendBuf, 0, msgLength);

                    // Re-entrant: most callers already hold m_clientLock, but the data thread's
                    // first send does not.
                    lock (m_clientLock)
                    {
                        if (client == m_hostClient)
                            m_lastActiveTime = Environment.TickCount;
                    }

                    return true;
                }
                catch (IOException)
                {
                    // This error is generated from the worker thread
                    // Thus it will go undetected and unreported
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
            else
                return false;
        }
    }
}
