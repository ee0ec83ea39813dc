/*
 * Stores fills, orders and positions per instrument, and rebuilds a position's lot counts and
 * average prices from the fills it holds. A CTPPosition built for an instrument with null Legs
 * keeps its fills per side in SimpleFills. A combo instrument instead keeps fills per leg and
 * side, plus one child CTPPosition per leg. After the fills for a side and hedge type change,
 * RecomputePosition must be called for that pair. It drops zero-lot fills and writes Lots,
 * PrevLots, AvgPrice and AvgPriceOpen, and for combos it writes the leg positions first.
 * CTPInstrumentInfo compares by CFN so that it can key these dictionaries, while OrderRecords and
 * ComboVol only hold data.
 */
using System;
using System.Collections.Generic;
using TradingPlatformCommons.Data;

namespace CTPPositionStore
{
    /// <summary>
    /// A fill whose Lots is 0 is removed by the next RecomputePosition that scans its bucket.
    /// Otherwise its Price and OpenPrice are each weighted by Lots, and a DateType of previous also
    /// adds its lots to PrevLots.
    /// </summary>
    public class CTPFill
    {
        public long ID;
        public SpreadType Type;
        public FillDateType DateType;
        public CTPInstrumentInfo Instrument;
        public BuyOrSell Side;
        public OpenOrClose OC;
        public int Lots;
        public Double Price;
        public Double OpenPrice;
        public CTPInstrumentInfo SPInstrument;
        public HedgeType IsHedge;
    }

    /// <summary>
    /// Equality and hashing rest only on CFN. Two instances with the same CFN but different prices,
    /// rates or Legs therefore act as one key in Legs and LegPositions. For a combo, each Legs
    /// value is a leg ratio, and RecomputePosition uses only its sign.
    /// </summary>
    public class CTPInstrumentInfo
    {
        public ContractFullName CFN;
        public int OnePoint;
        public double LastPrice;
        public double MarginRateLong;
        public double MarginRateShort;
        public double CommisionOpen;
        public double CommissionClose;
        public Double CommissionRateOpen;
        public Double CommissionRateClose;

        // combos only
        public Dictionary<CTPInstrumentInfo, int> Legs;
        public override int GetHashCode()
        {
            return CFN.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            // The runtime types are compared exactly, so an instance of a derived type never
            // equals a base instance with the same CFN.
            if (obj.GetType() != this.GetType())
                return false;
            CTPInstrumentInfo c2 = (CTPInstrumentInfo)obj;
            return CFN.Equals(c2.CFN);
        }
    }

    public class CTPOrder
    {
        public string ID;
        public CTPInstrumentInfo Instrument;
        public BuyOrSell Side;
        public OpenOrClose OC;
        public int Lots;
        public int AmountFilled;
        public HedgeType IsHedge;
    }

    public class CTPPosition
    {
        public CTPInstrumentInfo Instrument;
        /// <summary>
        /// These tables are indexed [hedge type][side]. The constructor fills all three hedge types
        /// and both sides with zero, so reads for those keys never miss.
        /// </summary>
        public Dictionary<HedgeType, Dictionary<BuyOrSell, double>> AvgPrice;
        public Dictionary<HedgeType, Dictionary<BuyOrSell, double>> AvgPriceOpen;
        public Dictionary<HedgeType, Dictionary<BuyOrSell, int>> Lots;
        public Dictionary<HedgeType, Dictionary<BuyOrSell, int>> PrevLots;

        public Dictionary<HedgeType, double> ClosedPL;
        public double Commission;
        /// <summary>
        /// Only one of SimpleFills and Legs is non-null, chosen by whether the instrument has Legs.
        /// Each SortedDictionary is keyed by a long and enumerated in key order.
        /// </summary>
        public Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>> SimpleFills;
        public Dictionary<CTPInstrumentInfo, Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>>> Legs;

        /// <summary>
        /// Holds one child position per leg, so the combo can report per-leg lots and averages.
        /// Only the combo branch of RecomputePosition writes into it.
        /// </summary>
        public Dictionary<CTPInstrumentInfo, CTPPosition> LegPositions;

        public CTPPosition(CTPInstrumentInfo instrument)
        {
            Instrument = instrument;
            Lots = new Dictionary<HedgeType, Dictionary<BuyOrSell, int>>();
            PrevLots = new Dictionary<HedgeType, Dictionary<BuyOrSell, int>>();
            AvgPrice = new Dictionary<HedgeType, Dictionary<BuyOrSell, double>>();
            AvgPriceOpen = new Dictionary<HedgeType, Dictionary<BuyOrSell, double>>();

            // Nothing in this file changes ClosedPL or Commission after they are set to zero here.
            ClosedPL = new Dictionary<HedgeType, double> { { HedgeType.speculation, 0.0 }, { HedgeType.hedge, 0.0 }, { HedgeType.arbitrage, 0.0 } };
            Commission = 0.0;

            Lots[HedgeType.speculation] = new Dictionary<BuyOrSell, int> { { BuyOrSell.buy, 0 }, { BuyOrSell.sell, 0 } };
            Lots[HedgeType.hedge] = new Dictionary<BuyOrSell, int> { { BuyOrSell.buy, 0 }, { BuyOrSell.sell, 0 } };
            Lots[HedgeType.arbitrage] = new Dictionary<BuyOrSell, int> { { BuyOrSell.buy, 0 }, { BuyOrSell.sell, 0 } };

            PrevLots[HedgeType.speculation] = new Dictionary<BuyOrSell, int> { { BuyOrSell.buy, 0 }, { BuyOrSell.sell, 0 } };
            PrevLots[HedgeType.hedge] = new Dictionary<BuyOrSell, int> { { BuyOrSell.buy, 0 }, { BuyOrSell.sell, 0 } };
            PrevLots[HedgeType.arbitrage] = new Dictionary<BuyOrSell, int> { { BuyOrSell.buy, 0 }, { BuyOrSell.sell, 0 } };

            AvgPrice[HedgeType.speculation] = new Dictionary<BuyOrSell, double> { { BuyOrSell.buy, 0.0 }, { BuyOrSell.sell, 0.0 } };
            AvgPrice[HedgeType.hedge] = new Dictionary<BuyOrSell, double> { { BuyOrSell.buy, 0.0 }, { BuyOrSell.sell, 0.0 } };
            AvgPrice[HedgeType.arbitrage] = new Dictionary<BuyOrSell, double> { { BuyOrSell.buy, 0.0 }, { BuyOrSell.sell, 0.0 } };

            AvgPriceOpen[HedgeType.speculation] = new Dictionary<BuyOrSell, double> { { BuyOrSell.buy, 0.0 }, { BuyOrSell.sell, 0.0 } };
            AvgPriceOpen[HedgeType.hedge] = new Dictionary<BuyOrSell, double> { { BuyOrSell.buy, 0.0 }, { BuyOrSell.sell, 0.0 } };
            AvgPriceOpen[HedgeType.arbitrage] = new Dictionary<BuyOrSell, double> { { BuyOrSell.buy, 0.0 }, { BuyOrSell.sell, 0.0 } };

            // A null Legs means a plain instrument, and any non-null Legs, even an empty one,
            // takes the combo branch.
            if (instrument.Legs == null)
            {
                SimpleFills = new Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>>();
                SimpleFills[BuyOrSell.buy] = new SortedDictionary<long, CTPFill>();
                SimpleFills[BuyOrSell.sell] = new SortedDictionary<long, CTPFill>();

                Legs = null;
                LegPositions = null;
            }
            else
            {
                SimpleFills = null;
                Legs = new Dictionary<CTPInstrumentInfo, Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>>>();
                LegPositions = new Dictionary<CTPInstrumentInfo, CTPPosition>();
                foreach (CTPInstrumentInfo leg in instrument.Legs.Keys)
                {
                    Legs[leg] = new Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>>();
                    Legs[leg][BuyOrSell.buy] = new SortedDictionary<long, CTPFill>();
                    Legs[leg][BuyOrSell.sell] = new SortedDictionary<long, CTPFill>();
                    // The child is built through this same constructor, so a leg whose own Legs is
                    // not null becomes a combo position itself.
                    LegPositions[leg] = new CTPPosition(leg);
                }
            }
        }

        /// <summary>
        /// Rebuilds the totals for a single side and hedge type from scratch rather than adjusting
        /// them, so fills may be edited in place before the call. Other sides and hedge types are
        /// left untouched.
        /// </summary>
        public void RecomputePosition(BuyOrSell side, HedgeType isHedge)
        {
            if (Instrument.Legs == null)    // regular security
            {
                int newLots = 0;
                int newPrevLots = 0;
                double newMoney = 0.0; // i.e. sum price*lots
                double newMoneyOpen = 0.0;

                SortedDictionary<long, CTPFill> fills = SimpleFills[side];
                // Keys are collected here and removed after the loop, because removing from a
                // SortedDictionary while enumerating it throws InvalidOperationException.
                List<long> toRemove = new List<long>();
                foreach (KeyValuePair<long, CTPFill> kvp in fills)
                {
                    CTPFill fill = kvp.Value;
                    // A fill counts only if both its own Side and its IsHedge match, even though
                    // it sits in the bucket for this side.
                    if (fill.Side == side && fill.IsHedge == isHedge)
                    {
                        if (fill.Lots == 0)
                        {
                            toRemove.Add(kvp.Key);
                        }
                        else
                        {
                            newLots += fill.Lots;
                            newMoney += fill.Lots * fill.Price;
                            newMoneyOpen += fill.Lots * fill.OpenPrice;
                            if (fill.DateType == FillDateType.previous)
                                newPrevLots += fill.Lots;
                        }                          
                    }
                }
                foreach (long l in toRemove)
                {
                    fills.Remove(l);
                }

                Lots[isHedge][side] = newLots;
                PrevLots[isHedge][side] = newPrevLots;
                // A zero total means an average of 0 rather than a division by zero. For example,
                // fills of 2 lots at 100 and 3 lots at 105 give 5 lots, money of 515 and an
                // average of 103.
                if (newLots == 0)
                    AvgPrice[isHedge][side] = 0.0;
                else
                    AvgPrice[isHedge][side] = newMoney / newLots;
                if (newLots == 0)
                    AvgPriceOpen[isHedge][side] = 0.0;
                else
                    AvgPriceOpen[isHedge][side] = newMoneyOpen / newLots;
            }
            else    // combo security
            {
                // Int32.MaxValue marks that no leg has been read yet, and the first leg's counts
                // replace it.
                int newLots = Int32.MaxValue;
                int newPrevLots = Int32.MaxValue;
                double newAvgPrice = 0.0;
                double newAvgPriceOpen = 0.0;
                foreach (KeyValuePair<CTPInstrumentInfo, int> kvp in Instrument.Legs)                
                {
                    // side of underlying position                    
                    BuyOrSell legSide;
                    // A positive ratio keeps the combo's side and a negative ratio flips it.
                    // Buying a combo with a leg ratio of -1 reads that leg's sell fills.
                    if ((kvp.Value > 0 && side == BuyOrSell.buy) || (kvp.Value < 0 && side == BuyOrSell.sell))
                        legSide = BuyOrSell.buy;
                    else
                        legSide = BuyOrSell.sell;

                    CTPPosition pos = LegPositions[kvp.Key];
                    int legNewLots = 0;
                    int legNewPrevLots = 0;
                    double newMoney = 0.0; // i.e. sum price*lots
                    double newMoneyOpen = 0.0;

                    SortedDictionary<long, CTPFill> fills = Legs[kvp.Key][legSide];                    
                    List<long> toRemove = new List<long>();
                    foreach (KeyValuePair<long, CTPFill> fillKvp in fills)
                    {
                        CTPFill fill = fillKvp.Value;
                        // Leg buckets are already split by leg side, so only the hedge type is
                        // checked here.
                        if (fill.IsHedge == isHedge)
                        {
                            if (fill.Lots == 0)
                            {
                                toRemove.Add(fillKvp.Key);
                            }
                            else
                            {
                                legNewLots += fill.Lots;
                                newMoney += fill.Lots * fill.Price;
                                newMoneyOpen += fill.Lots * fill.OpenPrice;
                                if (fill.DateType == FillDateType.previous)
                                    legNewPrevLots += fill.Lots;
                            }
                        }
                    }
                    foreach (long l in toRemove)
                    {
                        fills.Remove(l);
                    }
                    // The leg position is written before the agreement check below. A leg that
                    // triggers the early return still keeps its new values, as do the legs before
                    // it.
                    pos.Lots[isHedge][legSide] = legNewLots;
                    pos.PrevLots[isHedge][legSide] = legNewPrevLots;
                    if (legNewLots == 0)
                        pos.AvgPrice[isHedge][legSide] = 0.0;
                    else
                        pos.AvgPrice[isHedge][legSide] = newMoney / legNewLots;
                    if (legNewLots == 0)
                        pos.AvgPriceOpen[isHedge][legSide] = 0.0;
                    else
                        pos.AvgPriceOpen[isHedge][legSide] = newMoneyOpen / legNewLots;

                    // Every leg must report the same lot and previous-lot counts. If leg A has 3
                    // lots and leg B has 2, the method returns and the combo's own Lots and
                    // averages keep their old values.
                    if (newLots == Int32.MaxValue)
                    {
                        newLots = legNewLots;
                        newPrevLots = legNewPrevLots;
                    }
                    else if (newLots != legNewLots || newPrevLots != legNewPrevLots)
                    {
                        // different lots for legs; abort
                        return;
                    }
                    // assume LegPosition has 1 lot
                    if (kvp.Value > 0)
                    {
                        // The combo price is the signed sum of the leg averages, with the ratio's
                        // magnitude ignored. A leg at +1 averaging 100 and a leg at -1 averaging
                        // 95 give a combo average of 5.
                        newAvgPrice += pos.AvgPrice[isHedge][legSide];
                        newAvgPriceOpen += pos.AvgPriceOpen[isHedge][legSide];
                    }
                    else
                    {
                        newAvgPrice -= pos.AvgPrice[isHedge][legSide];
                        newAvgPriceOpen -= pos.AvgPriceOpen[isHedge][legSide];
                    }
                    
                }

                // These are reached only when all legs agreed. When Legs is empty the loop never
                // runs, so Lots and PrevLots receive Int32.MaxValue and the averages receive 0.
                Lots[isHedge][side] = newLots;
                AvgPrice[isHedge][side] = newAvgPrice;
                AvgPriceOpen[isHedge][side] = newAvgPriceOpen;
                PrevLots[isHedge][side] = newPrevLots;

            }
        }
    }

    /// <summary>
    /// Holds a set of order ID strings beside a map from ID to CTPOrder, and nothing here keeps the
    /// two in step.
    /// </summary>
    public class OrderRecords
    {
        public HashSet<string> SeenOrders;
        public Dictionary<string, CTPOrder> WorkingOrders;

        public OrderRecords()
        {
            SeenOrders = new HashSet<string>();
            WorkingOrders = new Dictionary<string, CTPOrder>();
        }
    }

    /// <summary>
    /// Pairs a combo name string with an integer volume, both set once by the constructor.
    /// </summary>
    public class ComboVol
    {
        public string ComboCFN;
        public int Vol;
        public ComboVol(string c, int v)
        {
            ComboCFN = c;
            Vol = v;
        }
    }
}
