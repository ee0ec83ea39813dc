namespace TradingPlatformCommons
{
    /// <summary>
    /// How PositionData.GetOC picks open, close or close-today; 1 means automatic with close-today first.
    /// </summary>
    public static class AutoOCMode
    {
        /// <summary>
        /// The numeric values are the contract; value 1 has no constant here.
        /// </summary>
        public const int DISABLED = 0;
        public const int MANUAL = 2;
    }
}
