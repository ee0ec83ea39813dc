using System.Collections.Generic;
using System.Windows.Forms;
using Lanverel.API.ProtoBufNet;
using TradingPlatformCommons;
using VirtualTradingClient;

namespace LanverelClient_CN
{
    /// <summary>
    /// Receives the OTC events of VirtualClient: logs them and tells the user through the login form.
    /// </summary>
    public class OTCListener : VirtualClientListenerBase
    {
        private readonly Form m_form;
        private readonly Label m_status;

        /// <summary>
        /// form must have its window handle created before any event arrives, since BeginInvoke
        /// needs it.
        /// </summary>
        public OTCListener(Form form, Label status)
        {
            m_form = form;
            m_status = status;
        }

        public void OnPriceUpdated(pbPriceInfo priceUpdate)
        {
            LanverelUtility.Log("OTC price: " + priceUpdate.ExchangeName + "\\" + priceUpdate.ContractName + "\\" + priceUpdate.ContractDate, LogLevel.DEBUG);
        }

        public void OnOrderUpdated(pbOrderInfo orderUpdate, string prevOrderID)
        {
            LanverelUtility.Log("OTC order: " + orderUpdate.OrderID + " (was " + prevOrderID + ") " + orderUpdate.Status, LogLevel.INFO);
        }

        public void OnFillUpdated(pbFillInfo fillUpdate, pbOrderInfo order)
        {
            LanverelUtility.Log("OTC fill: " + fillUpdate.FillID + " of order " + fillUpdate.OrderID + ", " + fillUpdate.Lots + " @ " + fillUpdate.Price, LogLevel.INFO);
        }

        public void OnTraderAccountsUpdated(List<string> accounts)
        {
            // accounts must not be null; string.Join throws on a null list.
            LanverelUtility.Log("OTC accounts: " + string.Join(", ", accounts), LogLevel.INFO);
        }

        public void OnNetworkStatusChanged(bool isTradeConnected, bool isPriceConnected)
        {
            LanverelUtility.Log("OTC network: trade=" + isTradeConnected + ", price=" + isPriceConnected, LogLevel.INFO);
        }

        public void AsyncMessageBox(string caption, string text)
        {
            LanverelUtility.Log("OTC message: " + caption + ": " + text, LogLevel.INFO);
            // BeginInvoke shows the box on the form's thread and returns at once, so the caller is
            // not blocked until the user closes it.
            m_form.BeginInvoke((MethodInvoker)(() => MessageBox.Show(m_form, text, caption)));
        }

        public void OnForceLogout()
        {
            LanverelUtility.Log("OTC: logged out by the server", LogLevel.WARN);
            // The label is changed on the form's thread, so status must belong to that form.
            m_form.BeginInvoke((MethodInvoker)(() => m_status.Text = "OTC: logged out by the server"));
        }
    }
}
