/*
 * Tests drive the Tradexapi client against an in-process Gateway on loopback ports and against
 * bare TcpListeners, checking connection, price subscription, the order lifecycle, locally refused
 * calls and keepalive reconnects. One GatewayFixture is shared by every class in the "Gateway"
 * collection. TradexapiKeepAliveTests start their own gateway or listeners on other ports instead.
 * RecordingTradeListener turns callbacks into wait handles and collections, and its Connect helper
 * blocks until both links report in. Tests then read callbacks in arrival order through Take,
 * TryTake with timeouts, or NextOrder with a predicate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CSharpLib;
using Lanverel.API.ProtoBufNet;
using TradingPlatformCommons;
using TradingPlatformCommons.Data;
using Xunit;
using OrderStates = Lanverel.API.ProtoBufNet.OrderStates;
using OrderTypes = Lanverel.API.ProtoBufNet.OrderTypes;

namespace LanverelTests
{
    // The gateway stand-in on 127.0.0.1:56788/56789, the ports that MTTrade and MTPrices connect to.
    public class GatewayFixture : IDisposable
    {
        /// <summary>
        /// The initializer runs once for the fixture instance, which xUnit creates before the first
        /// test of the collection and disposes after the last.
        /// </summary>
        public readonly Gateway.Gateway Gateway = Start(56788, 56789);

        public static Gateway.Gateway Start(int tradePort, int marketPort)
        {
            // The gateway's data file is looked up next to the test assembly, so it must be copied
            // to the output directory.
            var gateway = new Gateway.Gateway(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway-data.xml"));
            // Binding to IPAddress.Loopback makes the gateway reachable only from this machine.
            gateway.Start(IPAddress.Loopback, tradePort, marketPort, 200);
            return gateway;
        }

        public void Dispose()
        {
            Gateway.Stop();
        }
    }

    /// <summary>
    /// Every class marked [Collection("Gateway")] receives this same fixture instance, and xUnit
    /// does not run tests of one collection in parallel with each other.
    /// </summary>
    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }

    /// <summary>
    /// A ManualResetEvent stays set until Reset, so a wait that starts after its callback still
    /// succeeds; a test that needs a fresh signal must Reset it first, as the disconnect checks do.
    /// </summary>
    public class RecordingTradeListener : ITradeAPIListener
    {
        public readonly ManualResetEvent Ready = new ManualResetEvent(false), PriceConnected = new ManualResetEvent(false);
        public readonly ManualResetEvent HostDisconnected = new ManualResetEvent(false), PriceDisconnected = new ManualResetEvent(false);
        /// <summary>
        /// Blocking collections let the test thread wait in Take or TryTake until a callback thread
        /// adds an item; the queues below are only enumerated, never waited on.
        /// </summary>
        public readonly BlockingCollection<pbPriceInfo> Prices = new BlockingCollection<pbPriceInfo>();
        public readonly BlockingCollection<pbOrderInfo> Orders = new BlockingCollection<pbOrderInfo>();
        public readonly BlockingCollection<pbFillInfo> Fills = new BlockingCollection<pbFillInfo>();
        public readonly ConcurrentQueue<pbAccountInfo> Accounts = new ConcurrentQueue<pbAccountInfo>();
        public readonly ConcurrentQueue<pbPositionInfo> Positions = new ConcurrentQueue<pbPositionInfo>();

        public void OnHostConnected(ITradeAPI tradeAPI) { }
        public void OnHostDisconnected(ITradeAPI tradeAPI) { HostDisconnected.Set(); }
        public void OnPriceConnected(ITradeAPI tradeAPI) { PriceConnected.Set(); }
        public void OnPriceDisconnected(ITradeAPI tradeAPI) { PriceDisconnected.Set(); }
        public void OnReady(ITradeAPI tradeAPI) { Ready.Set(); }
        public void OnForceLogout(ITradeAPI tradeAPI) { }
        public void OnOrderQueuedFailure(ITradeAPI tradeAPI, string orderID) { }
        public void OnOrderSentFailure(ITradeAPI tradeAPI, string orderID) { }
        public void OnCommoditiesAdded(ITradeAPI tradeAPI, List<pbCommodityInfo> commodities) { }
        public void OnContractsAdded(ITradeAPI tradeAPI, List<pbContractInfo> contracts) { }
        /// <summary>
        /// Each account of a batch is queued on its own, and later batches are appended, so the
        /// queue can hold several records for one account; tests therefore look for any matching
        /// entry.
        /// </summary>
        public void OnTraderAccountsAdded(ITradeAPI tradeAPI, List<pbAccountInfo> accounts) { accounts.ForEach(Accounts.Enqueue); }
        public void OnPositionsUpdated(ITradeAPI tradeAPI, List<pbPositionInfo> positions) { positions.ForEach(Positions.Enqueue); }
        public void OnContractMargin(ITradeAPI tradeAPI, string upTraderAccount, List<pbContractMargin> contractMargins) { }
        public void OnContractCommission(ITradeAPI tradeAPI, string upTraderAccount, List<pbContractCommission> contractCommission) { }
        public void OnInstrumentStatus(ITradeAPI tradeAPI, string exchangeName, string contractName, string contractDate, InstrumentStatus status) { }
        public void OnPriceUpdated(ITradeAPI tradeAPI, pbPriceInfo priceUpdate) { Prices.Add(priceUpdate); }
        public void OnOrderUpdated(ITradeAPI tradeAPI, pbOrderInfo orderUpdate) { Orders.Add(orderUpdate); }
        public void OnFillReceived(ITradeAPI tradeAPI, pbFillInfo fillUpdate) { Fills.Add(fillUpdate); }

        public pbOrderInfo NextOrder(Func<pbOrderInfo, bool> match)
        {
            return RecordingListener.Next(Orders, match);
        }

        /// <summary>
        /// The trader name is "T" plus the first six hex digits of a fresh GUID, so each connection
        /// gets its own name; the trade link is opened before the market link, and each readiness
        /// wait fails the test after 15 seconds.
        /// </summary>
        public static Tradexapi Connect(RecordingTradeListener listener, int tradePort = 56788, int marketPort = 56789)
        {
            var api = new Tradexapi(listener, "T" + Guid.NewGuid().ToString("N").Substring(0, 6), 1);
            api.ConnectTrade("127.0.0.1", tradePort);
            api.ConnectMarket("127.0.0.1", marketPort);
            Assert.True(listener.Ready.WaitOne(15000));
            Assert.True(listener.PriceConnected.WaitOne(15000));
            return api;
        }
    }

    [Collection("Gateway")]
    public class TradexapiTests
    {
        [Fact]
        public void SnapshotThenChangingPrices()
        {
            var listener = new RecordingTradeListener();
            Tradexapi api = RecordingTradeListener.Connect(listener);
            // Accounts can repeat across batches, so they are made distinct and sorted before
            // being compared with the ordered array.
            Assert.Equal(new[] { "8001", "8002" }, listener.Accounts.Select(a => a.TraderAccount).Distinct().OrderBy(a => a));
            pbPositionInfo copper = listener.Positions.First(p => p.ContractName == "cu");
            // The values are compared in one array so a mismatch shows all three counts together.
            Assert.Equal(new[] { 2, 2, 0 }, new[] { copper.Buys, copper.PrevBuys, copper.Sells });
            Assert.Equal(PositionType.Speculate, copper.HedgeFlag);

            Assert.True(api.SubscribePrice("SHFE", "rb", "2705", true).IsSuccess);
            // Take has no timeout; the first update after subscribing is the snapshot, whose best
            // offer must be one above its best bid, for example bid "3000" and offer "3001".
            pbPriceInfo first = listener.Prices.Take();
            Assert.Equal(new[] { "SHFE", "rb", "2705" }, new[] { first.ExchangeName, first.ContractName, first.ContractDate });
            Assert.Equal(2, first.BidDOM.Count);
            Assert.Equal(1, int.Parse(first.OfferDOM[0].Price) - int.Parse(first.BidDOM[0].Price));
            pbPriceInfo next;
            // Each wait is capped at 10 seconds and the loop reads on until the best bid differs
            // from the snapshot, proving prices change after it.
            do
            {
                Assert.True(listener.Prices.TryTake(out next, 10000));
            }
            while (next.BidDOM[0].Price == first.BidDOM[0].Price);

            // a second subscription is counted, so one unsubscribe keeps the prices coming
            api.SubscribePrice("SHFE", "rb", "2705", true);
            // After two subscriptions and one unsubscribe, a further update within 10 seconds
            // shows the subscription is still live.
            api.UnsubscribePrice("SHFE", "rb", "2705", true);
            Assert.True(listener.Prices.TryTake(out next, 10000));
            api.UnsubscribePrice("SHFE", "rb", "2705", true);
            // After the last unsubscribe, the pause lets in-flight updates arrive, the
            // non-blocking loop discards them, and 1.5 seconds without an update show the feed has
            // stopped.
            Thread.Sleep(500);
            while (listener.Prices.TryTake(out next)) { }
            Assert.False(listener.Prices.TryTake(out next, 1500));

            api.DisconnectTrade();
            api.DisconnectMarket();
            Assert.True(listener.HostDisconnected.WaitOne(20000));
            Assert.True(listener.PriceDisconnected.WaitOne(20000));
            // a link left disconnected is not closed and reported again at every check
            listener.HostDisconnected.Reset();
            listener.PriceDisconnected.Reset();
            Thread.Sleep(7000);
            Assert.False(listener.HostDisconnected.WaitOne(0));
            Assert.False(listener.PriceDisconnected.WaitOne(0));
        }

        [Fact]
        public void OrderIsWorkingAmendedCancelledOrFilled()
        {
            var listener = new RecordingTradeListener();
            Tradexapi api = RecordingTradeListener.Connect(listener);
            string id;
            // The client order ID comes back through the out parameter and is the key every later
            // update is matched on.
            Assert.True(api.AddOrder("8002", "DCE", "i", "2705", OrderTypes.Limit, OrderSides.Buy, 1, "100", "", OrderOpenOrClose.Open, PositionType.Hedge, null, out id).IsSuccess);
            pbOrderInfo working = listener.NextOrder(o => o.ClientOrderID == id);
            Assert.Equal(OrderStates.Working, working.Status);
            Assert.Equal(PositionType.Hedge, working.HedgeFlag);
            Assert.Equal(OrderOpenOrClose.Open, working.OpenClose);

            // The amend asks for 3 lots at "100.5"; the next update for the same ID must carry
            // those values and still be Working.
            Assert.True(api.AmendOrder(id, "8002", OrderTypes.Limit, 3, "100.5", "").IsSuccess);
            pbOrderInfo amended = listener.NextOrder(o => o.ClientOrderID == id);
            Assert.Equal(new object[] { 3, "100.5", OrderStates.Working }, new object[] { amended.Lots, amended.Price1, amended.Status });

            Assert.True(api.CancelOrder(id).IsSuccess);
            Assert.Equal(OrderStates.Cancelled, listener.NextOrder(o => o.ClientOrderID == id).Status);
            // The return of this second cancel is not asserted; the refusal arrives instead as a
            // Rejected update with the reason "Unknown order".
            api.CancelOrder(id);
            pbOrderInfo rejected = listener.NextOrder(o => o.ClientOrderID == id);
            Assert.Equal(OrderStates.Rejected, rejected.Status);
            Assert.Equal("Unknown order", rejected.NonExecReason);

            Assert.True(api.AddOrder("8002", "DCE", "i", "2705", OrderTypes.Market, OrderSides.Sell, 2, "", "", OrderOpenOrClose.Open, PositionType.Speculate, null, out id).IsSuccess);
            // A market order is expected to fill, so Take blocks for the first fill without a
            // timeout.
            pbFillInfo fill = listener.Fills.Take();
            Assert.Equal(new object[] { id, 2, "8002", OrderSides.Sell, OrderOpenOrClose.Open }, new object[] { fill.ClientOrderID, fill.Lots, fill.TraderAccount, fill.Side, fill.OpenClose });
            // The predicate also requires Filled, so only an update with that status for this ID
            // satisfies it.
            pbOrderInfo filled = listener.NextOrder(o => o.ClientOrderID == id && o.Status == OrderStates.Filled);
            Assert.Equal(2, filled.AmountFilled);
            // With a single fill the average price equals the fill price; both are parsed as
            // doubles, so "100" and "100.0" compare equal.
            Assert.Equal(double.Parse(fill.Price), double.Parse(filled.AveragePrice));
            // Position updates arrive separately from the fill, so the test polls until account
            // 8002 shows 2 sells of "i".
            ClientStartTests.WaitFor(() => listener.Positions.FirstOrDefault(p => p.TraderAccount == "8002" && p.ContractName == "i" && p.Sells == 2), 10);
            Assert.Contains(listener.Accounts, a => a.TraderAccount == "8002" && a.UsedMargin >= 24000);

            // one order for several accounts
            Assert.True(api.AddOrder(new List<string> { "8001", "8002" }, "SHFE", "rb", "2705", OrderTypes.Limit, OrderSides.Sell, 1, "9999", "",
                new List<OrderOpenOrClose> { OrderOpenOrClose.Open, OrderOpenOrClose.Open }, new List<PositionType> { PositionType.Speculate, PositionType.Speculate }, null, out id).IsSuccess);
            // One client order ID covers both accounts, so two updates are read for it and
            // gathered in a set, which ignores their order.
            var accounts = new HashSet<string> { listener.NextOrder(o => o.ClientOrderID == id).TraderAccount, listener.NextOrder(o => o.ClientOrderID == id).TraderAccount };
            Assert.Equal(new HashSet<string> { "8001", "8002" }, accounts);
            api.CancelOrder(id);
        }

        [Fact]
        public void RefusedOrdersReturnTheCodesOwnErrors()
        {
            string id;
            // This client is never connected, so these calls exercise only the checks the client
            // makes before sending.
            var notConnected = new Tradexapi(new RecordingTradeListener(), "N", 1);
            // An order refused before sending gets no ID.
            Assert.Equal(TradeAPIErrors.API_not_connected, notConnected.AddOrder("8001", "SHFE", "rb", "2705", OrderTypes.Limit, OrderSides.Buy, 1, "3000", "", OrderOpenOrClose.Open, PositionType.Speculate, null, out id).Error);
            Assert.Null(id);
            Assert.Equal(TradeAPIErrors.API_not_connected, notConnected.SubscribePrice("SHFE", "rb", "2705", true).Error);
            // GTC_Limit is refused as an unknown type even while disconnected, so the type check
            // comes before the connection check.
            Assert.Equal(TradeAPIErrors.API_unknown_order_type, notConnected.AddOrder("8001", "SHFE", "rb", "2705", OrderTypes.GTC_Limit, OrderSides.Buy, 1, "3000", "", OrderOpenOrClose.Open, PositionType.Speculate, null, out id).Error);
            // The open/close list has one entry but the hedge-flag list is empty, which is refused
            // with a custom message instead of an error code.
            ReturnedStatus noFlags = notConnected.AddOrder(new List<string> { "8001" }, "SHFE", "rb", "2705", OrderTypes.Limit, OrderSides.Buy, 1, "3000", "",
                new List<OrderOpenOrClose> { OrderOpenOrClose.Open }, new List<PositionType>(), null, out id);
            Assert.Equal(new object[] { false, TradeAPIErrors.API_custom_message, "No hedge flag is given." }, new object[] { noFlags.IsSuccess, noFlags.Error, noFlags.Message });

            var listener = new RecordingTradeListener();
            Tradexapi api = RecordingTradeListener.Connect(listener);
            // Account 8009 passes the client's own checks, so the call succeeds; the refusal comes
            // back from the gateway as a Rejected update with the reason "Unknown account".
            Assert.True(api.AddOrder("8009", "SHFE", "rb", "2705", OrderTypes.Limit, OrderSides.Buy, 1, "3000", "", OrderOpenOrClose.Open, PositionType.Speculate, null, out id).IsSuccess);
            pbOrderInfo rejected = listener.NextOrder(o => o.ClientOrderID == id);
            Assert.Equal(OrderStates.Rejected, rejected.Status);
            Assert.Equal("Unknown account", rejected.NonExecReason);
        }
    }

    /// <summary>
    /// This class is outside the "Gateway" collection and uses its own ports, so its long sleeps
    /// and broken links never touch the shared gateway.
    /// </summary>
    public class TradexapiKeepAliveTests
    {
        // Idle links are kept by KeepAlive every few seconds; both stay up past several rounds and still carry messages.
        [Fact]
        public void LinksStayUpPastSeveralKeepAliveRounds()
        {
            // The gateway is stopped in finally so a failed assertion does not leave these ports
            // bound.
            Gateway.Gateway gateway = GatewayFixture.Start(56798, 56799);
            try
            {
                var listener = new RecordingTradeListener();
                Tradexapi api = RecordingTradeListener.Connect(listener, 56798, 56799);
                // The client is left idle for 32 seconds, after which neither disconnect event may
                // have fired.
                Thread.Sleep(32000);
                Assert.False(listener.HostDisconnected.WaitOne(0));
                Assert.False(listener.PriceDisconnected.WaitOne(0));

                // An order and a subscription after the idle period prove both links still carry
                // traffic.
                string id;
                api.AddOrder("8001", "SHFE", "cu", "2702", OrderTypes.Limit, OrderSides.Buy, 1, "1000", "", OrderOpenOrClose.Open, PositionType.Speculate, null, out id);
                Assert.Equal(OrderStates.Working, listener.NextOrder(o => o.ClientOrderID == id).Status);
                api.SubscribePrice("SHFE", "cu", "2702", true);
                Assert.True(listener.Prices.TryTake(out _, 10000));
            }
            finally
            {
                gateway.Stop();
            }
        }

        /// <summary>
        /// Frames a message as '#', the message length plus one for the trailing newline as ten
        /// zero-padded digits, '#', the message and '\n'; "ACKKeepAlive" has 12 characters, so its
        /// header is "#0000000013#". The count is of characters, which equals the byte count for
        /// these ASCII messages.
        /// </summary>
        static void Send(TcpClient link, string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes("#" + (message.Length + 1).ToString("0000000000") + "#" + message + "\n");
            link.GetStream().Write(bytes, 0, bytes.Length);
        }

        // A keepalive answer that comes too late is read past; when the link then breaks, the next keepalive cannot be
        // written, and both links are connected again. A message that cannot be read ends its link at once.
        [Fact]
        public void LinksBrokenUnderTheKeepAliveAreConnectedAgain()
        {
            // Plain listeners take the gateway's place so the test decides every byte the client
            // receives.
            var trade = new TcpListener(IPAddress.Loopback, 56796);
            var market = new TcpListener(IPAddress.Loopback, 56797);
            trade.Start();
            market.Start();
            var listener = new RecordingTradeListener();
            var api = new Tradexapi(listener, "K", 1);
            api.ConnectTrade("127.0.0.1", 56796);
            api.ConnectMarket("127.0.0.1", 56797);
            TcpClient tradeLink = trade.AcceptTcpClient(), marketLink = market.AcceptTcpClient();
            // These keepalive answers arrive without any matching request.
            Send(tradeLink, "ACKKeepAlive");
            Send(marketLink, "ACKKeepAlive");
            Thread.Sleep(300);
            // Fields are separated by U+0001 as name=value pairs, and a contract is written as
            // exchange, contract and date joined by backslashes.
            Send(tradeLink, "OrderUpdate\u0001ClientOrderID=K-9\u0001Status=Working");
            Send(marketLink, "PriceUpdate\u0001Contract=SHFE\\rb\\2705");
            Assert.Equal(OrderStates.Working, listener.NextOrder(o => o.ClientOrderID == "K-9").Status);
            Assert.True(listener.Prices.TryTake(out _, 10000));
            foreach (TcpClient link in new[] { tradeLink, marketLink })
            {
                // A zero-timeout linger makes Close reset the connection instead of shutting it
                // down normally, so the client's next keepalive write fails.
                link.LingerState = new LingerOption(true, 0);
                link.Close();
            }
            // Each side waits up to 30 seconds for the client to connect again.
            Task<TcpClient> tradeAgain = trade.AcceptTcpClientAsync(), marketAgain = market.AcceptTcpClientAsync();
            Assert.True(tradeAgain.Wait(30000));
            Assert.True(marketAgain.Wait(30000));

            // The events are cleared so that the waits below see only the disconnects caused by
            // the unreadable messages.
            listener.HostDisconnected.Reset();
            listener.PriceDisconnected.Reset();
            // A field without '=' and a contract without a value cannot be read, and each must end
            // its link within 3 seconds.
            Send(tradeAgain.Result, "OrderUpdate\u0001Quantity");
            Send(marketAgain.Result, "PriceUpdate\u0001Contract");
            Assert.True(listener.HostDisconnected.WaitOne(3000));
            Assert.True(listener.PriceDisconnected.WaitOne(3000));
            // After those disconnects the client connects a third time.
            Task<TcpClient> tradeThird = trade.AcceptTcpClientAsync(), marketThird = market.AcceptTcpClientAsync();
            Assert.True(tradeThird.Wait(30000));
            Assert.True(marketThird.Wait(30000));
            // The remaining sockets are closed and the listeners stopped so these ports are free
            // again for later tests.
            tradeThird.Result.Close();
            marketThird.Result.Close();
            api.DisconnectTrade();
            api.DisconnectMarket();
            tradeAgain.Result.Close();
            marketAgain.Result.Close();
            trade.Stop();
            market.Stop();
        }
    }
}
