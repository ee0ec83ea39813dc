using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using LanverelClient_CN;
using LanverelClient_CN.Properties;
using TradingPlatformCommons;
using TradingPlatformCommons.Data;
using VirtualTradingClient;

namespace WlmTrader.Controls.Forms
{
    /// <summary>
    /// The login form: logs in to the OTC server with the typed user and password, or at start with the
    /// OTCLogin/OTCPass that Program read when doOTCLogin is 1.
    /// </summary>
    public class B1_Login : Form
    {
        private readonly Dictionary<string, string> m_loginInfo;
        private readonly TextBox m_user = new TextBox { Name = "user", Left = 90, Top = 15, Width = 180 };
        private readonly TextBox m_password = new TextBox { Name = "password", Left = 90, Top = 45, Width = 180, UseSystemPasswordChar = true };
        private readonly Button m_login = new Button { Name = "login", Left = 90, Top = 80, Width = 90, Text = "Login" };
        private readonly Label m_status = new Label { Name = "status", Left = 15, Top = 115, Width = 380, Height = 90 };
        private VirtualClient m_otcClient;

        public B1_Login(Dictionary<string, string> loginInfo)
        {
            m_loginInfo = loginInfo;
            Text = "Lanverel Login";
            ClientSize = new Size(410, 215);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Left = 15, Top = 18, Width = 70, Text = "User" });
            Controls.Add(new Label { Left = 15, Top = 48, Width = 70, Text = "Password" });
            Controls.AddRange(new Control[] { m_user, m_password, m_login, m_status });
            AcceptButton = m_login;

            m_login.Click += (sender, e) => OTCLogin(m_user.Text, m_password.Text);
            Shown += (sender, e) =>
            {
                string doOTCLogin;
                // Auto-login happens only when doOTCLogin is exactly "1". A missing key leaves the
                // form waiting for a click on Login.
                if (m_loginInfo.TryGetValue("doOTCLogin", out doOTCLogin) && doOTCLogin == "1")
                {
                    string user, password;
                    // A missing OTCLogin or OTCPass leaves null here. Because the values are
                    // passed on through the text boxes, a null becomes an empty string before
                    // OTCLogin sees it.
                    m_loginInfo.TryGetValue("OTCLogin", out user);
                    m_loginInfo.TryGetValue("OTCPass", out password);
                    m_user.Text = user;
                    m_password.Text = password;
                    OTCLogin(m_user.Text, m_password.Text);
                }
            };
        }

        // VirtualClient.Login waits for the server (and for OTPForm on this form's thread), so it runs on its own thread.
        private void OTCLogin(string user, string password)
        {
            // The button stays disabled while a login thread runs, so a second click cannot start
            // a second login on the same client.
            m_login.Enabled = false;
            m_status.Text = "OTC: logging in " + user + " ...";
            // As a background thread, a login that is still waiting does not keep the process
            // alive after the forms are closed.
            new Thread(() =>
            {
                // The client is created once, on the first attempt, and reused when a refused
                // login is retried.
                if (m_otcClient == null)
                {
                    m_otcClient = new VirtualClient(new OTCListener(this, m_status));
                }
                Settings settings = Settings.Default;
                m_otcClient.Connect(settings.OTCHostIP, settings.OTCHostPort, settings.OTCPriceIP, settings.OTCPricePort);
                ReturnedStatus status = m_otcClient.Login(user, password, "", 30 * 1000);
                string text = status.IsSuccess
                    ? "OTC: logged in, accounts " + string.Join(", ", m_otcClient.GetTraderAccounts())
                    : "OTC: login refused, " + status.Error + (string.IsNullOrEmpty(status.Message) ? "" : " (" + status.Message + ")");
                LanverelUtility.Log(text, LogLevel.INFO);
                try
                {
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        m_status.Text = text;
                        // After a success the button stays disabled, so the same client is not
                        // logged in twice. After a refusal it is enabled again for another try.
                        m_login.Enabled = !status.IsSuccess;
                    }));
                }
                catch (InvalidOperationException)
                {
                    // the form was closed while the login waited: there is nothing to show the result in
                }
            }) { IsBackground = true }.Start();
        }
    }
}
