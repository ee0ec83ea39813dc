/*
 * Tests the two position engines with no server involved. CTPPositionManager is fed instruments,
 * fills and working orders and then asked for open lots, average prices, profit and loss, and
 * margin. The helpers Fill, Open and Consolidated set the exchange and the speculation hedge type
 * and return figures as arrays, so one assertion checks several at once. PositionData is checked
 * for how working close orders and fills reduce closable lots, for how it logs the time of the
 * solid position, and for GetOC, which chooses open, close or close-today from the mode, the
 * requested flag, the lots and the position held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CTPPositionStore;
using Lanverel.API.ProtoBufNet;
using TradingPlatformCommons;
using Xunit;

namespace LanverelTests
{
    public class CTPPositionManagerTests
    {
        /// <summary>
        /// The price is passed twice, and the spread gets an exchange only when a spread name is
        /// given, so outright fills carry null spread fields.
        /// </summary>
        static void Fill(CTPPositionManager m, long id, string orderID, string contract, string date, BuyOrSell side, OpenOrClose oc, int lots, double price,
            SpreadType type = SpreadType.simple, string spreadName = null, string spreadDate = null)
        {
            m.FillReceived(id, orderID, type, FillDateType.normal, "SHFE", contract, date, side, oc, lots, price, price,
                spreadName == null ? null : "SHFE", spreadName, spreadDate, false, HedgeType.speculation, true);
        }

        /// <summary>
        /// Returns {buys, sells, prevBuys, prevSells}, where the prev figures count the
        /// previous-day lots within the totals.
        /// </summary>
        static int[] Open(CTPPositionManager m, string contract, string date)
        {
            int buys, sells, prevBuys, prevSells;
            m.GetTotalOpenPosition("SHFE", contract, date, HedgeType.speculation, out buys, out sells, out prevBuys, out prevSells);
            return new[] { buys, sells, prevBuys, prevSells };
        }

        /// <summary>
        /// Returns {buys, sells, buyPrice, sellPrice, unrealised P&amp;L, closed P&amp;L}, with the
        /// lot counts widened to double. The two open prices are read but dropped.
        /// </summary>
        static double[] Consolidated(CTPPositionManager m, string contract, string date)
        {
            int buys, sells;
            double buyPrice, sellPrice, buyOpen, sellOpen, unPL, closedPL;
            m.GetConsolidatedPosition("SHFE", contract, date, "Speculation", out buys, out sells, out buyPrice, out sellPrice, out buyOpen, out sellOpen, out unPL, out closedPL);
            return new[] { buys, sells, buyPrice, sellPrice, unPL, closedPL };
        }

        // Yesterday's lots, today's opens, close-today and close on SHFE, a working close order, and a close of more than is open.
        [Fact]
        public void OpensAndClosesOnShfe()
        {
            var m = new CTPPositionManager();
            // The 5 acts as the contract multiplier in the profit and margin figures below.
            m.AddInstrument("SHFE", "cu", "2702", 5, null, false);
            // Three buy lots held from the previous day at 76000. RecomputePositions builds the
            // position from these initial fills before live fills arrive.
            m.AddInitFill(0, SpreadType.simple, FillDateType.previous, "SHFE", "cu", "2702", BuyOrSell.buy, 3, 76000, 76000, null, null, null, 0, 0, HedgeType.speculation);
            m.RecomputePositions();
            Fill(m, 1, null, "cu", "2702", BuyOrSell.buy, OpenOrClose.open, 2, 76100);
            m.LastPriceUpdated("SHFE", "cu", "2702", 76200);
            // The average buy price is (3 * 76000 + 2 * 76100) / 5 = 76040. Unrealised P&L at the
            // last price 76200 is (76200 - 76040) * 5 lots * 5 = 4000.
            Assert.Equal(new double[] { 5, 0, 76040, 0, 4000, 0 }, Consolidated(m, "cu", "2702"));
            Assert.Equal(new[] { 5, 0, 3, 0 }, Open(m, "cu", "2702"));

            Fill(m, 2, null, "cu", "2702", BuyOrSell.sell, OpenOrClose.closeToday, 1, 76300);   // today's lot: +1000
            Fill(m, 3, null, "cu", "2702", BuyOrSell.sell, OpenOrClose.close, 2, 76300);        // yesterday's lots: +3000
            int prevBuys, prevSells;
            m.GetPreviousBuysSells("SHFE", "cu", "2702", "Speculation", out prevBuys, out prevSells);
            // Only one of the three previous-day lots remains after the close of two.
            Assert.Equal(new[] { 1, 0 }, new[] { prevBuys, prevSells });
            // One lot is left at 76000 and one at 76100, averaging 76050. Unrealised P&L is (76200
            // - 76050) * 2 * 5 = 1500, and closed P&L is 1000 + 3000 = 4000.
            Assert.Equal(new double[] { 2, 0, 76050, 0, 1500, 4000 }, Consolidated(m, "cu", "2702"));
            m.UpdateMarginParams("SHFE", "cu", "2702", 0.1, 0.12);
            // Margin is lots * average price * multiplier * rate, with the first rate: 2 * 76050 *
            // 5 * 0.1 = 76050. The 0.12 rate plays no part here.
            Assert.Equal(2 * 76050 * 5 * 0.1, m.GetConsolidatedMargin("SHFE", "cu", "2702", "Speculation"), 6);

            // A working close order of one lot leaves the open counts at once: total buys drop
            // from 2 to 1 and previous-day buys from 1 to 0.
            m.OrderUpdated("O1", "SHFE", "cu", "2702", BuyOrSell.sell, new List<OpenOrClose> { OpenOrClose.close }, 1, HedgeType.speculation);
            Assert.Equal(new[] { 1, 0, 0, 0 }, Open(m, "cu", "2702"));
            Fill(m, 4, "O1", "cu", "2702", BuyOrSell.sell, OpenOrClose.close, 1, 76400);
            // O1's fill leaves the counts unchanged, because its lot was already held by the
            // working order. The close books (76400 - 76000) * 5 = 2000.
            Assert.Equal(new[] { 1, 0, 0, 0 }, Open(m, "cu", "2702"));

            // A close-today of 3 lots, with only one today lot left, closes that one lot for
            // (76400 - 76100) * 5 = 1500, and the position goes flat.
            Fill(m, 5, null, "cu", "2702", BuyOrSell.sell, OpenOrClose.closeToday, 3, 76400);
            Assert.Equal(new double[] { 0, 0, 0, 0, 0, 4000 + 2000 + 1500 }, Consolidated(m, "cu", "2702"));
            // A position that has gone flat is still listed among the active positions.
            Assert.Contains("SHFE\\cu\\2702", m.GetActivePositions());
        }

        // A close of more than the open lots of its own hedge type closes the other type's lots, which no longer count as open.
        [Fact]
        public void CloseBeyondItsHedgeTypeClosesTheOtherType()
        {
            var m = new CTPPositionManager();
            m.AddInstrument("DCE", "i", "2705", 100, null, false);
            m.FillReceived(1, null, SpreadType.simple, FillDateType.normal, "DCE", "i", "2705", BuyOrSell.buy, OpenOrClose.open, 1, 800, 800, null, null, null, false, HedgeType.speculation, true);
            m.FillReceived(2, null, SpreadType.simple, FillDateType.normal, "DCE", "i", "2705", BuyOrSell.buy, OpenOrClose.open, 2, 800, 800, null, null, null, false, HedgeType.hedge, true);
            m.FillReceived(3, null, SpreadType.simple, FillDateType.normal, "DCE", "i", "2705", BuyOrSell.sell, OpenOrClose.close, 3, 810, 810, null, null, null, false, HedgeType.speculation, true);
            int buys, sells, prevBuys, prevSells;
            m.GetTotalOpenPosition("DCE", "i", "2705", HedgeType.hedge, out buys, out sells, out prevBuys, out prevSells);
            // Speculation held 1 lot and hedge held 2. The speculation close of 3 takes its own
            // lot and both hedge lots, so the hedge type shows nothing open.
            Assert.Equal(new[] { 0, 0 }, new[] { buys, sells });
        }

        // A spread bought through its legs, then one leg closed: the spread is gone and the other leg stays as an outright.
        [Fact]
        public void SpreadOpenAndTheCloseOfOneLeg()
        {
            var m = new CTPPositionManager();
            m.AddInstrument("SHFE", "cu", "2702", 5, null, false);
            m.AddInstrument("SHFE", "cu", "2703", 5, null, false);
            // With leg ratios +1 and -1, buying the spread means buying the 2702 leg and selling
            // the 2703 leg.
            m.AddInstrument("SHFE", "SP cu", "2702&2703", 5, new Dictionary<string, int> { { "SHFE\\cu\\2702", 1 }, { "SHFE\\cu\\2703", -1 } }, false);
            Fill(m, 10, null, "cu", "2702", BuyOrSell.buy, OpenOrClose.open, 1, 76100, SpreadType.spread, "SP cu", "2702&2703");
            Fill(m, 11, null, "cu", "2703", BuyOrSell.sell, OpenOrClose.open, 1, 75900, SpreadType.spread, "SP cu", "2702&2703");
            // Two leg fills tagged with the spread's name make one bought spread, priced 76100 -
            // 75900 = 200.
            Assert.Equal(new double[] { 1, 0, 200, 0, 0, 0 }, Consolidated(m, "SP cu", "2702&2703"));
            Assert.Equal(new[] { 1, 0, 0, 0 }, Open(m, "SP cu", "2702&2703"));
            // The leg still shows in its own open lots, here as one sold 2703 lot.
            Assert.Equal(new[] { 0, 1, 0, 0 }, Open(m, "cu", "2703"));
            m.UpdateMarginParams("SHFE", "cu", "2702", 0.1, 0.1);
            m.UpdateMarginParams("SHFE", "cu", "2703", 0.1, 0.1);
            // The spread's margin equals that of the 2702 leg at 76100 alone: 76100 * 5 * 0.1 =
            // 38050.
            Assert.Equal(76100 * 5 * 0.1, m.GetConsolidatedMargin("SHFE", "SP cu", "2702&2703", "Speculation"), 6);

            // Closing the 2702 leg breaks the spread, which shows flat. The 2702 leg books (76200
            // - 76100) * 5 = 500 closed, and 2703 stays as a short outright at 75900.
            Fill(m, 12, null, "cu", "2702", BuyOrSell.sell, OpenOrClose.closeToday, 1, 76200);
            Assert.Equal(new double[] { 0, 0, 0, 0, 0, 0 }, Consolidated(m, "SP cu", "2702&2703"));
            Assert.Equal(new double[] { 0, 0, 0, 0, 0, 500 }, Consolidated(m, "cu", "2702"));
            Assert.Equal(new double[] { 0, 1, 0, 75900, 0, 0 }, Consolidated(m, "cu", "2703"));
        }
    }

    public class PositionDataTests
    {
        /// <summary>
        /// Position keys are exchange, contract and date joined by backslashes.
        /// </summary>
        const string Copper = "SHFE\\cu\\2702";

        /// <summary>
        /// Builds a close-today sell on Copper, so each such order draws on the long position's
        /// today lots.
        /// </summary>
        static pbOrderInfo Order(string id, OrderStates status, int lots, int filled)
        {
            return new pbOrderInfo { OrderID = id, Status = status, Lots = lots, AmountFilled = filled, OpenClose = OrderOpenOrClose.CloseToday,
                Side = OrderSides.Sell, HedgeFlag = PositionType.Speculate, ExchangeName = "SHFE", ContractName = "cu", ContractDate = "2702" };
        }

        // Closable lots of a long SHFE position (3 yesterday, 2 today) as close orders work and fill.
        [Fact]
        public void WorkingCloseOrdersAndFillsReduceTheClosableLots()
        {
            var data = new PositionData(null);
            // Lots 3 and 2 become the previous-day and today long lots, and all of them start
            // closable.
            PositionData.Position p = data.Update(Copper, OrderSides.Buy, PositionType.Speculate, 3, 2, 0, 0, 76000, 0, 0);
            Assert.Equal(new[] { 3, 2 }, new[] { p.ClosableCPosition, p.ClosableCTPosition });

            // A working close-today order of 1 lot holds one of the 2 today lots, and Update
            // returns true. The open order below returns false and holds nothing.
            Assert.True(data.Update(Order("O1", OrderStates.Working, 1, 0)));
            Assert.Equal(1, p.ClosableCTPosition);
            Assert.False(data.Update(new pbOrderInfo { OrderID = "O2", OpenClose = OrderOpenOrClose.Open, Status = OrderStates.Working, Lots = 1 }));

            var fill = new pbFillInfo { BrokerFillID = "F1", OpenClose = OrderOpenOrClose.CloseToday, Side = OrderSides.Sell, Lots = 1,
                HedgeFlag = PositionType.Speculate, ExchangeName = "SHFE", ContractName = "cu", ContractDate = "2702" };
            // The fill takes the second today lot, leaving 0. Passing the same BrokerFillID again
            // returns false and changes nothing.
            Assert.True(data.Update(fill));
            Assert.False(data.Update(fill));
            Assert.Equal(0, p.ClosableCTPosition);
            // Once O1 is filled, its hold is released: today's closable lots are 2 - 1 filled = 1,
            // and the previous-day lots stay at 3.
            Assert.True(data.Update(Order("O1", OrderStates.Filled, 1, 1)));
            Assert.Equal(new[] { 3, 1 }, new[] { p.ClosableCPosition, p.ClosableCTPosition });
            Assert.Same(p, data.GetPosition(Copper, OrderSides.Buy, PositionType.Speculate));

            // a close order cancelled after a part fill no longer holds its unfilled lots
            pbOrderInfo close = Order("O3", OrderStates.Working, 3, 0);
            close.OpenClose = OrderOpenOrClose.Close;
            // A close order of 3 lots holds all three previous-day lots, leaving none closable.
            Assert.True(data.Update(close));
            Assert.Equal(0, p.ClosableCPosition);
            close = close.GetCopy();
            close.Status = OrderStates.Cancelled;
            close.AmountFilled = 1;
            // The cancelled update reports 1 lot filled, but no fill was passed through
            // Update(pbFillInfo), so all 3 previous-day lots become closable again.
            Assert.True(data.Update(close));
            Assert.Equal(3, p.ClosableCPosition);

            // after a clear, a close order's next update counts its working lots in the new position
            Assert.True(data.Update(Order("O4", OrderStates.Working, 2, 0)));
            // Clear drops the positions. The next Update with lots builds a new Position, so p has
            // to be reassigned.
            data.Clear();
            p = data.Update(Copper, OrderSides.Buy, PositionType.Speculate, 3, 2, 0, 0, 76000, 0, 0);
            // O4 is 2 lots with 1 filled, so it holds only its 1 unfilled lot, leaving 2 today
            // lots - 1 = 1 closable.
            Assert.True(data.Update(Order("O4", OrderStates.Working, 2, 1)));
            Assert.Equal(1, p.ClosableCTPosition);
        }

        // The log tells an afternoon update of the solid position from a morning one.
        [Fact]
        public void SolidPositionTimeIsLoggedOnA24HourClock()
        {
            // A fresh directory per run, so Single finds only this test's log file.
            string logs = Path.Combine(Path.GetTempPath(), "lanverel-pos-" + Guid.NewGuid().ToString("N"));
            var log = new ModuleTextFileLog(logs, "Pos_", -1, true, "yyMMdd_HHmmssfff", 4000);
            PositionData.Position p = new PositionData(log).Update(Copper, OrderSides.Buy, PositionType.Speculate, 1, 0, 0, 0, 76000, 0, 0);
            // Setting the time is what writes the log line. 15:30 has to appear as 153000.000, a
            // 24-hour time down to milliseconds.
            p.LastUpdateTimeOfSolidPosition = new DateTime(2027, 1, 4, 15, 30, 0);
            log.Flush();
            Assert.Contains(" to 153000.000", ClientStartTests.ReadShared(Directory.GetFiles(logs).Single()));
        }

        [Fact]
        public void GetOCFollowsTheModeAndThePosition()
        {
            var data = new PositionData(null);
            // A long of 3 previous-day lots and 1 today lot. The sells below ask how to close it.
            data.Update(Copper, OrderSides.Buy, PositionType.Speculate, 3, 1, 0, 0, 76000, 0, 0);
            OrderOpenOrClose auto = OrderOpenOrClose.Auto;
            OrderSides sell = OrderSides.Sell;
            // In DISABLED mode the requested flag comes back unchanged, even for 9 lots against 4
            // held.
            Assert.Equal(OrderOpenOrClose.Close, data.GetOC(AutoOCMode.DISABLED, OrderOpenOrClose.Close, 9, Copper, PositionType.Speculate, sell, "a"));
            Assert.Equal(OrderOpenOrClose.Open, data.GetOC(AutoOCMode.MANUAL, OrderOpenOrClose.Open, 1, Copper, PositionType.Speculate, sell, "b"));
            // For Auto with the default order, 1 lot fits today's 1 lot, giving CloseToday. 2 lots
            // don't fit today but fit the 3 previous lots, giving Close. 4 lots fit neither,
            // giving Open.
            Assert.Equal(OrderOpenOrClose.CloseToday, data.GetOC(AutoOCMode.MANUAL, auto, 1, Copper, PositionType.Speculate, sell, "c"));
            Assert.Equal(OrderOpenOrClose.Close, data.GetOC(AutoOCMode.MANUAL, auto, 2, Copper, PositionType.Speculate, sell, "d"));
            Assert.Equal(OrderOpenOrClose.Open, data.GetOC(AutoOCMode.MANUAL, auto, 4, Copper, PositionType.Speculate, sell, "e"));
            // A buy against a long position has nothing to close, so it opens.
            Assert.Equal(OrderOpenOrClose.Open, data.GetOC(AutoOCMode.MANUAL, auto, 1, Copper, PositionType.Speculate, OrderSides.Buy, "f"));
            // A requested CloseToday of 2 lots exceeds the 1 today lot and is turned into Close.
            Assert.Equal(OrderOpenOrClose.Close, data.GetOC(AutoOCMode.MANUAL, OrderOpenOrClose.CloseToday, 2, Copper, PositionType.Speculate, sell, "g"));

            // an exchange's own priority: close-today, then open, then close
            var priority = new[] { OrderOpenOrClose.CloseToday, OrderOpenOrClose.Open, OrderOpenOrClose.Close };
            // With this priority, 1 lot still closes today, but 2 lots fall to Open before Close
            // is tried. An explicit Close of 3 stays Close.
            Assert.Equal(OrderOpenOrClose.CloseToday, data.GetOC(AutoOCMode.MANUAL, auto, 1, Copper, PositionType.Speculate, sell, "h", priority));
            Assert.Equal(OrderOpenOrClose.Open, data.GetOC(AutoOCMode.MANUAL, auto, 2, Copper, PositionType.Speculate, sell, "i", priority));
            Assert.Equal(OrderOpenOrClose.Close, data.GetOC(AutoOCMode.MANUAL, OrderOpenOrClose.Close, 3, Copper, PositionType.Speculate, sell, "j", priority));
            // With Close first, 2 lots go to the previous-day lots.
            Assert.Equal(OrderOpenOrClose.Close, data.GetOC(AutoOCMode.MANUAL, auto, 2, Copper, PositionType.Speculate, sell, "k",
                new[] { OrderOpenOrClose.Close, OrderOpenOrClose.CloseToday, OrderOpenOrClose.Open }));

            // opens on an exchange without close-today count as closable lots
            data.Update(new pbFillInfo { BrokerFillID = "D1", OpenClose = OrderOpenOrClose.Open, Side = OrderSides.Buy, Lots = 2,
                HedgeFlag = PositionType.Speculate, ExchangeName = "DCE", ContractName = "i", ContractDate = "2705" });
            // No lots were set for this key, so the open fill of 2 alone makes 2 closable lots,
            // and the auto sell of 2 gets Close rather than CloseToday.
            Assert.Equal(OrderOpenOrClose.Close, data.GetOC(AutoOCMode.MANUAL, auto, 2, "DCE\\i\\2705", PositionType.Speculate, sell, "l"));
        }
    }
}
