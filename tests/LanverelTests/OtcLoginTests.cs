/*
 * Tests the OTC client VirtualClient and the SslSocket TLS layer it uses. Logins go through
 * VirtualClient against the server on ports 9501 and 9502, except in the form test, which drives
 * B1_Login on its UI thread through Ui and watches its status text. SslSocketTests.Listen starts a
 * server-side SslSocket and queues each authenticated socket, so a test can act as the host and
 * send text in pieces it chooses. Both classes belong to the "OTC" collection, so xUnit never runs
 * them in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelvaRia.SSLNet;
using TradingPlatformCommons.Data;
using VirtualTradingClient;
using WlmTrader.Controls.Forms;
using Xunit;

namespace LanverelTests
{
    [Collection("OTC")]
    public class OtcLoginTests
    {
        [Fact]
        public void LoginDownloadsAccountsAndReferenceData()
        {
            // OtcFixture.Login returns a logged-in client; Logout in finally runs even when an
            // assert fails.
            VirtualClient client = OtcFixture.Login(new RecordingListener(), "trader1", "pass1");
            try
            {
                // Accounts, permissions, contracts, commodities, exchange rates and margins are
                // all read from the data downloaded at login.
                Assert.Equal(new[] { "T1-A", "T1-B" }, client.GetTraderAccounts());
                Assert.Equal(1, client.GetPermission("T1-A"));
                Assert.Equal("20270128", client.GetContract("SGX", "CN", "JAN27").ExpiryDate);
                Assert.NotNull(client.GetContract("SGX", "CN", "FEB27"));
                Assert.Equal("HKD", client.GetCommodity("HKEX", "HSI").Currency);
                Assert.Equal(0.128, client.GetExchangeRate("HKD"));
                Assert.Equal(1000, client.GetMarginPerLot("T1-A", "SGX", "CN"));
                Assert.True(client.GetIsEnabled("T1-B", "SGX", "FEF"));
                // The downloaded list holds exactly three contract names that start with SGX.
                Assert.Equal(3, client.GetContractList().Count(c => c.StartsWith("SGX")));
            }
            finally
            {
                client.Logout();
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var client = new VirtualClient(new RecordingListener());
            // Host and data ports are passed as strings.
            client.Connect("127.0.0.1", "9501", "127.0.0.1", "9502");
            try
            {
                // The last argument is the login timeout in milliseconds: 30 * 1000 is 30 seconds.
                ReturnedStatus status = client.Login("trader1", "wrong", "", 30 * 1000);
                Assert.False(status.IsSuccess);
                Assert.Equal(TradeAPIErrors.API_login_incorrect, status.Error);
                // A refused login leaves no accounts behind.
                Assert.Empty(client.GetTraderAccounts());
                // a password with the characters of XML reaches the server as typed
                Assert.Equal(TradeAPIErrors.API_login_incorrect, client.Login("trader1", "<pass1>&", "", 30 * 1000).Error);
            }
            finally
            {
                client.Logout();
            }
        }

        // A host that keeps the login waiting, splits a character between two reads, or whose download ends early:
        // the caller's login timeout holds, the text is read whole, and the short download connects to the host again.
        [Fact]
        public void SlowHostSplitTextAndShortDownload()
        {
            // host plays the login server on 9631, and data plays the download server on 9632.
            SslSocket host = new SslSocket(), data = new SslSocket();
            BlockingCollection<SslSocket> hosts = SslSocketTests.Listen(host, 9631), downloads = SslSocketTests.Listen(data, 9632);
            var listener = new RecordingListener();
            var client = new VirtualClient(listener);
            client.Connect("127.0.0.1", "9631", "127.0.0.1", "9632");
            try
            {
                SslSocket link;
                Assert.True(hosts.TryTake(out link, 15000));
                string message = "<?xml version='1.0' encoding='utf-8' ?><NetworkMsg><Content><ResponseCode>Server_custom_message</ResponseCode>"
                    + "<ResponseMessage>价格</ResponseMessage></Content></NetworkMsg>";
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                // The split lands one byte into the first multi-byte character: all bytes before
                // it plus one. Neither write holds that character whole, so the client must join
                // its reads before decoding.
                int split = Encoding.UTF8.GetByteCount(message.Substring(0, message.IndexOf('价'))) + 1;
                link.GetStream().SslWrite(bytes.Take(split).ToArray());
                Thread.Sleep(300);
                link.GetStream().SslWrite(bytes.Skip(split).ToArray());
                // The custom message reaches the listener with both characters whole.
                Assert.Equal("价格", RecordingListener.Next(listener.Messages, m => true));

                Stopwatch watch = Stopwatch.StartNew();
                // The host never answers, so the 2000 ms timeout ends the login. The 1.5 to 10
                // second range checks that the timeout was neither ignored nor cut short.
                Assert.Equal(TradeAPIErrors.API_host_connect_timeout, client.Login("trader1", "pass1", "", 2000).Error);
                Assert.InRange(watch.ElapsedMilliseconds, 1500, 10000);

                // A new host link is expected here before the next login.
                Assert.True(hosts.TryTake(out link, 15000));
                // Login blocks, so it runs on a background thread while the test reads the request
                // from the host link.
                new Thread(() => client.Login("trader1", "pass1", "", 30 * 1000)) { IsBackground = true }.Start();
                var read = new StringBuilder();
                byte[] buffer = new byte[4096];
                // Reads until the login request text has arrived, however many reads it takes.
                while (!read.ToString().Contains("Client_loggin"))
                {
                    read.Append(Encoding.UTF8.GetString(buffer, 0, link.GetStream().Read(buffer, 0, buffer.Length)));
                }
                link.GetStream().SslWrite(Encoding.UTF8.GetBytes("<?xml version='1.0' encoding='utf-8' ?><NetworkMsg><Content>"
                    + "<ResponseCode>Server_user_loggin_success</ResponseCode><ResponseMessage>SplitMonth=False</ResponseMessage></Content></NetworkMsg>"));
                SslSocket download;
                Assert.True(downloads.TryTake(out download, 15000));
                // The link closes right after this header, which ends the download early; the
                // client must then connect to the host again.
                byte[] sizes = BitConverter.GetBytes(100).Concat(BitConverter.GetBytes(0)).Concat(new byte[10]).ToArray();
                download.GetStream().SslWrite(sizes);
                download.Close();
                Assert.True(hosts.TryTake(out link, 15000));
            }
            finally
            {
                client.Logout();
                host.Stop();
                data.Stop();
            }
        }

        // The login form logs in an OTP user: OTPForm asks for the code; a wrong code is refused, the right one logs in.
        [Fact]
        public void LoginFormAsksForTheOtpCode()
        {
            // Ui.Show creates the form on its own UI thread, so every control access goes through
            // Invoke.
            B1_Login form = Ui.Show(() => new B1_Login(new Dictionary<string, string>()));
            try
            {
                // A wrong code gives a status that names the refusal and its error.
                ClickLoginAndEnterCode(form, "trader2", "pass2", "000000");
                Assert.Contains("refused, API_login_incorrect", WaitForStatus(form, "OTC: login refused"));

                ClickLoginAndEnterCode(form, "trader2", "pass2", "246810");
                Assert.Equal("OTC: logged in, accounts T2-A", WaitForStatus(form, "OTC: logged in"));
            }
            finally
            {
                // The form is closed on its own thread, as WinForms requires.
                form.Invoke((MethodInvoker)form.Close);
            }
        }

        /// <summary>
        /// Fills in user and password and clicks login on the UI thread, then waits for the OTPForm
        /// and submits code in it.
        /// </summary>
        static void ClickLoginAndEnterCode(B1_Login form, string user, string password, string code)
        {
            form.Invoke((MethodInvoker)(() =>
            {
                form.Controls["user"].Text = user;
                form.Controls["password"].Text = password;
                ((Button)form.Controls["login"]).PerformClick();
            }));
            // Application.OpenForms is read on the UI thread; polling continues until an OTPForm
            // is open.
            OTPForm otp = ClientStartTests.WaitFor(() => Ui.Invoke(form, () => Application.OpenForms.OfType<OTPForm>().FirstOrDefault()));
            form.Invoke((MethodInvoker)(() =>
            {
                otp.Controls["code"].Text = code;
                ((Button)otp.Controls["ok"]).PerformClick();
            }));
        }

        /// <summary>
        /// Polls the status label until its text starts with start, then returns the full text.
        /// </summary>
        static string WaitForStatus(B1_Login form, string start)
        {
            return ClientStartTests.WaitFor(() =>
            {
                string text = Ui.Invoke(form, () => form.Controls["status"].Text);
                return text.StartsWith(start) ? text : null;
            }, 40);
        }
    }
}

namespace LanverelTests
{
    [Collection("OTC")]
    public class SslSocketTests
    {
        /// <summary>
        /// The certificate and key files are read from the test output folder.
        /// </summary>
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly X509Certificate Certificate = new X509Certificate(Path.Combine(Dir, "Lanverel.cer"));

        // The project's TLS server side on a port, handing on each authenticated socket.
        internal static BlockingCollection<SslSocket> Listen(SslSocket server, int port)
        {
            // Start must succeed before accepting; the server name and pfx file give the server
            // its identity.
            Assert.True(server.Start(IPAddress.Loopback, port, "SelvaRiaServer", Path.Combine(Dir, "SelvaRiaServer.pfx")));
            var accepted = new BlockingCollection<SslSocket>();
            AsyncCallback accept = null;
            // accept is declared first so the lambda can pass itself to the next BeginAccept,
            // which keeps one accept pending at all times.
            accept = ar =>
            {
                try
                {
                    SslSocket socket = server.EndAccept(ar);
                    server.BeginAccept(accept, null);
                    // A socket is queued only once its server-side authentication completes.
                    socket.BeginAuthenticateAsServer(x => accepted.Add(socket));
                }
                catch (ObjectDisposedException) { }
            };
            server.BeginAccept(accept, null);
            return accepted;
        }

        // The project's own TLS sides, as the OTC server and VirtualClient join them: text in two TLS records, a link
        // that breaks mid-message or under a write, and the same socket connecting again to a port where nothing listens.
        [Fact]
        public void SslTextAndBrokenLinks()
        {
            var server = new SslSocket();
            BlockingCollection<SslSocket> accepted = Listen(server, 9621);
            Func<SslSocket> connect = () =>
            {
                var socket = new SslSocket();
                socket.Connect("127.0.0.1", 9621, "SelvaRiaServer", Certificate);
                return socket;
            };

            SslSocket client = connect();
            SslSocket peer;
            Assert.True(accepted.TryTake(out peer, 10000));
            byte[] text = Encoding.UTF8.GetBytes("价格<EOF>");
            // The first byte is only part of the first character, so the reader must wait for the
            // second record before it decodes.
            peer.GetStream().SslWrite(text.Take(1).ToArray());
            Thread.Sleep(200);
            peer.GetStream().SslWrite(text.Skip(1).ToArray());
            Assert.Equal("价格<EOF>", client.GetStream().SslRead());

            peer.GetStream().SslWrite(Encoding.UTF8.GetBytes("part"));
            Thread.Sleep(200);
            // Linger zero makes Close reset the link, so the client's read of the unfinished
            // message throws.
            peer.Client.LingerState = new LingerOption(true, 0);
            peer.Client.Close();
            Assert.ThrowsAny<Exception>(() => client.GetStream().SslRead());

            SslSocket second = connect();
            Assert.True(accepted.TryTake(out peer, 10000));
            // The peer closes after the handshake. Writes may fill the buffer until the reset
            // comes back, so ten tries are allowed.
            peer.Close();
            Assert.ThrowsAny<Exception>(() =>
            {
                for (int i = 0; i < 10; i++)
                {
                    second.GetStream().SslWrite(text);
                    Thread.Sleep(100);
                }
            });

            server.Stop();
            // After Stop nothing listens on 9621, so connecting the used socket again throws
            // SocketException.
            Assert.Throws<SocketException>(() => second.Connect("127.0.0.1", 9621, "SelvaRiaServer", Certificate));
        }

        // Through a proxy: the tunnel is asked for with CRLF lines and a Host header; a refused tunnel ends the link
        // without a handshake. A handshake that outlasts the timeout is given up and its link closed.
        [Fact]
        public void RefusedTunnelsAndLateHandshakesCloseTheLink()
        {
            var proxy = new TcpListener(IPAddress.Loopback, 9623);
            proxy.Start();
            Task<TcpClient> tunnel = proxy.AcceptTcpClientAsync();
            // With proxy settings, Connect asks the proxy on 9623 for a tunnel before the TLS
            // handshake.
            var client = new SslSocket { ProxyIP = "127.0.0.1", ProxyPort = 9623 };
            Task connect = Task.Run(() => client.Connect("127.0.0.1", 9621, "SelvaRiaServer", Certificate));
            NetworkStream stream = tunnel.Result.GetStream();
            stream.ReadTimeout = 5000;
            var request = new StringBuilder();
            // Reads byte by byte until the blank line that ends the request headers.
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                request.Append((char)stream.ReadByte());
            }
            Assert.Equal("CONNECT 127.0.0.1:9621 HTTP/1.1\r\nHost: 127.0.0.1:9621\r\n\r\n", request.ToString());
            byte[] refusal = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\n\r\n");
            stream.Write(refusal, 0, refusal.Length);
            // After the 403 the client closes without sending a handshake; ReadByte returns -1 at
            // end of stream.
            Assert.Equal(-1, stream.ReadByte());
            // Connect fails with a SocketException, which Wait wraps in an AggregateException.
            Assert.IsType<SocketException>(Assert.ThrowsAny<AggregateException>(() => connect.Wait()).InnerException);

            Task<TcpClient> silent = proxy.AcceptTcpClientAsync();
            int timeout = SslSocket.AuthTimeout;
            // AuthTimeout is static and shared, so it is restored in finally before other tests
            // run.
            SslSocket.AuthTimeout = 1000;
            try
            {
                // Connecting straight to the proxy port sends the TLS hello to a peer that never
                // answers, so the one-second handshake timeout throws SocketException.
                Assert.Throws<SocketException>(() => new SslSocket().Connect("127.0.0.1", 9623, "SelvaRiaServer", Certificate));
            }
            finally
            {
                SslSocket.AuthTimeout = timeout;
            }
            stream = silent.Result.GetStream();
            stream.ReadTimeout = 5000;
            while (stream.ReadByte() >= 0) { }     // the client's hello, then the end of the link
            proxy.Stop();
        }
    }
}
