/*
 * Drives the client end to end against the shared OTC server. Each test logs trader1 in, acts
 * through VirtualClient, and waits on RecordingListener queues for the server's updates before
 * checking the client's own copies of prices, orders, fills, positions and accounts. Updates
 * arrive asynchronously and can be interleaved with others, so orders are picked out by OldOrderID
 * against the ID that AddOrder handed back. Every test logs out in finally, while orders and
 * positions stay on the server for later logins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanverel.API.ProtoBufNet;
using TradingPlatformCommons.Data;
using OrderStates = Lanverel.API.ProtoBufNet.OrderStates;
using VirtualTradingClient;
using Xunit;

namespace LanverelTests
{
    [Collection("OTC")]
    public class OtcTradingTests
    {
        [Fact]
        public void SubscribedPricesChangeUntilUnsubscribed()
        {
            var listener = new RecordingListener();
            VirtualClient client = OtcFixture.Login(listener, "trader1", "pass1");
            try
            {
                Assert.True(client.SubscribePrice("SGX", "CN", "JAN27").IsSuccess);
                // Take blocks with no time limit for the first price after subscribing.
                pbPriceInfo first = listener.Prices.Take();
                Assert.Equal("JAN27", first.ContractDate);
                string firstBid = first.BidDOM[0].Price;
                pbPriceInfo changed = null;
                // When 10 seconds pass without an update, TryTake sets changed to null, which ends
                // the loop and fails the NotNull check. An update with the same best bid is
                // discarded by resetting changed to null.
                while (changed == null && listener.Prices.TryTake(out changed, 10000))
                {
                    if (changed.BidDOM[0].Price == firstBid) changed = null;
                }
                Assert.NotNull(changed);
                // The best offer and best bid of the changed price are expected to be exactly 2.5
                // apart, whichever side is higher.
                Assert.Equal(2.5m, Math.Abs(decimal.Parse(changed.OfferDOM[0].Price) - decimal.Parse(changed.BidDOM[0].Price)));
                // GetPrice returns the very instance the listener received, not a separate copy.
                Assert.Same(changed, client.GetPrice("SGX", "CN", "JAN27"));

                Assert.True(client.UnsubscribePrice("SGX", "CN", "JAN27").IsSuccess);
                // The pause lets updates sent before the unsubscribe arrive. They are drained, and
                // after that no update may come for 2 seconds.
                Thread.Sleep(500);
                while (listener.Prices.TryTake(out changed)) { }
                Assert.False(listener.Prices.TryTake(out changed, 2000));
            }
            finally
            {
                client.Logout();
            }
        }

        [Fact]
        public void LimitOrderWorksIsAmendedAndCancelled()
        {
            var listener = new RecordingListener();
            VirtualClient client = OtcFixture.Login(listener, "trader1", "pass1");
            try
            {
                // New orders are appended to the client's list, so the new order's index equals
                // the count taken before adding.
                int ordersBefore = client.GetNumOrders();
                string orderID;
                // AddOrder returns the ID at once. The server's acceptance comes later, as an
                // order update with status Working.
                Assert.True(client.AddOrder("SGX", "CN", "FEB27", "Limit", "Buy", 1, "10000.0", "", "T1-A", out orderID).IsSuccess);
                pbOrderInfo working = listener.NextOrder(o => o.OldOrderID == orderID && o.Status == OrderStates.Working);
                Assert.Equal(ordersBefore + 1, client.GetNumOrders());
                Assert.Equal(orderID, client.GetOrderCopy(ordersBefore).OldOrderID);

                Assert.True(client.AmendOrderByID(orderID, "3", "10002.5", "").IsSuccess);
                pbOrderInfo amended = listener.NextOrder(o => o.OldOrderID == orderID && o.Lots == 3);
                Assert.Equal("10002.5", amended.Price1);
                // The client's copy is looked up by working.OrderID, the ID carried in the update,
                // rather than by the orderID that AddOrder returned.
                Assert.Equal(OrderStates.Working, client.GetOrderCopy(working.OrderID).Status);

                Assert.True(client.CancelOrderByID(orderID).IsSuccess);
                listener.NextOrder(o => o.OldOrderID == orderID && o.Status == OrderStates.Cancelled);
                // Cancelling an order that is already cancelled is refused with an invalid-state
                // error instead of being sent again.
                Assert.Equal(TradeAPIErrors.API_invalid_state_for_cancel, client.CancelOrderByID(orderID).Error);
            }
            finally
            {
                client.Logout();
            }
        }

        // A marketable order fills at the other side; the fill shows in the order, the fills, the position and the account.
        [Fact]
        public void MarketOrderFillsAndUpdatesPositionAndAccount()
        {
            var listener = new RecordingListener();
            VirtualClient client = OtcFixture.Login(listener, "trader1", "pass1");
            try
            {
                double balance, cash, closedPL;
                client.GetAccountDetails("T1-B", out balance, out cash, out closedPL);
                double marginBefore = client.GetTotalMargin("T1-B");
                int fillsBefore = client.GetNumFills();

                string orderID;
                Assert.True(client.AddOrder("SGX", "FEF", "JAN27", "Market", "Buy", 2, "", "", "T1-B", out orderID).IsSuccess);
                // Take waits without a limit for the fill. A market buy of 2 lots is expected as a
                // single fill of 2.
                pbFillInfo fill = listener.Fills.Take();
                Assert.Equal(2, fill.Lots);
                pbOrderInfo order = client.GetOrderCopy(orderID);
                Assert.Equal(OrderStates.Filled, order.Status);
                Assert.Equal(2, order.AmountFilled);
                Assert.Equal(fillsBefore + 1, client.GetNumFills());
                Assert.Equal(fill.FillID, client.GetFillCopy(fillsBefore).FillID);

                // The position can trail the fill, so margin is polled. The lambda returns "" once
                // the position margin equals the earlier total margin plus 1600, and null until
                // then.
                ClientStartTests.WaitFor(() => client.GetPositionMargin("T1-B", "SGX", "FEF", "JAN27", "Speculate") == marginBefore + 1600 ? "" : null, 10);
                pbPositionInfo position = client.GetPosition("T1-B", "SGX", "FEF", "JAN27", "Speculate");
                Assert.Equal(2, position.Buys - position.Sells);
                Assert.Equal(marginBefore + 1600, client.GetTotalMargin("T1-B"));
                Assert.Contains("SGX\\FEF\\JAN27\\Speculate", client.GetPositionContracts("T1-B"));

                double balanceAfter, cashAfter, closedAfter;
                client.GetAccountDetails("T1-B", out balanceAfter, out cashAfter, out closedAfter);
                // Balance falls by 3, and cash by the same 3 plus the 1600 of margin now held.
                // Both are compared to 6 decimal places.
                Assert.Equal(balance - 3, balanceAfter, 6);
                Assert.Equal(cash - 3 - 1600, cashAfter, 6);
            }
            finally
            {
                client.Logout();
            }

            // what the server holds comes back in the next login's download
            VirtualClient again = OtcFixture.Login(new RecordingListener(), "trader1", "pass1");
            try
            {
                Assert.NotNull(again.GetPosition("T1-B", "SGX", "FEF", "JAN27", "Speculate"));
                Assert.True(again.GetNumFills() > 0);
                // GetOrderCopy(int) maps each index from 0 to count - 1, so every downloaded order
                // is searched for a filled order of 2 lots.
                Assert.Contains(Enumerable.Range(0, again.GetNumOrders()).Select(again.GetOrderCopy), o => o.Status == OrderStates.Filled && o.AmountFilled == 2);
            }
            finally
            {
                again.Logout();
            }
        }

        // Each cancel form cancels only the working orders it names.
        [Fact]
        public void CancelFormsCancelOnlyWhatTheyName()
        {
            var listener = new RecordingListener();
            VirtualClient client = OtcFixture.Login(listener, "trader1", "pass1");
            try
            {
                // Places a one-lot limit order for T1-A and waits until the server reports it
                // working, so each later cancel meets a working order.
                Func<string, string, string, string> add = (date, side, price) =>
                {
                    string id;
                    Assert.True(client.AddOrder("SGX", "CN", date, "Limit", side, 1, price, "", "T1-A", out id).IsSuccess);
                    listener.NextOrder(o => o.OldOrderID == id && o.Status == OrderStates.Working);
                    return id;
                };
                // Three orders go on JAN27 and two on FEB27. The test needs all five to stay
                // working until something cancels them.
                string buyLow = add("JAN27", "Buy", "9000.0"), buyHigher = add("JAN27", "Buy", "9002.5");
                string sell = add("JAN27", "Sell", "20000.0"), feb = add("FEB27", "Buy", "9000.0"), other = add("FEB27", "Sell", "20000.0");
                Func<string, OrderStates> status = id => client.GetOrderCopy(id).Status;

                // Only the order at 9002.5 is moved, to 9005.0. buyLow at 9000.0 on the same
                // contract keeps its price.
                Assert.True(client.AmendOrderByContractPirce("SGX", "CN", "JAN27", "9002.5", "9005.0", "T1-A").IsSuccess);
                Assert.Equal("9005.0", listener.NextOrder(o => o.OldOrderID == buyHigher).Price1);

                // The price is given as "9000" while the order was placed at "9000.0", and the
                // test expects them to match. buyHigher, now at 9005.0, must stay working.
                client.CancelOrderByContractPrice("SGX", "CN", "JAN27", "9000", "T1-A");
                listener.NextOrder(o => o.OldOrderID == buyLow && o.Status == OrderStates.Cancelled);
                Assert.Equal(OrderStates.Working, status(buyHigher));

                client.CancelAllSellByContract("SGX", "CN", "JAN27", "T1-A");
                listener.NextOrder(o => o.OldOrderID == sell && o.Status == OrderStates.Cancelled);
                Assert.Equal(OrderStates.Working, status(buyHigher));

                client.CancelAllBuyByContract("SGX", "CN", "JAN27", "T1-A");
                listener.NextOrder(o => o.OldOrderID == buyHigher && o.Status == OrderStates.Cancelled);
                Assert.Equal(OrderStates.Working, status(feb));

                // Cancels for account T1-B must leave T1-A's orders alone. No update is expected,
                // so the test waits a fixed second and then checks that feb still works.
                client.CancelAllByContract("SGX", "CN", "FEB27", "T1-B");
                client.CancelAll("T1-B");
                Thread.Sleep(1000);
                Assert.Equal(OrderStates.Working, status(feb));

                // A contract-wide cancel takes both sides: the FEB27 buy and the FEB27 sell.
                client.CancelAllByContract("SGX", "CN", "FEB27", "T1-A");
                listener.NextOrder(o => o.OldOrderID == feb && o.Status == OrderStates.Cancelled);
                listener.NextOrder(o => o.OldOrderID == other && o.Status == OrderStates.Cancelled);

                string last = add("JAN27", "Sell", "20000.0");
                client.CancelAll("T1-A");
                listener.NextOrder(o => o.OldOrderID == last && o.Status == OrderStates.Cancelled);
            }
            finally
            {
                client.Logout();
            }
        }

        [Fact]
        public void RefusedOrdersReturnTheCodesOwnErrors()
        {
            var listener = new RecordingListener();
            string orderID;
            // A client that never connected refuses the order itself, with API_not_connected.
            Assert.Equal(TradeAPIErrors.API_not_connected,
                new VirtualClient(listener).AddOrder("SGX", "CN", "JAN27", "Limit", "Buy", 1, "9000", "", "T1-A", out orderID).Error);

            VirtualClient client = OtcFixture.Login(listener, "trader1", "pass1");
            try
            {
                // trader1 may not trade account T2-A. AddOrder refuses at once and leaves orderID
                // null.
                Assert.Equal(TradeAPIErrors.API_no_permission, client.AddOrder("SGX", "CN", "JAN27", "Limit", "Buy", 1, "9000", "", "T2-A", out orderID).Error);
                Assert.Null(orderID);
                Assert.Equal(TradeAPIErrors.API_unknown_orderID, client.AmendOrderByID("nope", "1", "9000", "").Error);
                Assert.Equal(TradeAPIErrors.API_unknown_orderID, client.CancelOrderByID("nope").Error);

                // AddOrder accepts an unknown contract. The refusal comes later as a Rejected
                // order update that carries the reason text.
                Assert.True(client.AddOrder("SGX", "XX", "JAN27", "Limit", "Buy", 1, "9000", "", "T1-A", out orderID).IsSuccess);
                pbOrderInfo rejected = listener.NextOrder(o => o.OldOrderID == orderID && o.Status == OrderStates.Rejected);
                Assert.Equal("Unknown contract", rejected.NonExecReason);
            }
            finally
            {
                client.Logout();
            }
        }

        [Fact]
        public void PriceLadderAndNameHelpers()
        {
            VirtualClient client = OtcFixture.Login(new RecordingListener(), "trader1", "pass1");
            try
            {
                // GetPrices starts the given number of ticks away and lists count prices. From
                // 13500.0 with a 2.5 tick, starting 1 tick up, 3 prices run 13502.5, 13505.0 and
                // 13507.5.
                Assert.Equal(new[] { "13502.5", "13505.0", "13507.5" }, client.GetPrices("SGX", "CN", "13500.0", 1, 3));
                // A negative count walks down from the start price, and prices carry the
                // contract's decimals, so 105.5 comes back as 105.50 and the next is 105.45.
                Assert.Equal(new[] { "105.50", "105.45" }, client.GetPrices("SGX", "FEF", "105.5", 0, -2));
                Assert.Equal(new[] { "25000", "25001" }, client.GetPrices("HKEX", "HSI", "25000", 0, 2));
                // This overload takes the tick as a string in place of exchange and contract.
                // Walking down three 0.25 ticks from 0.25 passes through 0.00 into negative
                // prices.
                Assert.Equal(new[] { "0.25", "0.00", "-0.25" }, client.GetPrices("0.25", 100, "0.25", 0, -3));
                // GetSteps counts ticks between two prices and keeps the sign: (13507.5 - 13500.0)
                // / 2.5 = 3, and (105.4 - 105.5) / 0.05 = -2.
                Assert.Equal(3, client.GetSteps("13500.0", "13507.5", "2.5", 10));
                Assert.Equal(-2, client.GetSteps("105.5", "105.4", "0.05", 100));
                Assert.Equal(16, client.GetSteps("1.00", "1.16", "0.01", 32));   // 32nds: 1.16 is 1 and 16/32
                // Here the tick comes from the contract, the 0.05 seen above: (105.75 - 105.50) /
                // 0.05 = 5.
                Assert.Equal(5, client.GetSteps("105.50", "105.75", "SGX", "FEF", "JAN27"));
            }
            finally
            {
                client.Logout();
            }
            // The date helpers are called after logout, so they need no live session. Each month
            // code in a date is translated, as in the two-month NOV21DEC21, and Revert gives back
            // the original text.
            Assert.Equal("一月27", client.TranslateDate("JAN27"));
            Assert.Equal("JAN27", client.RevertDate("一月27"));
            Assert.Equal("十一月21十二月21", client.TranslateDate("NOV21DEC21"));
            Assert.Equal("NOV21DEC21", client.RevertDate("十一月21十二月21"));
            Assert.Equal("三月", client.TranslateDate("3M"));
            Assert.Equal("3M", client.RevertDate("三月"));
            Assert.Equal("十二月", client.TranslateMonth("DEC"));
            // A month code it doesn't know comes back unchanged.
            Assert.Equal("XYZ", client.RevertMonth("XYZ"));
        }
    }
}
