/*
 * Holds a position in one dated contract: separate buy and sell counts, average price, unrealized
 * and closed P/L, used margin, commission, and the last price kept as a string rather than a
 * double.
 */
namespace TradingPlatformCommons.Data
{
    public class PositionInfo
    {
        public string ExchangeName { get; set; }
        public string ContractName { get; set; }
        public string ContractDate { get; set; }

        public int Buys { get; set; }
        public int Sells { get; set; }

        public double AveragePrice { get; set; }

        public double UnPL { get; set; }
        
        public double ClosedPL { get; set; }

        public string LastPrice { get; set; }

        public double UsedMargin { get; set; }

        public double Commission { get; set; }

    }
}
