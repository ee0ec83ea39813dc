/*
 * Declares the callbacks a listener implements to receive price, order, fill, account and
 * connection updates, plus requests to show a message or force a logout.
 */
using System.Collections.Generic;
using Lanverel.API.ProtoBufNet;

namespace VirtualTradingClient
{
    public interface VirtualClientListenerBase
    {
        void OnPriceUpdated(pbPriceInfo priceUpdate);
        void OnOrderUpdated(pbOrderInfo orderUpdate, string prevOrderID);
        void OnFillUpdated(pbFillInfo fillUpdate, pbOrderInfo order);
        void OnTraderAccountsUpdated(List<string> accounts);
        /// <summary>
        /// Trade and price connection states arrive together, so each call carries both flags.
        /// </summary>
        void OnNetworkStatusChanged(bool isTradeConnected, bool isPriceConnected);
        void AsyncMessageBox(string caption, string text);
        void OnForceLogout();
    }
}
