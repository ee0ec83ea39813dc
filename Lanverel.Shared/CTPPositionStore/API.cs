/*
 * Defines five enumerations for opening or closing, buy or sell, hedge category, spread kind and
 * fill-date kind; members take default values counting from zero.
 */
namespace CTPPositionStore
{
    public enum OpenOrClose
    {
        open, 
        close,
        closeToday
    }
    public enum BuyOrSell
    {
        buy,
        sell
    }
    public enum HedgeType
    {
        speculation,
        hedge,
        arbitrage
    }
    public enum SpreadType
    {
        simple,
        spread
    }

    public enum FillDateType
    {
        normal,
        previous,
        any
    }

}
