/*
 * Tags where an order came from, as passed to IOrderCongestionController.AddOrder; Unknown is 0,
 * so an unset value reads as Unknown.
 */
namespace TradingPlatformCommons
{
    public enum OrderOrigin
    {
        Unknown = 0,

        MainFormBuySellClick = 1,
        MarketDepth = 2,
        Position = 3,
        MiniOrderForm = 4,
        Hotkey = 5,
        CloseAll = 6,
        PresetManual = 7,
        PresetScheduled = 8,
        CsvImport = 9,
        ConditionTrigger = 10,
        AutoClose = 11,
        ExternalApi = 12,

        StrategyLeg = 13
    }
}
