using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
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
            VirtualClient client = OtcFixture.Login(new RecordingListener(), "trader1", "pass1");
            try
            {
                Assert.Equal(new[] { "T1-A", "T1-B" }, client.GetTraderAccounts());
                Assert.Equal(1, client.GetPermission("T1-A"));
                Assert.Equal("20270128", client.GetContract("SGX", "CN", "JAN27").ExpiryDate);
                Assert.NotNull(client.GetContract("SGX", "CN", "FEB27"));
                Assert.Equal("HKD", client.GetCommodity("HKEX", "HSI").Currency);
                Assert.Equal(0.128, client.GetExchangeRate("HKD"));
                Assert.Equal(1000, client.GetMarginPerLot("T1-A", "SGX", "CN"));
                Assert.True(client.GetIsEnabled("T1-B", "SGX", "FEF"));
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
            client.Connect("127.0.0.1", "9501", "127.0.0.1", "9502");
            try
            {
                ReturnedStatus status = client.Login("trader1", "wrong", "", 30 * 1000);
                Assert.False(status.IsSuccess);
                Assert.Equal(TradeAPIErrors.API_login_incorrect, status.Error);
                Assert.Empty(client.GetTraderAccounts());
                // a password with the characters of XML reaches the server as typed
                Assert.Equal(TradeAPIErrors.API_login_incorrect, client.Login("trader1", "<pass1>&", "", 30 * 1000).Error);
            }
            finally
            {
                client.Logout();
            }
        }

        // The login form logs in an OTP user: OTPForm asks for the code; a wrong code is refused, the right one logs in.
        [Fact]
        public void LoginFormAsksForTheOtpCode()
        {
            B1_Login form = Ui.Show(() => new B1_Login(new Dictionary<string, string>()));
            try
            {
                ClickLoginAndEnterCode(form, "trader2", "pass2", "000000");
                Assert.Contains("refused, API_login_incorrect", WaitForStatus(form, "OTC: login refused"));

                ClickLoginAndEnterCode(form, "trader2", "pass2", "246810");
                Assert.Equal("OTC: logged in, accounts T2-A", WaitForStatus(form, "OTC: logged in"));
            }
            finally
            {
                form.Invoke((MethodInvoker)form.Close);
            }
        }

        static void ClickLoginAndEnterCode(B1_Login form, string user, string password, string code)
        {
            form.Invoke((MethodInvoker)(() =>
            {
                form.Controls["user"].Text = user;
                form.Controls["password"].Text = password;
                ((Button)form.Controls["login"]).PerformClick();
            }));
            OTPForm otp = ClientStartTests.WaitFor(() => Ui.Invoke(form, () => Application.OpenForms.OfType<OTPForm>().FirstOrDefault()));
            form.Invoke((MethodInvoker)(() =>
            {
                otp.Controls["code"].Text = code;
                ((Button)otp.Controls["ok"]).PerformClick();
            }));
        }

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
    public class SslSocketTests
    {
        // The project's own TLS sides, as the OTC server and VirtualClient join them: text in two TLS records, a link
        // that breaks mid-message or under a write, and the same socket connecting again to a port where nothing listens.
        [Fact]
        public void SslTextAndBrokenLinks()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var server = new SslSocket();
            Assert.True(server.Start(IPAddress.Loopback, 9621, "SelvaRiaServer", Path.Combine(dir, "SelvaRiaServer.pfx")));
            var accepted = new BlockingCollection<SslSocket>();
            AsyncCallback accept = null;
            accept = ar =>
            {
                try
                {
                    SslSocket socket = server.EndAccept(ar);
                    server.BeginAccept(accept, null);
                    socket.BeginAuthenticateAsServer(x => accepted.Add(socket));
                }
                catch (ObjectDisposedException) { }
            };
            server.BeginAccept(accept, null);
            var certificate = new X509Certificate(Path.Combine(dir, "Lanverel.cer"));
            Func<SslSocket> connect = () =>
            {
                var socket = new SslSocket();
                socket.Connect("127.0.0.1", 9621, "SelvaRiaServer", certificate);
                return socket;
            };

            SslSocket client = connect();
            SslSocket peer;
            Assert.True(accepted.TryTake(out peer, 10000));
            byte[] text = Encoding.UTF8.GetBytes("价格<EOF>");
            peer.GetStream().SslWrite(text.Take(1).ToArray());
            Thread.Sleep(200);
            peer.GetStream().SslWrite(text.Skip(1).ToArray());
            Assert.Equal("价格<EOF>", client.GetStream().SslRead());

            peer.GetStream().SslWrite(Encoding.UTF8.GetBytes("part"));
            Thread.Sleep(200);
            peer.Client.LingerState = new LingerOption(true, 0);
            peer.Client.Close();
            Assert.ThrowsAny<Exception>(() => client.GetStream().SslRead());

            SslSocket second = connect();
            Assert.True(accepted.TryTake(out peer, 10000));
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
            Assert.Throws<SocketException>(() => second.Connect("127.0.0.1", 9621, "SelvaRiaServer", certificate));
        }
    }
}
