using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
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
