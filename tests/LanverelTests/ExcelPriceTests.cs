/*
 * Every test body is queued to one STA thread that pumps Windows messages between work items.
 * OnExecuteThread-style, OnExcelThread blocks the xUnit thread until the body ends and rethrows
 * its exception there. Inside a body, Pump keeps calling Application.DoEvents while it polls, so
 * the add-in's timers still fire. Order and fill callbacks are managed delegates whose native
 * addresses are passed to the add-in as numbers. Each callback appends one text line to a shared
 * queue, and Callback searches that queue by prefix.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ExcelDna.Integration.Rtd;
using ExcelPriceRTD;
using Xunit;

namespace LanverelTests
{
    // The add-in as Excel runs it: every call on one thread whose message loop runs the add-in's WinForms timers.
    [Collection("Gateway")]
    public class ExcelPriceTests
    {
        /// <summary>
        /// Work items for the Excel thread, taken and run one at a time in the order they were
        /// added.
        /// </summary>
        static readonly BlockingCollection<Action> s_work = new BlockingCollection<Action>();
        /// <summary>
        /// Created by the first OnExcelThread call and kept in a static field, so every test in the
        /// class reuses it; as a background thread it does not hold the process open.
        /// </summary>
        static Thread s_excelThread;
        /// <summary>
        /// Holds every line any callback recorded during the run; lines are never removed.
        /// </summary>
        static readonly ConcurrentQueue<string> s_callbacks = new ConcurrentQueue<string>();
        /// <summary>
        /// Long-syntax order callback: it gets every order field as a separate argument and records
        /// a space-joined subset, e.g. "order Working XT-1 8002 Buy 1 1 0 1 Hedge" for status,
        /// client order id, account, side, lots, price1, filled lots, current lots and hedge.
        /// </summary>
        static readonly CallBackOrderUpdate s_orderLong = (status, orderID, account, clientOrderID, exchange, contract, date, side, type, lots, price1, price2,
            fillLots, fillAveragePrice, currentLots, openClose, hedge) => Record("order " + string.Join(" ", status, clientOrderID, account, side, lots, price1, fillLots, currentLots, hedge));
        /// <summary>
        /// Long-syntax fill callback, recording client order id, account, contract, side, lots and
        /// open/close.
        /// </summary>
        static readonly CallBackFillUpdate s_fillLong = (fillID, orderID, clientOrderID, account, exchange, contract, date, side, lots, price, time, openClose, hedge) =>
            Record("fill " + string.Join(" ", clientOrderID, account, contract, side, lots, openClose));
        /// <summary>
        /// Short-syntax callbacks get one string whose fields are separated by the \x1f unit
        /// separator; swapping it for | keeps the asserted lines readable.
        /// </summary>
        static readonly CallBackShortSyntax s_orderShort = text => Record("short order " + text.Replace('\x1f', '|'));
        static readonly CallBackShortSyntax s_fillShort = text => Record("short fill " + text.Replace('\x1f', '|'));

        /// <summary>
        /// Always returns true, the value each callback delegate hands back to the add-in.
        /// </summary>
        static bool Record(string line)
        {
            s_callbacks.Enqueue(line);
            return true;
        }

        /// <summary>
        /// Runs action on the Excel thread and waits for it, starting that thread on the first
        /// call.
        /// </summary>
        static void OnExcelThread(Action action)
        {
            if (s_excelThread == null)
            {
                s_excelThread = new Thread(() =>
                {
                    while (true)
                    {
                        Action next;
                        // DoEvents on every turn lets timers and other window messages run between
                        // work items. TryTake's 20 ms wait keeps the loop pumping when nothing is
                        // queued.
                        Application.DoEvents();     // a message loop runs before the first call, as in Excel
                        if (s_work.TryTake(out next, 20)) next();
                    }
                }) { IsBackground = true };
                // The apartment is set before Start, since SetApartmentState only works on an
                // unstarted thread.
                s_excelThread.SetApartmentState(ApartmentState.STA);
                s_excelThread.Start();
            }
            // The exception is caught inside the work item, because an exception escaping the loop
            // would be unhandled on the Excel thread.
            Exception failure = null;
            var done = new ManualResetEvent(false);
            s_work.Add(() =>
            {
                try { action(); } catch (Exception ex) { failure = ex; }
                done.Set();
            });
            // Two minutes bounds a whole test body, so a hung body fails this assert instead of
            // blocking the run.
            Assert.True(done.WaitOne(120000));
            // The original exception and its stack are kept as InnerException.
            if (failure != null) throw new Exception("on the Excel thread", failure);
        }

        /// <summary>
        /// Runs on the Excel thread itself, so it pumps messages while it waits; sleeping without
        /// DoEvents would stop the timers that produce the values. It returns the first non-null
        /// result of until, or fails after 15 seconds. Callers that only wait for a condition
        /// return "" for true and null for false.
        /// </summary>
        static T Pump<T>(Func<T> until) where T : class
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            T value;
            while ((value = until()) == null && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.NotNull(value);
            return value;
        }

        /// <summary>
        /// Returns the earliest recorded line that starts with start. Because lines are never
        /// removed, a prefix that already matched an earlier line matches again at once, so tests
        /// put order ids in the prefix.
        /// </summary>
        static string Callback(string start)
        {
            return Pump(() => s_callbacks.FirstOrDefault(c => c.StartsWith(start)));
        }

        /// <summary>
        /// The callback setters take the address as a double, the number type a worksheet cell
        /// holds. The pointer goes through Int64 on the way. The static fields keep each delegate
        /// alive, which the native pointer alone does not do.
        /// </summary>
        static object Address(Delegate function)
        {
            return (double)Marshal.GetFunctionPointerForDelegate(function).ToInt64();
        }

        [Fact]
        public void CellsShowTheChangingPrices()
        {
            OnExcelThread(() =>
            {
                // An unknown field name, here "ask", returns this error text instead of a value.
                Assert.Equal("Order(last parameter) is not right!", ExcelFunctionWrapper.lanverel("DCE", "i", "2705", "ask"));
                // cells refreshed together show a one-tick spread
                Func<string, object> cell = field => ExcelFunctionWrapper.lanverel("DCE", "i", "2705", field);
                // Polls until bid and offer are both decimals and the reads are exactly 0.5 apart.
                // Each call to cell reads the current value again, so the bid returned is a fresh
                // read.
                object bid = Pump(() => cell("bid") is decimal && cell("offer") is decimal && (decimal)cell("offer") - (decimal)cell("bid") == 0.5m ? cell("bid") : null);
                // The asserts compare boxed values, so the type must match as well as the value:
                // volumes are uint, and settlement is decimal 780.
                Assert.Equal(10u, ExcelFunctionWrapper.lanverel("DCE", "i", "2705", "bidvol"));
                Assert.Equal(12u, ExcelFunctionWrapper.lanverel("DCE", "i", "2705", "offervol"));
                Assert.Equal(780m, ExcelFunctionWrapper.lanverel("DCE", "i", "2705", "stl"));
                Assert.IsType<decimal>(ExcelFunctionWrapper.lanverel("DCE", "i", "2705", "last"));
                Assert.IsType<uint>(ExcelFunctionWrapper.lanverel("DCE", "i", "2705", "lastvol"));
                // Waits until the traded total is above zero; the cast also fails if total is not
                // a uint.
                Pump(() => (uint)ExcelFunctionWrapper.lanverel("DCE", "i", "2705", "total") > 0 ? "" : null);
                // Waits until the bid differs from the one read above, which shows that prices
                // keep moving.
                Pump(() => cell("bid").Equals(bid) ? null : "");
            });
        }

        /// <summary>
        /// Ignores update notices; the test gets values by calling RefreshData itself.
        /// </summary>
        class NoUpdates : IRTDUpdateEvent
        {
            public void UpdateNotify() { }
        }

        // Excel ends the RTD server and starts it again: the new server's cells show prices too.
        [Fact]
        public void RestartedRtdServerShowsPrices()
        {
            OnExcelThread(() =>
            {
                // A first server is started and terminated before the second starts, as Excel does
                // when it restarts its RTD server.
                var first = new StaticRtd();
                first.ServerStart(new NoUpdates());
                first.ServerTerminate();
                var second = new StaticRtd();
                second.ServerStart(new NoUpdates());
                Array topic = new[] { "SHFE", "rb", "2705", "offer" };
                bool newValues = true;
                // Topic 9001 names exchange, product, contract and field; RefreshData reports
                // values under this id.
                second.ConnectData(9001, ref topic, ref newValues);
                Pump(() =>
                {
                    int count = 0;
                    // RefreshData returns a two-row array with count columns: row 0 holds topic
                    // ids and row 1 their values. Polling ends once 9001 has a decimal value.
                    Array results = second.RefreshData(ref count);
                    return Enumerable.Range(0, count).Any(i => Equals(results.GetValue(0, i), 9001) && results.GetValue(1, i) is decimal) ? "" : null;
                });
                second.ServerTerminate();
            });
        }

        [Fact]
        public void OrderFunctionsAndTheirCallbacksInLongAndShortSyntax()
        {
            OnExcelThread(() =>
            {
                // An api id that no ConnectMT returned is refused with this text, and callbacks
                // cannot be set for it.
                Assert.Equal("apiId error", ExcelFunctionWrapper.AddOrder("nope", "8002", "SHFE", "cu", "2702", "Limit", "B", 1, "1", "", "Open", "S"));
                Assert.False(ExcelFunctionWrapper.SetOrderCallBack("nope", Address(s_orderLong), ""));
                // ConnectMT returns the api id that every later call names; the first order sent
                // through it gets client order id "XT-1".
                string api = ExcelFunctionWrapper.ConnectMT("XT", 1);
                // Each of these four calls differs from a valid order in one argument only: side,
                // order type, open/close or position type. Each is refused with its own message.
                Assert.Equal("OrderSides argument is wrong", ExcelFunctionWrapper.AddOrder(api, "8002", "SHFE", "cu", "2702", "Limit", "X", 1, "1", "", "Open", "S"));
                Assert.Equal("OrderType argument is wrong", ExcelFunctionWrapper.AddOrder(api, "8002", "SHFE", "cu", "2702", "FOK", "B", 1, "1", "", "Open", "S"));
                Assert.Equal("OpenClose argument input wrong", ExcelFunctionWrapper.AddOrder(api, "8002", "SHFE", "cu", "2702", "Limit", "B", 1, "1", "", "O", "S"));
                Assert.Equal("PositionType argument is wrong", ExcelFunctionWrapper.AddOrder(api, "8002", "SHFE", "cu", "2702", "Limit", "B", 1, "1", "", "Open", "X"));

                // An empty or null field list selects the long-syntax callbacks, which receive
                // each field as a separate argument.
                Assert.True(ExcelFunctionWrapper.SetOrderCallBack(api, Address(s_orderLong), ""));
                Assert.True(ExcelFunctionWrapper.SetFillCallBack(api, Address(s_fillLong), null));
                string id = ExcelFunctionWrapper.AddOrder(api, "8002", "SHFE", "cu", "2702", "Limit", "B", 1, "1", "", "Open", "H");
                Assert.Equal("XT-1", id);
                // The Working update shows 0 filled and 1 current lot, and position type H is
                // reported as Hedge.
                Assert.Equal("order Working XT-1 8002 Buy 1 1 0 1 Hedge", Callback("order Working XT-1"));
                // an order update without a server order id (an unknown order) does not stop the updates
                Assert.Equal("Sent", ExcelFunctionWrapper.CancelOrder(api, "unknown"));
                Callback("order Rejected unknown");
                // Amending to 2 lots at 999999 fills the order in full: 2 filled, 0 current.
                Assert.Equal("Sent", ExcelFunctionWrapper.AmendOrder(api, id, 2, "999999", ""));
                Assert.StartsWith("order Filled XT-1 8002 Buy 2 999999 2 0", Callback("order Filled XT-1"));
                Assert.Equal("fill XT-1 8002 cu Buy 2 Open", Callback("fill XT-1"));

                // A field list selects short syntax: the callback gets only the named fields, in
                // list order, joined into one string. Names match in any case, with or without
                // spaces after commas.
                Assert.True(ExcelFunctionWrapper.SetOrderCallBack(api, Address(s_orderShort), "Status, ClientOrderID, lots, filled"));
                Assert.True(ExcelFunctionWrapper.SetFillCallBack(api, Address(s_fillShort), "clientorderid,side,lots"));
                // A market sell that closes 1 lot fills at once, so the wait is for Filled rather
                // than Working.
                id = ExcelFunctionWrapper.AddOrder(api, "8002", "SHFE", "cu", "2702", "Market", "S", 1, "", "", "Close", "H");
                Assert.Equal("short order Filled|" + id + "|1|1", Callback("short order Filled|" + id));
                Assert.Equal("short fill " + id + "|Sell|1", Callback("short fill " + id));
                // A limit sell at 999999 stays Working until it is cancelled.
                id = ExcelFunctionWrapper.AddOrder(api, "8002", "SHFE", "cu", "2702", "Limit", "S", 1, "999999", "", "Open", "S");
                Callback("short order Working|" + id);
                Assert.Equal("Sent", ExcelFunctionWrapper.CancelOrder(api, id));
                Callback("short order Cancelled|" + id);
                // After Disconnect the api id is refused again.
                ExcelFunctionWrapper.Disconnect(api);
                Assert.Equal("apiId error", ExcelFunctionWrapper.AddOrder(api, "8002", "SHFE", "cu", "2702", "Limit", "B", 1, "1", "", "Open", "S"));
            });
        }
    }
}
