/*
 * Starts one OTC server on loopback ports 9501 and 9502, shares it with every test class in the
 * "OTC" collection, logs clients into it and records what they receive. RecordingListener turns
 * each client callback into an entry in a blocking queue, so the test thread can wait with Next
 * for one particular update. Ui hosts a form on its own STA thread for tests that drive the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Lanverel.API.ProtoBufNet;
using VirtualTradingClient;
using Xunit;

namespace LanverelTests
{
    // The OTC server stand-in on 127.0.0.1:9501/9502 (the client's default settings), shared by the tests that need it.
    public class OtcFixture : IDisposable
    {
        public readonly OtcServer.OtcServer Server;

        public OtcFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Both files are read from the test output directory, so they have to sit next to the
            // test assembly.
            Server = new OtcServer.OtcServer(Path.Combine(dir, "otc-data.xml"), Path.Combine(dir, "SelvaRiaServer.pfx"));
            // If Start reports failure, the fixture constructor fails, and every test in the
            // collection fails before it runs.
            Assert.True(Server.Start(IPAddress.Loopback, 9501, 9502, 300));
        }

        public void Dispose()
        {
            Server.Stop();
        }

        /// <summary>
        /// Connects to the fixture's two ports and logs in with a 30 second timeout. A refused
        /// login fails the calling test at once, so callers only ever get a logged-in client, which
        /// they log out in a finally block.
        /// </summary>
        public static VirtualClient Login(RecordingListener listener, string user, string password)
        {
            var client = new VirtualClient(listener);
            client.Connect("127.0.0.1", "9501", "127.0.0.1", "9502");
            Assert.True(client.Login(user, password, "", 30 * 1000).IsSuccess);
            return client;
        }
    }

    /// <summary>
    /// xUnit creates one OtcFixture for all classes in the "OTC" collection and runs their tests
    /// one after another. Those tests therefore share the server's state, such as orders and
    /// positions left by earlier tests.
    /// </summary>
    [CollectionDefinition("OTC")]
    public class OtcCollection : ICollectionFixture<OtcFixture>
    {
    }

    public class RecordingListener : VirtualClientListenerBase
    {
        /// <summary>
        /// Callbacks add to these queues on whatever thread the client raises them. The test thread
        /// takes from them, blocking until an item arrives or a timeout passes.
        /// </summary>
        public readonly BlockingCollection<pbPriceInfo> Prices = new BlockingCollection<pbPriceInfo>();
        public readonly BlockingCollection<pbOrderInfo> Orders = new BlockingCollection<pbOrderInfo>();
        public readonly BlockingCollection<pbFillInfo> Fills = new BlockingCollection<pbFillInfo>();
        public readonly BlockingCollection<List<string>> Accounts = new BlockingCollection<List<string>>();
        public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();

        public void OnPriceUpdated(pbPriceInfo priceUpdate) { Prices.Add(priceUpdate); }
        /// <summary>
        /// Order updates are stored as GetCopy results, while prices and fills keep the object
        /// passed in. The price test relies on that when it checks that GetPrice returns the same
        /// instance.
        /// </summary>
        public void OnOrderUpdated(pbOrderInfo orderUpdate, string prevOrderID) { Orders.Add(orderUpdate.GetCopy()); }
        public void OnFillUpdated(pbFillInfo fillUpdate, pbOrderInfo order) { Fills.Add(fillUpdate); }
        public void OnTraderAccountsUpdated(List<string> accounts) { Accounts.Add(accounts); }
        public void OnNetworkStatusChanged(bool isTradeConnected, bool isPriceConnected) { }
        public void AsyncMessageBox(string caption, string text) { Messages.Add(text); }
        public void OnForceLogout() { }

        public pbOrderInfo NextOrder(Func<pbOrderInfo, bool> match)
        {
            return Next(Orders, match);
        }

        // The next update that matches, skipping the others.
        public static T Next<T>(BlockingCollection<T> updates, Func<T, bool> match)
        {
            T update;
            // The 15 second limit restarts with every update taken, so a steady stream of
            // non-matching updates can keep the wait going. Skipped updates are removed from the
            // queue and can't be matched by a later call.
            while (updates.TryTake(out update, 15000))
            {
                if (match(update)) return update;
            }
            throw new TimeoutException("no matching update");
        }
    }

    // Runs a form's message loop on a thread of its own, as the program's UI thread.
    public static class Ui
    {
        /// <summary>
        /// Creates the form on a new STA thread, which Windows Forms requires, and runs its message
        /// loop there. The thread is a background thread, so a form left open doesn't keep the test
        /// process alive. The caller gets the form only after its Shown event fires, within 20
        /// seconds.
        /// </summary>
        public static T Show<T>(Func<T> create) where T : Form
        {
            T form = null;
            var shown = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // The form is assigned on the UI thread. The caller reads it only after Shown has
                // set the event.
                form = create();
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.WaitOne(20000));
            return form;
        }

        /// <summary>
        /// Runs get on the control's UI thread through Control.Invoke, blocks until it returns, and
        /// casts the boxed result back to T.
        /// </summary>
        public static T Invoke<T>(Control control, Func<T> get)
        {
            return (T)control.Invoke(get);
        }
    }
}
