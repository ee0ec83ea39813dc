/*
 * Models a market price snapshot for one dated contract: each headline figure such as bid, offer,
 * last, high and low is a PriceItem of price string, volume and direction, and market depth sits
 * in two fixed arrays with counts of used slots. PriceInfo.Equals builds on PriceItem.Equals,
 * comparing every headline item and then only the used part of each depth array.
 */
namespace TradingPlatformCommons.Data
{
    public enum PriceDirection { Rise, Fall, NoChange };

    public struct PriceItem
    {
        public string Price;
        public int Volume;
        public PriceDirection Direction;

        /// <summary>
        /// Constructors that leave out a field fill it with an empty price, zero volume or
        /// NoChange.
        /// </summary>
        public PriceItem(string price)
        {
            Price = price;
            Volume = 0;
            Direction = PriceDirection.NoChange;
        }

        public PriceItem(int volume)
        {
            Price = "";
            Volume = volume;
            Direction = PriceDirection.NoChange;
        }

        public PriceItem(string price, int volume)
        {
            Price = price;
            Volume = volume;
            Direction = PriceDirection.NoChange;
        }

        public PriceItem(string price, int volume, PriceDirection direction)
        {
            Price = price;
            Volume = volume;
            Direction = direction;
        }

        public override bool Equals(System.Object obj)
        {
            if (obj.GetType() == typeof(PriceItem))
            {
                PriceItem item = (PriceItem)obj;
                // Price uses ordinal, case-sensitive string equality, and all three fields must
                // match.
                return this.Price.Equals(item.Price) && this.Volume.Equals(item.Volume) && this.Direction.Equals(item.Direction);
            }
            else return false;
        }
    }

    public enum MarketStates { Open, Closed };

    public class PriceInfo
    {
        /// <summary>
        /// Fixed capacity of both depth arrays; NumBidDOM and NumOfferDOM must stay at or below it,
        /// because Equals indexes the arrays up to those counts.
        /// </summary>
        public const int MAX_DOM      = 30;

        public string ExchangeName { get; set; }
        public string ContractName { get; set; }
        public string ContractDate { get; set; }

        public PriceItem Bid { get; set; }
        public PriceItem Offer { get; set; }
        public PriceItem Last { get; set; }
        public PriceItem Total { get; set; }
        public PriceItem High { get; set; }
        public PriceItem Low { get; set; }
        public PriceItem Opening { get; set; }
        public PriceItem Closing { get; set; }

        public PriceItem PrevSettlement { get; set; }
        public PriceItem LastInclTax    { get; set; }
        /// <summary>
        /// Only the first NumBidDOM entries hold data; later slots keep default PriceItem values
        /// with a null Price.
        /// </summary>
        public PriceItem[] BidDOM { get; set; }
        public int       NumBidDOM { get; set; }
        public PriceItem[] OfferDOM { get; set; }
        public int       NumOfferDOM{ get; set; }

        public MarketStates MarketStatus { get; set; }

        public int ChangeMask { get; set; }

        /// <summary>
        /// Every headline item starts with an empty price string rather than null, zero volume and
        /// NoChange, and both depth arrays are allocated at MAX_DOM with counts of zero.
        /// </summary>
        public PriceInfo()
        {
            Bid = new PriceItem("");
            Offer = new PriceItem("");
            Last = new PriceItem("");
            Total = new PriceItem("");
            High = new PriceItem("");
            Low = new PriceItem("");
            Opening = new PriceItem("");
            Closing = new PriceItem("");
            PrevSettlement = new PriceItem("");
            LastInclTax    = new PriceItem("");
            BidDOM = new PriceItem[MAX_DOM];
            NumBidDOM = 0;
            OfferDOM  = new PriceItem[MAX_DOM];
            NumOfferDOM = 0;
        }

        public override bool Equals(System.Object obj)
        {
            // Contract names, MarketStatus and ChangeMask are not compared, so equality covers
            // price content only.
            if (obj.GetType() == typeof(PriceInfo))
            {
                PriceInfo item = (PriceInfo)obj;
                if (!this.Bid.Equals(item.Bid)) return false;
                if (!this.Offer.Equals(item.Offer)) return false;
                if (!this.Last.Equals(item.Last)) return false;
                if (!this.Total.Equals(item.Total)) return false;
                if (!this.High.Equals(item.High)) return false;
                if (!this.Low.Equals(item.Low)) return false;
                if (!this.Opening.Equals(item.Opening)) return false;
                if (!this.Closing.Equals(item.Closing)) return false;
                if (!this.PrevSettlement.Equals(item.PrevSettlement)) return false;
                if (!this.LastInclTax.Equals(item.LastInclTax)) return false;
                // Counts are checked before the loops so the loops read only slots that both sides
                // have in use; entries past the count are ignored and leftover data there does not
                // affect equality.
                if (NumBidDOM != item.NumBidDOM) return false;
                if (NumOfferDOM != item.NumOfferDOM) return false;
                for (int i = 0; i < NumBidDOM; i++)
                {
                    if (!BidDOM[i].Equals(item.BidDOM[i])) return false;
                }
                for (int i = 0; i < NumOfferDOM; i++)
                {
                    if (!OfferDOM[i].Equals(item.OfferDOM[i])) return false;
                }
                return true;
            }
            return false;
        }
    
    }
}
