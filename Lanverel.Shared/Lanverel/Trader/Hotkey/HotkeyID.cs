namespace Lanverel.Trader.Hotkey
{
    #region HotkeyID

    /// <summary>
    /// Real actions run from 0 to 6, and Invalid sits at -1, outside that range.
    /// </summary>
    public enum HotkeyID
    {
        /// <summary>
        /// Invalid type
        /// </summary>
        Invalid = -1,

        /// <summary>
        /// Join Bid
        /// </summary>
        JoinBid = 0,

        /// <summary>
        /// Join Offer
        /// </summary>
        JoinAsk = 1,

        /// <summary>
        /// Market Buy
        /// </summary>
        BuyMarket = 2,

        /// <summary>
        /// Market Sell
        /// </summary>
        SellMarket = 3,

        /// <summary>
        /// 1 tick better than bid
        /// </summary>
        OneTickMoreThanBid = 4,

        /// <summary>
        /// 1 tick better than offer
        /// </summary>
        OneTickLessThanOffer = 5,

        /// <summary>
        /// Cancel all order
        /// </summary>
        CancelAllOrder = 6
    }

    #endregion

    #region ModifierKeyCodes

    /// <summary>
    /// Each value is a separate bit, so modifiers combine with bitwise OR; Control plus Shift gives
    /// 0x2 | 0x4 = 0x6.
    /// </summary>
    public enum ModifierKeyCodes
    {
        ModAlt = 0x1,
        ModControl = 0x2,
        ModShift = 0x4,
        ModWin = 0x8
    }

    #endregion

    #region HotkeyScope

    public enum HotkeyScope
    {
        Application,
        System
    }

    #endregion
}
