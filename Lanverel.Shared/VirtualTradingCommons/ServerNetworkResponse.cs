/*
 * Holds the parts of a server reply: data rows for position, account, order, fill and user
 * commodity updates, a price update, a download URL, and response code, message and client status
 * strings.
 */
using System.Data;
using TradingPlatformCommons.Data;

namespace VirtualTradingCommons
{
    public class ServerNetworkResponse
    {
        /// <summary>
        /// Same newline value as ClientNetworkResponse.Delimiter.
        /// </summary>
        public const string Delimiter = "\n";

        public DataRow PositionUpdate { get; set; }
        public DataRow AccountUpdate { get; set; }
        public PriceInfo PriceUpdate { get; set; }
        public DataRow OrderUpdate { get; set; }
        public DataRow FillUpdate { get; set; }
        public DataRow UserCommodityUpdate { get; set; }
        public string DownloadURL { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public string ClientStatus { get; set; }
    }
}
