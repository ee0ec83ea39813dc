using System.Collections.Generic;
using System.Data;
using TradingPlatformCommons.Data;

namespace TradingPlatformCommons
{
    public interface ITradeAPI
    {
        int MAX_ORDER_LOTS { get; }
        string ExchangeMappingFile { set; }
        string CommodityMappingFile { set; }
        string MarginFile { set; }
        string ExchangeRateFile { set; }

        // helper function used to populate data tables in data store: exchange
        void FillExchange(DataTable exchangeTable);

        // helper function used to populate data tables in data store: commodity
        void FillCommodity(DataTable commodityTable, Dictionary<CommodityName, DataRow> commodity2Row, string APIID, string traderAccount);

        // helper function used to populate data tables in data store: contract
        void FillContract(DataTable contractTable, string APIID);

        // helper function used to populate data tables in data store: currency
        void FillCurrency(DataTable currency, Dictionary<string, DataRow> currency2Row);

        // helper function used to populate data tables in data store: positions
        void FillPositions(DataTable positionTable, string traderAccount);
        
        // connect to the host
        ReturnedStatus Connect(string hostAddress, string hostPort, string priceAddress, string pricePort);
        void Disconnect();

        // login userID + password
        ReturnedStatus Login(string userID, string password, string newPassword, int timeout);
        void Logout();

        // subscribe a contract
        ReturnedStatus SubscribePrice(string exchangeName, string contractName, string contractDate);
        ReturnedStatus UnsubscribePrice(string exchangeName, string contractName, string contractDate);

        void SetReady();

        List<TraderAccount> GetAccounts();

        bool CanAmend(OrderStates orderStatus);
        bool CanCancel(OrderStates orderStatus);

        // returns a dictionary with contract full name (exchangeName, contractName, contractDate) - current position quantity/lots (Buys - Sells)
        Dictionary<ContractFullName, int> GetPositions(string traderAccount);
        bool GetIsOrderValid(string orderID);

        ReturnedStatus AddOrder(string traderAccount, string exchangeName, string contractName, string contractDate, OrderTypes orderType, OrderBuyOrSell buyOrSell, int lots, string price1, string price2, out string orderID);
        ReturnedStatus AmendOrder(string orderID, string traderAccount, OrderTypes orderType, int lots, string price1, string price2);
        
        ReturnedStatus CancelOrder(string orderID);
    }

    public interface ITradeAPIListener
    {
        void OnHostConnected(ITradeAPI tradeAPI);
        void OnHostDisconnected(ITradeAPI tradeAPI);
        void OnPriceConnected(ITradeAPI tradeAPI);
        void OnPriceDisconnected(ITradeAPI tradeAPI);
        void OnForceLogout(ITradeAPI tradeAPI);
        void OnOrderQueuedFailure(ITradeAPI tradeAPI, string orderID);
        void OnOrderSentFailure(ITradeAPI tradeAPI, string orderID);

        void OnPriceUpdated(ITradeAPI tradeAPI, PriceInfo priceUpdate, bool isRealtime);
        void OnOrderUpdated(ITradeAPI tradeAPI, OrderInfo orderUpdate, bool isRealtime);
        void OnFillReceived(ITradeAPI tradeAPI, FillInfo fillUpdate, bool isRealtime);
        void ValidateOrders(ITradeAPI tradeAPI, Dictionary<string, int> orders);
    }
}
