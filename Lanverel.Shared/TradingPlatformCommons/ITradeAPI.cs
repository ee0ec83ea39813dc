/*
 * Pairs a command interface with a callback interface: ITradeAPI methods report outcomes as
 * ReturnedStatus, and every ITradeAPIListener callback receives the ITradeAPI that raised it, so
 * one listener can tell several API instances apart. Reference data, prices, orders and fills
 * reach the listener as protobuf types from Lanverel.API.ProtoBufNet rather than as the
 * TradingPlatformCommons.Data classes.
 */
using System.Collections.Generic;
using TradingPlatformCommons.Data;
using Lanverel.API.ProtoBufNet;
using OrderTypes = Lanverel.API.ProtoBufNet.OrderTypes;

namespace TradingPlatformCommons
{
    public interface ITradeAPI
    {
        // subscribe a contract
        ReturnedStatus SubscribePrice(string exchangeName, string contractName, string contractDate, bool DOM);
        ReturnedStatus UnsubscribePrice(string exchangeName, string contractName, string contractDate, bool DOM);

        /// <summary>
        /// orderID is an out parameter, so every implementation must assign it on return, even when
        /// the status reports failure.
        /// </summary>
        ReturnedStatus AddOrder(string traderAccount, string exchangeName, string contractName, string contractDate, OrderTypes orderType, OrderSides buyOrSell, int lots, string price1, string price2, OrderOpenOrClose OC, PositionType hedgeFlag, Dictionary<string, string> options, out string orderID);
        ReturnedStatus AmendOrder(string orderID, string traderAccount, OrderTypes orderType, int lots, string price1, string price2);
        
        ReturnedStatus CancelOrder(string orderID);
    }

    public interface ITradeAPIListener
    {
        void OnHostConnected(ITradeAPI tradeAPI);
        void OnHostDisconnected(ITradeAPI tradeAPI);
        void OnPriceConnected(ITradeAPI tradeAPI);
        void OnPriceDisconnected(ITradeAPI tradeAPI);
        void OnReady(ITradeAPI tradeAPI);
        void OnForceLogout(ITradeAPI tradeAPI);
        void OnOrderQueuedFailure(ITradeAPI tradeAPI, string orderID);
        void OnOrderSentFailure(ITradeAPI tradeAPI, string orderID);

        void OnCommoditiesAdded(ITradeAPI tradeAPI, List<pbCommodityInfo> commodities);
        void OnContractsAdded(ITradeAPI tradeAPI, List<pbContractInfo> contracts);
        void OnTraderAccountsAdded(ITradeAPI tradeAPI, List<pbAccountInfo> accounts);
        void OnPositionsUpdated(ITradeAPI tradeAPI, List<pbPositionInfo> positions);
        void OnContractMargin(ITradeAPI tradeAPI, string upTraderAccount, List<pbContractMargin> contractMargins);
        void OnContractCommission(ITradeAPI tradeAPI, string upTraderAccount, List<pbContractCommission> contractCommission);
        void OnInstrumentStatus(ITradeAPI tradeAPI, string exchangeName, string contractName, string contractDate, InstrumentStatus status);

        void OnPriceUpdated(ITradeAPI tradeAPI, pbPriceInfo priceUpdate);
        void OnOrderUpdated(ITradeAPI tradeAPI, pbOrderInfo orderUpdate);
        void OnFillReceived(ITradeAPI tradeAPI, pbFillInfo fillUpdate);
    }
}
