/*
 * Holds one trader account's index, name, back-office ID, tradable flag and integer loss limit.
 */
namespace TradingPlatformCommons.Data
{
    public class TraderAccount
    {
        public int Index { get; set; }

        public string AccountName { get; set; }
        public string BackOfficeID { get; set; }
        public bool Tradable { get; set; }
        public int LossLimit { get; set; }
    }
}
