/*
 * Keeps an in-memory book of CTP instruments, fills, positions and working orders, and answers
 * lot, profit and margin queries from it. AddInstrument registers contracts, and registers a
 * spread's legs along with it. FillReceived, or AddInitFill for a starting snapshot, then stores
 * opening fills per side, either as simple fills on the instrument's position or as spread fills
 * tied to a spread position. Closing fills consume opposite-side fills in ascending fill-ID order,
 * and break spread fills back into simple leg fills when needed. OrderUpdated and FillReceived
 * together track working orders, whose unfilled close lots GetTotalOpenPosition subtracts.
 * FillReceived, OrderUpdated and the query methods serialize on a lock over the positions
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using TradingPlatformCommons.Data;
using WlmTrader.Common;

namespace CTPPositionStore {
	public class CTPPositionManager {
		#region members
		/// <summary>
		/// Static switch shared by all instances; when true, fill matching, order updates and
		/// position queries write their intermediate lot counts to System.Diagnostics.Trace.
		/// </summary>
		public static bool ENABLE_TRACE;
		/// <summary>
		/// Backing field for Singleton; it stays null until the first Singleton access and again
		/// after Reset.
		/// </summary>
		static CTPPositionManager instance = null;

		// instrument info
		Dictionary<ContractFullName, CTPInstrumentInfo> instruments;

		// positions and fills
		Dictionary<CTPInstrumentInfo, CTPPosition> positions;
		/// <summary>
		/// Spread-opened fills keyed by the leg instrument they were filled on, then by side, then
		/// by fill ID. Both side dictionaries are created together, so either side can be indexed
		/// once the instrument has an entry. The SortedDictionary makes close matching walk them in
		/// ascending ID order.
		/// </summary>
		Dictionary<CTPInstrumentInfo, Dictionary <BuyOrSell, SortedDictionary <long, CTPFill>>> spreadFills;
		public Dictionary<string, List<ComboVol>> MySpreadFills;

		// records of orders
		Dictionary<CTPInstrumentInfo, OrderRecords> orders;

		// bookkeeping
		int prevFillID;
		#endregion

		/// <summary>
		/// Creates the shared instance on first access and returns that same object on every later
		/// call, until Reset clears it.
		/// </summary>
		public static CTPPositionManager Singleton {
			get {
				if (instance == null) {
					instance = new CTPPositionManager();
				}
				return instance;
			}
		}

		#region methods
		/// <summary>
		/// After this, the next Singleton access builds a new, empty manager, while callers still
		/// holding the old reference keep using the old book.
		/// </summary>
		public static void Reset() {
			instance = null;
		}

		public CTPPositionManager() {
			this.instruments = new Dictionary<ContractFullName, CTPInstrumentInfo>();
			this.positions = new Dictionary<CTPInstrumentInfo, CTPPosition>();
			this.spreadFills = new Dictionary<CTPInstrumentInfo, Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>>>();
			this.MySpreadFills = new Dictionary <string, List <ComboVol>>();
			this.orders = new Dictionary<CTPInstrumentInfo, OrderRecords>();
			// Previous-day fills from AddInitFill take IDs -1, -2, -3 and so on from this counter.
			// They therefore sort before any non-negative ID in the per-side SortedDictionaries
			// and are the first matched when a close arrives.
			this.prevFillID = -1;
		}

		public void Reinitialize() {
		}

		/// <summary>
		/// Returns the one shared CTPInstrumentInfo for an exchange, contract and date key,
		/// creating it when missing. An existing entry comes back untouched unless forceUpdate is
		/// true. On creation or forced update, the point value is set and the price, margin and
		/// commission fields are reset. For a spread, each key in legs must read
		/// exchange\contract\date. The weight stored per leg is read only for its sign elsewhere:
		/// positive and negative legs take opposite sides.
		/// </summary>
		public CTPInstrumentInfo AddInstrument(
			string exchangeName,
			string contractName,
			string contractDate,
			int onePoint,
			Dictionary<string, int> legs,
			bool forceUpdate) {
			ContractFullName CFN = new ContractFullName(exchangeName, contractName, contractDate);
			CTPInstrumentInfo instrumentInfo;
			if (false == this.instruments.TryGetValue(CFN, out instrumentInfo)) {
				instrumentInfo = new CTPInstrumentInfo();
				instrumentInfo.CFN = CFN;
				this.instruments[instrumentInfo.CFN] = instrumentInfo;
			} else {
				if (false == forceUpdate) {
					return instrumentInfo; // done
				}
			}
			// update instrument info
			instrumentInfo.OnePoint = onePoint;
			// double.MaxValue marks each field as unknown, and the profit and margin code skips
			// terms still at this value. A forced update therefore discards rates and prices
			// received earlier until they are sent again.
			instrumentInfo.LastPrice = double.MaxValue;
			instrumentInfo.MarginRateLong = double.MaxValue;
			instrumentInfo.MarginRateShort = double.MaxValue;
			instrumentInfo.CommisionOpen = double.MaxValue;
			instrumentInfo.CommissionClose = double.MaxValue;
			instrumentInfo.CommissionRateOpen = double.MaxValue;
			instrumentInfo.CommissionRateClose = double.MaxValue;
			if (null == legs) {
				instrumentInfo.Legs = null;
			} else {
				instrumentInfo.Legs = new Dictionary<CTPInstrumentInfo, int>();
				foreach (var legName in legs.Keys) {
					// Split on backslash; a key with fewer than three parts throws
					// IndexOutOfRangeException, and any parts past the third are ignored.
					string[] legNameParts = legName.Split(new char[] { '\\' });
					// forceUpdate is false here, so a leg registered earlier keeps its own point
					// value. Only a leg first seen through a spread is created with a point value
					// of 1 and no legs.
					instrumentInfo.Legs[AddInstrument(legNameParts[0], legNameParts[1], legNameParts[2], 1, null, false)]
						= legs[legName];
				}
			}
			return instrumentInfo;
		}

		/// <summary>
		/// Loads one fill of a starting snapshot as a batch open fill through FillReceived, then
		/// adds the snapshot's closed profit and commission to the instrument's position. isBatch
		/// stops FillReceived from recomputing per fill. Simple and spread positions are therefore
		/// only recomputed when RecomputePositions runs.
		/// </summary>
		public void AddInitFill(
			long id,
			SpreadType type,
			FillDateType dateType,
			string exchangeName, 
			string contractName,
			string contractDate,
			BuyOrSell side,
			int lots,
			double price,
			double openPrice,
			string spEN,
			string spCN,
			string spCD,
			double closedPL,
			double commission,
			HedgeType isHedge
			) {
			// The incoming id is replaced for previous-day fills, so repeated or missing snapshot
			// IDs cannot overwrite one another in the per-side dictionaries.
			if (dateType == FillDateType.previous) {
				id = this.prevFillID--;
			}

			this.FillReceived(
				id: id,
				orderID: null,
				type: type,
				dateType: dateType,
				exchangeName: exchangeName,
				contractName: contractName,
				contractDate: contractDate,
				side: side,
				OC: OpenOrClose.open,
				lots: lots,
				price: price,
				openPrice: openPrice,
				spEN: spEN,
				spCN: spCN,
				spCD: spCD,
				isBatch: true,
				isHedge: isHedge,
				updatePosition: true);

			// Indexer lookups: FillReceived creates this position before it checks for zero lots,
			// so a zero-lot snapshot line still gets its profit and commission booked.
			CTPInstrumentInfo instrument = this.instruments[new ContractFullName(exchangeName, contractName, contractDate)];
			CTPPosition position = this.positions[instrument];
			position.ClosedPL[isHedge] += closedPL;
			position.Commission += commission;
		}

		/// <summary>
		/// Recomputes all six combinations of side and hedge type on every position, spread
		/// positions included, and then traces each hedge type. This is the pass that brings
		/// batch-loaded fills into the totals.
		/// </summary>
		public void RecomputePositions() {
			foreach (CTPPosition position in this.positions.Values) {
				position.RecomputePosition(BuyOrSell.buy, HedgeType.speculation);
				position.RecomputePosition(BuyOrSell.buy, HedgeType.hedge);
				position.RecomputePosition(BuyOrSell.buy, HedgeType.arbitrage);
				position.RecomputePosition(BuyOrSell.sell, HedgeType.speculation);
				position.RecomputePosition(BuyOrSell.sell, HedgeType.hedge);
				position.RecomputePosition(BuyOrSell.sell, HedgeType.arbitrage);
				PrintPosition(position, HedgeType.speculation);
				PrintPosition(position, HedgeType.hedge);
				PrintPosition(position, HedgeType.arbitrage);
			}
		}

		/// <summary>
		/// Writes only when tracing is on and the hedge type holds buy or sell lots. The values
		/// appear in the order buy, sell, previous buy, previous sell.
		/// </summary>
		void PrintPosition(CTPPosition position, HedgeType hedgeType) {
			if (ENABLE_TRACE) {
				if (position.Lots[hedgeType][BuyOrSell.buy] != 0 || position.Lots[hedgeType][BuyOrSell.sell] != 0) {
					System.Diagnostics.Trace.WriteLine(
						"CTP Position Manager Pos: "
						+ position.Instrument.CFN.ToString() + " "
						+ hedgeType.ToString() + " "
						+ position.Lots[hedgeType][BuyOrSell.buy].ToString()
						+ "," + position.Lots[hedgeType][BuyOrSell.sell].ToString()
						+ "," + position.PrevLots[hedgeType][BuyOrSell.buy].ToString()
						+ "," + position.PrevLots[hedgeType][BuyOrSell.sell].ToString()
					);
				}
			}
		}

		/// <summary>
		/// Rates for contracts not yet passed to AddInstrument are dropped, not kept for later.
		/// </summary>
		public void UpdateMarginParams(
			string exchangeName,
			string contractName, 
			string contractDate,
			double marginRateLong,
			double marginRateShort) {
			CTPInstrumentInfo instrumentInfo;
			if (this.instruments.TryGetValue(
					new ContractFullName(exchangeName, contractName, contractDate), out instrumentInfo)
			) {
				instrumentInfo.MarginRateLong = marginRateLong;
				instrumentInfo.MarginRateShort = marginRateShort;
			}
		}

		/// <summary>
		/// Like UpdateMarginParams, this only touches registered instruments, and a later forced
		/// AddInstrument resets these values to double.MaxValue.
		/// </summary>
		public void UpdateCommissionParams(
			string exchangeName,
			string contractName,
			string contractDate,
			double commissionOpen,
			double commissionClose,
			double commissionRateOpen,
			double commissionRateClose) {
			CTPInstrumentInfo instrumentInfo;
			if (this.instruments.TryGetValue(
					new ContractFullName(exchangeName, contractName, contractDate), out instrumentInfo)
			) {
				instrumentInfo.CommisionOpen = commissionOpen;
				instrumentInfo.CommissionClose = commissionClose;
				instrumentInfo.CommissionRateOpen = commissionRateOpen;
				instrumentInfo.CommissionRateClose = commissionRateClose;
			}
		}

		/// <summary>
		/// Applies one fill under the positions lock. A non-empty orderID first adds lots to that
		/// working order. Unless updatePosition is false, positions for the instrument and any
		/// named spread are then made to exist, and a zero-lot fill stops there. An open fill is
		/// stored as a simple fill, or as a spread fill when spEN is set. Any other OC consumes
		/// opposite-side fills and books closed profit. Exceptions are caught, traced and shown in
		/// a warning box, and any changes made before the throw stay in place.
		/// </summary>
		public void FillReceived(
			long id,
			string orderID,
			SpreadType type,
			FillDateType dateType,
			string exchangeName, 
			string contractName, 
			string contractDate,
			BuyOrSell side,
			OpenOrClose OC,
			int lots,
			double price,
			double openPrice,
			string spEN, 
			string spCN, 
			string spCD, 
			bool isBatch,
			HedgeType isHedge,
			bool updatePosition) {
			try {
				lock (this.positions) {
					double closedPL = 0.0;
					double comm = 0.0;

					// locate instrument
					ContractFullName CFN = new ContractFullName(exchangeName, contractName, contractDate);
					// Indexer lookup: a fill for an unregistered contract throws
					// KeyNotFoundException, which the catch below turns into the warning box.
					CTPInstrumentInfo instrument = this.instruments[CFN];

					// check order info
					if (false == string.IsNullOrEmpty(orderID)) {
						OrderRecords orderRecords = null;
						if (this.orders.TryGetValue(instrument, out orderRecords)) {
							CTPOrder order = null;
							if (orderRecords.WorkingOrders.TryGetValue(orderID, out order)) {
								order.AmountFilled += lots;
								if (ENABLE_TRACE) {
									System.Diagnostics.Trace.WriteLine(
										"CTP Position Manager Order Update on Fill: "
										+ instrument.CFN.ToString()
										+ "," + orderID
										+ "," + order.Lots.ToString()
										+ "," + order.AmountFilled.ToString()
									);
								}
								// AmountFilled builds up across partial fills. With Lots 5 and
								// fills of 2 and then 3, the second fill reaches 5 and removes the
								// order, so later fills with that orderID no longer touch any
								// record.
								if (order.AmountFilled >= order.Lots) {
									// clean up
									orderRecords.WorkingOrders.Remove(orderID);
								}
							}
						}
					}

					// The order bookkeeping above still runs when updatePosition is false; only
					// the position and fill changes are skipped.
					if (!updatePosition) {
						return;
					}

					// get position
					CTPPosition position;
					// The position is created even for a zero-lot fill, so the instrument shows up
					// in GetActivePositions and AddInitFill can index it.
					if (false == this.positions.TryGetValue(instrument, out position)) {
						position = new CTPPosition(instrument);
						this.positions[position.Instrument] = position;
					}

					// spread
					CTPPosition spPosition = null;
					CTPInstrumentInfo spInstrument = null;
					// A non-null spEN means this fill is one leg of a spread fill; spCN and spCD
					// complete the spread's key, and that spread must already be registered.
					if (null != spEN) {
						// locate instrument
						ContractFullName spCFN = new ContractFullName(spEN, spCN, spCD);
						spInstrument = this.instruments[spCFN];

						// locate spread position
						if (false == this.positions.TryGetValue(spInstrument, out spPosition)) {
							spPosition = new CTPPosition(spInstrument);
							this.positions[spPosition.Instrument] = spPosition;
						}
					}
					// create fill
					if (lots == 0) {
						// no need to process
						return;
					}
					// The caller's id becomes this fill's key wherever it is stored. A repeated id
					// on the same side of the same store replaces the earlier fill rather than
					// adding to it.
					CTPFill fill = new CTPFill();
					fill.ID = id;
					fill.Type = type;
					fill.DateType =  dateType;
					fill.Instrument = instrument;
					fill.Side = side;
					fill.OC = OC;
					fill.Lots = lots;
					fill.Price = price;
					fill.OpenPrice = openPrice;
					fill.SPInstrument = spInstrument;
					fill.IsHedge = isHedge;

					// update positions
					if (fill.OC == OpenOrClose.open) {
						if (null != spEN) {
							// find spread position 
							Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>> spreadFillLookup;
							if (false == this.spreadFills.TryGetValue(instrument, out spreadFillLookup)) {
								spreadFillLookup = new Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>>();
								this.spreadFills[instrument] = spreadFillLookup;
								spreadFillLookup[BuyOrSell.buy] = new SortedDictionary<long, CTPFill>();
								spreadFillLookup[BuyOrSell.sell] = new SortedDictionary<long, CTPFill>();
							}

							// insert spread fill after simple fills
							spreadFillLookup[fill.Side][id] = fill;
							if (ENABLE_TRACE) {
								System.Diagnostics.Trace.WriteLine(
										"CTP Position Manager Spread Fill Open: "
										+ fill.Instrument.CFN.ToString()
										+ "," + fill.IsHedge.ToString()
										+ "," + fill.Side.ToString()
										+ "," + fill.ID.ToString()
										+ "," + fill.Lots.ToString()
										);
							}

							// create links and leg fill
							spPosition.Legs[instrument][fill.Side][id] = fill;

							// compute position
							BuyOrSell effSide;
							// effSide is the spread side recomputed below. Weight +1 with a leg
							// buy, or weight -1 with a leg sell, gives buy. For example, weight -1
							// with a leg buy gives sell. Only the sign of the weight matters here.
							int legWeight = spInstrument.Legs[instrument];
							if (legWeight > 0 && fill.Side == BuyOrSell.buy || legWeight < 0 && fill.Side == BuyOrSell.sell) {
								effSide = BuyOrSell.buy;
							} else {
								// both sell the spread or buy the spread will result in selling of this instrument
								effSide = BuyOrSell.sell;
							}

							// compute spread position
							if (!isBatch) {
								// In batch mode the spread position waits for RecomputePositions,
								// which covers spread positions as well.
								spPosition.RecomputePosition(effSide, isHedge);
							}
						} else { // simple open, no need to traverse other leg instruments
								 // save simple fill
							position.SimpleFills[fill.Side][id] = fill;

							// compute position
							if (!isBatch) {
								position.RecomputePosition(side, isHedge);
								this.PrintPosition(position, isHedge);
							}
							if (ENABLE_TRACE) {
								System.Diagnostics.Trace.WriteLine(
										"CTP Position Manager Simple Fill Open: "
										+ fill.Instrument.CFN.ToString()
										+ "," + fill.IsHedge.ToString()
										+ "," + fill.Side.ToString()
										+ "," + fill.ID.ToString()
										+ "," + fill.Lots.ToString()
										);
							}
						}
					} else { // close 
						// Any OC other than open lands here, so close and closeToday both consume
						// fills on the opposite side, and the closing fill itself is never stored.
						BuyOrSell toMatch;
						if (fill.Side == BuyOrSell.buy)
							toMatch = BuyOrSell.sell;
						else
							toMatch = BuyOrSell.buy;

						// qty to match
						int res = lots;
						// date type
						FillDateType toMatchDateType = FillDateType.any;
						// Where the exchange keeps the distinction, a plain close matches only
						// previous-day fills. closeToday, and any other non-open flag, matches
						// only fills whose DateType is normal. Elsewhere, date type is ignored.
						if (Constants.IsCloseTodayAllowed(exchangeName)) {
							if (OC == OpenOrClose.close)
								toMatchDateType = FillDateType.previous;
							else
								toMatchDateType = FillDateType.normal;
						}
						// match the same type
						SortedDictionary<long, CTPFill> fillDict = position.SimpleFills[toMatch];
						// The first pass takes simple fills of the closing fill's hedge type only.
						// Fully used fills stay in the dictionary with Lots 0, where Math.Min
						// takes nothing from them.
						foreach (var kv in fillDict) {
							if (fill.IsHedge == kv.Value.IsHedge) {
								if (toMatchDateType == FillDateType.any || toMatchDateType == kv.Value.DateType) {
									int qty = Math.Min(res, kv.Value.Lots);
									// openPxTotal is always the buy-side amount and closePxTotal
									// the sell-side amount. For example, a buy of 3 at 95 closing
									// a short opened at 100 gives 285 and 300, adding 15 ×
									// OnePoint of profit.
									double openPxTotal = fill.Side == BuyOrSell.buy ? price * qty : kv.Value.Price * qty;
									double closePxTotal = fill.Side == BuyOrSell.sell ? price * qty : kv.Value.Price * qty;
									closedPL += (closePxTotal - openPxTotal) * instrument.OnePoint;
									res -= qty;
									kv.Value.Lots -= qty;
									if (ENABLE_TRACE) {
										System.Diagnostics.Trace.WriteLine(
											"CTP Position Manager Simple Fill Close: "
											+ kv.Value.Instrument.CFN.ToString()
											+ "," + kv.Value.IsHedge.ToString()
											+ "," + kv.Value.Side.ToString()
											+ "," + kv.Value.ID.ToString()
											+ "," + qty.ToString()
										);
									}
									if (res == 0)
										break;
								}
							}
						}
						// match any type
						if (res > 0) { // more to close
							foreach (var kv in fillDict) {
								if (toMatchDateType == FillDateType.any || toMatchDateType == kv.Value.DateType) {
									int qty = Math.Min(res, kv.Value.Lots);
									double openPxTotal = fill.Side == BuyOrSell.buy ? price * qty : kv.Value.Price * qty;
									double closePxTotal = fill.Side == BuyOrSell.sell ? price * qty : kv.Value.Price * qty;
									closedPL += (closePxTotal - openPxTotal) * instrument.OnePoint;
									res -= qty;
									kv.Value.Lots -= qty;
									if (ENABLE_TRACE) {
										System.Diagnostics.Trace.WriteLine(
											"CTP Position Manager Simple Fill Close: "
											+ kv.Value.Instrument.CFN.ToString()
											+ "," + kv.Value.IsHedge.ToString()
											+ "," + kv.Value.Side.ToString()
											+ "," + kv.Value.ID.ToString()
											+ "," + qty.ToString()
										);
									}
									if (res == 0)
										break;
								}
							}
						}
						// spread checked in any types
						if (res > 0) {
							// record leg positions to destroy
							Dictionary<CTPInstrumentInfo, int> legsToDestroy = new Dictionary<CTPInstrumentInfo, int>();
							// record spread to destroy
							// handle spread fill
							// find spread position 
							Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>> spreadFillLookup;
							// With no spread fills for this instrument, an empty dictionary makes
							// the loop below do nothing.
							SortedDictionary<long, CTPFill> spreadFillDict = this.spreadFills.TryGetValue(instrument, out spreadFillLookup) ? spreadFillLookup[toMatch] : new SortedDictionary<long, CTPFill>();
							// because we will delete the item in the dictionary, save to delete list
							// (key is position. value is list of fill to be deleted)
							Dictionary<CTPInstrumentInfo, Dictionary<BuyOrSell, List<long>>> spreadFillsToDestroy =
								new Dictionary<CTPInstrumentInfo, Dictionary<BuyOrSell, List<long>>>();
							foreach (var kv in spreadFillDict) {
								if (toMatchDateType == FillDateType.any || toMatchDateType == kv.Value.DateType) {
									int qty = Math.Min(res, kv.Value.Lots);
									double openPxTotal = fill.Side == BuyOrSell.buy ? price * qty : kv.Value.Price * qty;
									double closePxTotal = fill.Side == BuyOrSell.sell ? price * qty : kv.Value.Price * qty;
									closedPL += (closePxTotal - openPxTotal) * instrument.OnePoint;
									res -= qty;
									kv.Value.Lots -= qty;
									// An emptied spread fill is only queued here; it is removed
									// from spreadFills after the enumeration ends.
									if (kv.Value.Lots == 0) {
										Dictionary<BuyOrSell, List<long>> fillsToDestroy;
										if (false == spreadFillsToDestroy.TryGetValue(instrument, out fillsToDestroy)) {
											fillsToDestroy = new Dictionary<BuyOrSell, List<long>>();
											fillsToDestroy[BuyOrSell.buy] = new List<long>();
											fillsToDestroy[BuyOrSell.sell] = new List<long>();
											spreadFillsToDestroy[instrument] = fillsToDestroy;
										}
										fillsToDestroy[kv.Value.Side].Add(kv.Value.ID);
									}
									// update leg positions
									int legLots = 0;
									// Quantities add up per spread instrument. Closing 2 lots
									// against one of its fills and 1 against another records 3 for
									// that spread.
									if (false == legsToDestroy.TryGetValue(kv.Value.SPInstrument, out legLots)) {
										legLots = 0;
									}
									legLots += qty;
									legsToDestroy[kv.Value.SPInstrument] = legLots;
									if (ENABLE_TRACE) {
										System.Diagnostics.Trace.WriteLine(
											"CTP Position Manager Spread Fill Close: "
											+ kv.Value.Instrument.CFN.ToString()
											+ "," + kv.Value.IsHedge.ToString()
											+ "," + kv.Value.Side.ToString()
											+ "," + kv.Value.ID.ToString()
											+ "," + qty.ToString()
										);
										System.Diagnostics.Trace.WriteLine(
											"CTP Position Manager Destroy SP: "
											+ kv.Value.SPInstrument
											+ "," + qty.ToString()
										);
									}
									if (res == 0)
										break;
								}
							}
							// Its keys name the other legs that gave up lots and are recomputed at
							// the end; the values stay 0 and are never read.
							Dictionary<CTPInstrumentInfo, int> destroyedLegs = new Dictionary<CTPInstrumentInfo, int>();
							// For each spread touched, the same lot count is taken off that
							// spread's other legs and re-filed as simple fills on those legs, so
							// those lots still count as plain positions there.
							foreach (var kv in legsToDestroy) {
								CTPPosition destroyPosition = this.positions[kv.Key];
								BuyOrSell closeSide;
								int legWeight = kv.Key.Legs[instrument];
								// closeSide equals the effSide that the consumed spread fills had
								// when opened. The spread position is therefore recomputed on the
								// side it was built on, for example sell for a buy close of a
								// weight +1 leg.
								if (legWeight > 0 && fill.Side == BuyOrSell.buy || legWeight < 0 && fill.Side == BuyOrSell.sell) {
									closeSide = BuyOrSell.sell; // close from spread buy close
								} else {
									closeSide = BuyOrSell.buy;
								}
								foreach (var leg2p in destroyPosition.Legs) {
									CTPInstrumentInfo leg2 = leg2p.Key;
									if (leg2 == instrument) {
										continue; // leg to close
									}
									BuyOrSell legSide;
									// A positive-weight leg holds buys for a bought spread and
									// sells for a sold one. A negative-weight leg holds the
									// reverse, and legSide selects the fills matching closeSide.
									if (kv.Key.Legs[leg2] > 0 && closeSide == BuyOrSell.buy || kv.Key.Legs[leg2] < 0 && closeSide == BuyOrSell.sell) {
										legSide = BuyOrSell.buy; // close from spread buy close
									} else {
										legSide = BuyOrSell.sell;
									}
									SortedDictionary<long, CTPFill> destroyFillDict = leg2p.Value[legSide];
									// Every other leg gives up exactly the lot count closed on
									// this leg, whatever the size of its weight. Closing 3 lots
									// here unwinds 3 lots of each other leg.
									int destroyRes = kv.Value;
									destroyedLegs[leg2] = 0;
									foreach (CTPFill destroyFill in destroyFillDict.Values) {
										int qty = Math.Min(destroyRes, destroyFill.Lots);
										destroyFill.Lots -= qty;
										destroyRes -= qty;
										if (ENABLE_TRACE) {
											System.Diagnostics.Trace.WriteLine(
												"CTP Position Manager Spread Fill Destroy: "
												+ destroyFill.Instrument.CFN.ToString()
												+ "," + destroyFill.IsHedge.ToString()
												+ "," + destroyFill.Side.ToString()
												+ "," + destroyFill.ID.ToString()
												+ "," + qty.ToString()
											);
										}

										// create simple fill
										CTPPosition createPosition;
										if (false == this.positions.TryGetValue(destroyFill.Instrument, out createPosition)) {
											createPosition = new CTPPosition(destroyFill.Instrument);
											this.positions[destroyFill.Instrument] = createPosition;
										}

										CTPFill destroyFillNew;
										bool createFill = false;
										// A simple fill already holding this ID and side on the
										// leg's position receives the unwound lots. Otherwise a
										// new simple fill copies the spread fill's ID, prices and
										// dates, and has SPInstrument cleared.
										if (false == createPosition.SimpleFills[destroyFill.Side].TryGetValue(destroyFill.ID,out destroyFillNew)) {
											createFill = true;
										}
										if (createFill) {
											destroyFillNew = new CTPFill();
											destroyFillNew.ID = destroyFill.ID;
											destroyFillNew.Type = SpreadType.simple;
											destroyFillNew.DateType = destroyFill.DateType;
											destroyFillNew.Instrument = destroyFill.Instrument;
											destroyFillNew.Side = destroyFill.Side;
											destroyFillNew.OC = destroyFill.OC;
											destroyFillNew.Lots = qty;
											destroyFillNew.Price = destroyFill.Price;
											destroyFillNew.OpenPrice = destroyFill.OpenPrice;
											destroyFillNew.SPInstrument = null;
											destroyFillNew.IsHedge = destroyFill.IsHedge;
											createPosition.SimpleFills[destroyFill.Side][destroyFill.ID]
												= destroyFillNew;
										} else {
											destroyFillNew.Lots += qty;
										}

										// The emptied leg fill is queued under leg2, since its
										// entry in spreadFills sits under the leg instrument, not
										// under the spread.
										if (destroyFill.Lots == 0) {
											// if destroy completed, just remove it
											Dictionary<BuyOrSell, List<long>> fillsToDestroy;
											if (false == spreadFillsToDestroy.TryGetValue(leg2, out fillsToDestroy)) {
												fillsToDestroy = new Dictionary<BuyOrSell, List<long>>();
												fillsToDestroy[BuyOrSell.buy] = new List<long>();
												fillsToDestroy[BuyOrSell.sell] = new List<long>();
												spreadFillsToDestroy[leg2] = fillsToDestroy;
											}
											fillsToDestroy[destroyFill.Side].Add(destroyFill.ID);
										}
										if (destroyRes == 0) {
											break;
										}
									}
								}
								// The spread position is recomputed only for closeSide and the
								// closing fill's hedge type.
								destroyPosition.RecomputePosition(closeSide, isHedge);
							}

							// clean up spread fill 
							foreach (CTPInstrumentInfo destroySP in spreadFillsToDestroy.Keys) {
								Dictionary<BuyOrSell, SortedDictionary<long, CTPFill>> fillDict2 =
									spreadFills[destroySP];
								List<long> destroyList = spreadFillsToDestroy[destroySP][BuyOrSell.buy];
								foreach (var id2 in destroyList) {
									fillDict2[BuyOrSell.buy].Remove(id2);
								}
								destroyList = spreadFillsToDestroy[destroySP][BuyOrSell.sell];
								foreach (var id2 in destroyList) {
									fillDict2[BuyOrSell.sell].Remove(id2);
								}
							}

							// clean up leg positions 
							foreach (CTPInstrumentInfo destroySP in destroyedLegs.Keys) {
								this.positions[destroySP].RecomputePosition(BuyOrSell.buy, isHedge);
								this.positions[destroySP].RecomputePosition(BuyOrSell.sell, isHedge);
								PrintPosition(positions[destroySP], isHedge);
							}
						}
						// Profit from all three passes lands under the closing fill's hedge type
						// and on this instrument's position, including the lots unwound from
						// spreads.
						position.ClosedPL[isHedge]+= closedPL;
						foreach (HedgeType hedgeType in Enum.GetValues(typeof(HedgeType))) {
							position.RecomputePosition(toMatch, hedgeType);   // the match of any type may have closed lots of another hedge type
						}
					} // else of fill open or close
				} // lock
			} catch (Exception ex) {
				// The warning names the contract as exchange\contract\date; the exception text
				// goes only to the trace output.
				MessageBox.Show(
					"Position may not be displayed correctly: "
						+ exchangeName + "\\" + contractName + "\\" + contractDate, 
					"Warning"
				);
				Trace.WriteLine("Exception when receive fill update: " + ex.ToString());
			}
		}

		/// <summary>
		/// Keeps per-instrument records of working orders so their unfilled close lots can be
		/// subtracted from available positions. An ID is recorded the first time it is seen; later
		/// updates only refresh Lots while the ID is still working, and the record goes once
		/// AmountFilled reaches Lots. A zero-lot first update marks the ID as seen without a
		/// record, so every later update for it is ignored. Contracts not yet registered are
		/// skipped.
		/// </summary>
		public void OrderUpdated(
			string id,
			string exchangeName, 
			string contractName,
			string contractDate,
			BuyOrSell side,
			List<OpenOrClose> OCs,
			int lots,
			HedgeType isHedge
			) {
			lock (this.positions) {
				ContractFullName CFN = new ContractFullName(exchangeName, contractName, contractDate);

				CTPInstrumentInfo instrument;
				if (!this.instruments.TryGetValue(CFN, out instrument)) {
					// no need to handle instruments with no positions
					return;
				}

				CTPOrder record = null;

				// simple open orders
				if (null == instrument.Legs) {
					OrderRecords orderRecords;
					if (false == this.orders.TryGetValue(instrument, out orderRecords)) {
						orderRecords = new OrderRecords();
						this.orders[instrument] = orderRecords;
					}
					if (false == orderRecords.SeenOrders.Contains(id)) {
						orderRecords.SeenOrders.Add(id);
						// no need to save completed orders 
						if (lots == 0) {
							return;
						}
						record = new CTPOrder();
						record.ID = id;
						record.Instrument = instrument;
						record.Side = side;
						record.OC = OCs[0];
						record.IsHedge = isHedge;
						orderRecords.WorkingOrders[id] = record;
					} else {
						if (false == orderRecords.WorkingOrders.TryGetValue(id, out record)) {
							return;
						}
					}
					record.Lots = lots;
					// Lots no greater than the lots already filled removes the record. For
					// example, an update to 2 after 2 lots filled, or any update to 0.
					if (record.AmountFilled >= record.Lots) {
						// completed work
						orderRecords.WorkingOrders.Remove(id);
					}
				} else {
					// A spread order is recorded on each leg's own instrument under the same ID,
					// which is how FillReceived finds it when that leg fills. The side is kept for
					// positive-weight legs and flipped for negative-weight ones.
					foreach (var leg in instrument.Legs.Keys) {
						OrderRecords orderRecords;
						if (false == this.orders.TryGetValue(leg, out orderRecords)) {
							orderRecords = new OrderRecords();
							this.orders[leg] = orderRecords;
						}
						if (false == orderRecords.SeenOrders.Contains(id)) {
							orderRecords.SeenOrders.Add(id);
							// continue rather than return, so a zero-lot first update still marks
							// the ID as seen on every leg.
							if (lots == 0) {
								continue;
							}
							OpenOrClose OC;
							// A single flag applies to every leg. With two flags, OCs[1] applies
							// to negative-weight legs, and legs whose flag is open get no record.
							if (instrument.Legs[leg] > 0) {
								OC = OCs[0];
							} else if (OCs.Count > 1) {
								OC = OCs[1];
							} else {
								OC = OCs[0];
							}
							if (OC == OpenOrClose.open) {
								continue;
							}

							BuyOrSell effSide;
							if (instrument.Legs[leg] > 0) {
								effSide = side;
							} else {
								if (side == BuyOrSell.buy)
									effSide = BuyOrSell.sell;
								else
									effSide = BuyOrSell.buy;
							}

							record = new CTPOrder();
							record.ID = id;
							record.Instrument = leg;
							record.Side = effSide;
							record.OC = OC;
							record.IsHedge = isHedge;
							orderRecords.WorkingOrders[id] = record;
						} else {
							if (false == orderRecords.WorkingOrders.TryGetValue(id, out record)) {
								continue;
							}
						}
						record.Lots = lots;
						if (record.AmountFilled >= record.Lots) {
							// completed work
							orderRecords.WorkingOrders.Remove(id);
						}
					}
				}
			}
		}

		/// <summary>
		/// Computes the lots of one instrument and hedge type: the position's Lots and PrevLots,
		/// plus this instrument's open spread fills of that hedge type, minus unfilled lots of
		/// working close orders. Previous-day counts follow the same steps using PrevLots and
		/// previous-day spread fills. The results can be negative when close orders exceed what is
		/// held.
		/// </summary>
		public void GetTotalSimpleOpenPosition(
			CTPInstrumentInfo instrument,
			HedgeType isHedge,
			out int buys,
			out int sells,
			out int prevBuys,
			out int prevSells
		) {
			lock (this.positions) {
				buys = 0;
				sells = 0;
				prevBuys = 0;
				prevSells = 0;

				// simle fills
				CTPPosition position;
				if (this.positions.TryGetValue(instrument, out position)) {
					buys += position.Lots[isHedge][BuyOrSell.buy];
					sells += position.Lots[isHedge][BuyOrSell.sell];
					prevBuys += position.PrevLots[isHedge][BuyOrSell.buy];
					prevSells += position.PrevLots[isHedge][BuyOrSell.sell];
				}

				// spread fills
				Dictionary<BuyOrSell, System.Collections.Generic.SortedDictionary<long, CTPFill>> spreadFillLookup;
				if (ENABLE_TRACE) {
					Trace.WriteLine(
						"CTP Open Position for "
						+ instrument.CFN.ToString()
						+ " SIMPLE "
						+ buys.ToString()
						+ ","
						+ sells.ToString()
						+ ","
						+ prevBuys.ToString()
						+ ","
						+ prevSells.ToString()
					);
				}
				if (this.spreadFills.TryGetValue(instrument, out spreadFillLookup)) {
					foreach (var fill in spreadFillLookup[BuyOrSell.buy].Values)
						if (fill.IsHedge == isHedge) {
							buys += fill.Lots;
							if (fill.DateType == FillDateType.previous) {
								prevBuys += fill.Lots;
							}
						}
					foreach (var fill in spreadFillLookup[BuyOrSell.sell].Values)
						if (fill.IsHedge == isHedge) {
							sells += fill.Lots;
							if (fill.DateType == FillDateType.previous) {
								prevSells += fill.Lots;
							}
						}
				}
				if (ENABLE_TRACE) {
					Trace.WriteLine(
						"CTP Open Position for "
						+ instrument.CFN.ToString()
						+ " AFTER SPREAD "
						+ buys.ToString()
						+ ","
						+ sells.ToString()
						+ ","
						+ prevBuys.ToString()
						+ ","
						+ prevSells.ToString()
					);
				}

				// working orders
				OrderRecords orderRecords;
				if (this.orders.TryGetValue(instrument, out orderRecords)) {
					foreach (var order in orderRecords.WorkingOrders.Values)
						if (order.IsHedge == isHedge) {
							// amountLeft is clamped at zero, so an over-filled order adds nothing
							// back. For example, a buy close for 4 lots with 1 filled turns 10
							// sells into 7 and lowers prevSells by 3. closeToday lowers only the
							// total, and open orders change nothing.
							int amountLeft = Math.Max(0, order.Lots - order.AmountFilled);
							if (order.Side == BuyOrSell.buy) {
								if (order.OC == OpenOrClose.close) {
									sells -= amountLeft;
									prevSells -= amountLeft;
								} else if (order.OC == OpenOrClose.closeToday) {
									sells -= amountLeft;
								}

								// no need to handle open or close today for not shfe
							} else {
								if (order.OC == OpenOrClose.close) {
									buys -= amountLeft;
									prevBuys -= amountLeft;
								} else if (order.OC == OpenOrClose.closeToday) {
									buys -= amountLeft;
								}
							}
						}
				}
				if (ENABLE_TRACE) {
					Trace.WriteLine(
						"CTP Open Position for "
						+ instrument.CFN.ToString()
						+ " SUB ORDERS "
						+ buys.ToString()
						+ ","
						+ sells.ToString()
						+ ","
						+ prevBuys.ToString()
						+ ","
						+ prevSells.ToString()
					);
				}
			}
		}

		/// <summary>
		/// A simple contract is passed straight through. For a spread, each leg's counts are mapped
		/// to spread sides, with buys and sells swapped for negative weights, and the minimum over
		/// legs is kept. For example, leg A at +1 with 5 buys and leg B at -1 with 3 sells give 3
		/// spread buys. Unregistered contracts report zeros.
		/// </summary>
		public void GetTotalOpenPosition(
			string exchangeName,
			string contractName,
			string contractDate,
			HedgeType isHedge,
			out int buys,
			out int sells,
			out int prevBuys,
			out int prevSells
		) {
			lock (this.positions) {
				buys = 0;
				sells = 0;
				prevBuys = 0;
				prevSells = 0;

				ContractFullName CFN = new ContractFullName(exchangeName, contractName, contractDate);
				CTPInstrumentInfo instrument;
				if (false == this.instruments.TryGetValue(CFN, out instrument)) {
					// no need to handle instruments with no positions
					return;
				}

				// spread instrument
				if (null == instrument.Legs) {
					this.GetTotalSimpleOpenPosition(instrument, isHedge, 
						out buys,
						out sells,
						out prevBuys,
						out prevSells
					);
				} else {
					// Every count starts at int.MaxValue so the first leg's values become the
					// running minimum; a spread with an empty Legs map keeps int.MaxValue.
					buys = int.MaxValue;
					sells = int.MaxValue;
					prevBuys = int.MaxValue;
					prevSells = int.MaxValue;

					int thisBuys;
					int thisSells;
					int thisPrevBuys;
					int thisPrevSells;
					foreach (var leg2Ln in instrument.Legs) {
						if (leg2Ln.Value > 0) {
							this.GetTotalSimpleOpenPosition(leg2Ln.Key, isHedge, 
								out thisBuys, 
								out thisSells,
								out thisPrevBuys,
								out thisPrevSells
							);
						} else {
							this.GetTotalSimpleOpenPosition(leg2Ln.Key, isHedge, 
								out thisSells,
								out thisBuys,
								out thisPrevSells,
								out thisPrevBuys
							);
						}
						buys  = Math.Min(buys, thisBuys);
						sells = Math.Min(sells, thisSells);
						prevBuys = Math.Min(prevBuys, thisPrevBuys);
						prevSells = Math.Min(prevSells, thisPrevSells);
					}
				}
			}
		}

		/// <summary>
		/// Reports lots, average prices, and unrealized and closed profit for one contract and
		/// hedge flag. Only the exact strings Speculation and Hedge are recognized; any other
		/// value, null included, means arbitrage. Unregistered contracts and contracts with no
		/// position return all zeros.
		/// </summary>
		public void GetConsolidatedPosition(
			string exchangeName,
			string contractName,
			string contractDate,
			string hedgeFlag,
			out int buys,
			out int sells,
			out double buyPrice,  // avg price
			out double sellPrice, // avg price
			out double buyPriceOpen,  // open avg price
			out double sellPriceOpen, // open avg price
			out double UnPL,
			out double closedPL
		) {
			lock (this.positions) {
				buys = 0;
				sells = 0;
				buyPrice = 0.0;
				sellPrice = 0.0;
				buyPriceOpen = 0.0;
				sellPriceOpen = 0.0;
				UnPL = 0.0;
				closedPL = 0.0;
				ContractFullName CFN = new ContractFullName(exchangeName, contractName, contractDate);
				CTPInstrumentInfo instrument;
				if (false == this.instruments.TryGetValue(CFN, out instrument)) {
					// no need to handle instruments with no positions
					return;
				}
				CTPPosition position;
				if (false == this.positions.TryGetValue(instrument, out position)) {
					// no need to handle instruments with no positions
					return;
				}

				HedgeType hedgeType = hedgeFlag == "Speculation"
					? HedgeType.speculation
					: hedgeFlag == "Hedge"
					? HedgeType.hedge
					: HedgeType.arbitrage;

				// compute position and avg price
				this.GetPositionStats(position, hedgeType, out buys, out sells, out buyPrice, out sellPrice, out buyPriceOpen, out sellPriceOpen);
				// closedPL is reported only for simple instruments; spread queries leave it at 0.
				if (null == instrument.Legs) {
					// simple instrument
					closedPL = position.ClosedPL[hedgeType];
					// UnPL stays 0 until a last price arrives. For example, 2 buys averaging 100
					// with a last price of 104 and OnePoint 10 add 2 × 4 × 10 = 80, and sells gain
					// when the last price is below sellPrice.
					if (instrument.LastPrice != double.MaxValue) {
						UnPL += buys * (instrument.LastPrice - buyPrice) * instrument.OnePoint;
						UnPL += sells * (sellPrice - instrument.LastPrice) * instrument.OnePoint;
					}
				} else {
					// spread instrument
					// compute leg 1
					CTPInstrumentInfo leg1 = null; 
					foreach (var leg2Ln in instrument.Legs) {
						if (leg2Ln.Value > 0) {
							leg1 = leg2Ln.Key;
							break;
						}
					}

					if (instrument.LastPrice != double.MaxValue) {
						UnPL += buys * (instrument.LastPrice - buyPrice) * leg1.OnePoint;
						UnPL += sells * (sellPrice - instrument.LastPrice) * leg1.OnePoint;
					}
				} // else spread instrument
			}
		}

		/// <summary>
		/// Returns PrevLots for the hedge type exactly as stored on the position, without the
		/// spread-fill and working-order adjustments of GetTotalSimpleOpenPosition. The flag
		/// mapping and zero results for unknown contracts follow GetConsolidatedPosition.
		/// </summary>
		public void GetPreviousBuysSells(
			string exchangeName,
			string contractName,
			string contractDate,
			string hedgeFlag,
			out int buys,
			out int sells
		) {
			lock (this.positions) {
				buys = 0;
				sells = 0;
				ContractFullName CFN = new ContractFullName(exchangeName, contractName, contractDate);
				CTPInstrumentInfo instrument;
				if (false == this.instruments.TryGetValue(CFN, out instrument)) {
					// no need to handle instruments with no positions
					return;
				}
				CTPPosition position;
				if (false == this.positions.TryGetValue(instrument, out position)) {
					// no need to handle instruments with no positions
					return;
				}

				HedgeType hedgeType = hedgeFlag == "Speculation"
					? HedgeType.speculation
					: hedgeFlag == "Hedge"
					? HedgeType.hedge
					: HedgeType.arbitrage;

				if (false == position.PrevLots.ContainsKey(hedgeType)) {
					buys = sells = 0;
					return;
				}
				buys = position.PrevLots[hedgeType][BuyOrSell.buy];
				sells = position.PrevLots[hedgeType][BuyOrSell.sell];
			}
		}


		/// <summary>
		/// Each margin term is lots × average price × OnePoint × rate, and any rate still at
		/// double.MaxValue is skipped. For spreads on the five listed exchange names, each spread
		/// direction is charged only its largest leg margin. Spreads on other exchanges are charged
		/// the sum over all legs. Unknown contracts and contracts without a position return 0.
		/// </summary>
		public double GetConsolidatedMargin(
			string exchangeName,
			string contractName,
			string contractDate,
			string hedgeFlag
		) {
			lock (this.positions) {
				ContractFullName CFN = new ContractFullName(exchangeName, contractName, contractDate);
				CTPInstrumentInfo instrument;
				if (false == this.instruments.TryGetValue(CFN, out instrument)) {
					// no need to handle instruments with no positions
					return 0.0;
				}
				CTPPosition position;
				if (false == this.positions.TryGetValue(instrument, out position)) {
					// no need to handle instruments with no positions
					return 0.0;
				}

				HedgeType hedgeType = hedgeFlag == "Speculation"
				? HedgeType.speculation
				: hedgeFlag == "Hedge"
				? HedgeType.hedge
				: HedgeType.arbitrage;
				// compute position and avg price
				int buys, sells;
				double buyPrice, sellPrice, buyPriceOpen, sellPriceOpen;
				this.GetPositionStats(position, hedgeType, out buys, out sells, out buyPrice, out sellPrice, out buyPriceOpen, out sellPriceOpen);

				double margin = 0.0;
				if (null == instrument.Legs) {
					// simple
					if (instrument.MarginRateLong != double.MaxValue) {
						margin += buys * buyPrice * instrument.OnePoint * instrument.MarginRateLong;
					}
					if (instrument.MarginRateShort != double.MaxValue) {
						margin += sells * sellPrice * instrument.OnePoint * instrument.MarginRateShort;
					}
				} else if (exchangeName == "CZCE" || exchangeName == "DCE" || exchangeName == "SHFE"
					|| exchangeName == "INE"
					|| exchangeName == "GFEX") {
					// spread
					double spreadMarginLong = 0.0;
					double spreadMarginShort = 0.0;
					// A positive-weight leg puts its long margin in the long bucket and its short
					// margin in the short bucket; a negative-weight leg does the reverse. Each
					// bucket keeps only its largest value.
					foreach (var legInst2Pos in position.LegPositions) {
						CTPInstrumentInfo legInst = legInst2Pos.Key;
						CTPPosition legPos = legInst2Pos.Value;
						this.GetPositionStats(legPos, hedgeType, out buys, out sells, out buyPrice, out sellPrice, out buyPriceOpen, out sellPriceOpen);
						if (legInst.MarginRateLong != double.MaxValue) {
							double legMargin = buys * buyPrice * legInst.OnePoint * legInst.MarginRateLong;
							if (instrument.Legs[legInst] > 0) {
								if (legMargin > spreadMarginLong) {
									spreadMarginLong = legMargin;
								}
							} else {
								if (legMargin > spreadMarginShort) {
									spreadMarginShort = legMargin;
								}
							}
						}
						if (legInst.MarginRateShort != double.MaxValue) {
							double legMargin = sells * sellPrice * legInst.OnePoint * legInst.MarginRateShort;
							if (instrument.Legs[legInst] > 0) {
								if (legMargin > spreadMarginShort) {
									spreadMarginShort = legMargin;
								}
							} else {
								if (legMargin > spreadMarginLong) {
									spreadMarginLong = legMargin;
								}
							}
						}
					}
					// For example, leg A at +1 with 2 long lots at 100, OnePoint 10 and rate 0.1
					// gives 200. Leg B at -1 with 2 short lots at 90 gives 180. Both go to the
					// long bucket, so margin is max(200, 180) = 200, where the summing branch
					// would give 380.
					margin = spreadMarginLong + spreadMarginShort;
				} else {
					// spread
					foreach (var legInst2Pos in position.LegPositions) {
						CTPInstrumentInfo legInst = legInst2Pos.Key;
						CTPPosition legPos = legInst2Pos.Value;
						this.GetPositionStats(legPos, hedgeType, out buys, out sells, out buyPrice, out sellPrice, out buyPriceOpen, out sellPriceOpen);
						if (legInst.MarginRateLong != double.MaxValue) {
							margin += buys * buyPrice * legInst.OnePoint * legInst.MarginRateLong;
						}
						if (legInst.MarginRateShort != double.MaxValue) {
							margin += sells * sellPrice * legInst.OnePoint * legInst.MarginRateShort;
						}
					}
				}
				return margin;
			}
		}

		/// <summary>
		/// Reads lots and average prices for one hedge type from the position, reporting 0.0 prices
		/// for any side whose lot count is zero.
		/// </summary>
		void GetPositionStats(CTPPosition position, HedgeType hedgeFlag,
			out int buys,
			out int sells,
			out double buyPrice,  // avg price
			out double sellPrice, // avg price
			out double buyPriceOpen,  // open avg price
			out double sellPriceOpen // open avg price
			) {
			// position
			buys = position.Lots[hedgeFlag][BuyOrSell.buy];
			sells = position.Lots[hedgeFlag][BuyOrSell.sell];
			buyPrice = buys != 0 ? position.AvgPrice[hedgeFlag][BuyOrSell.buy] : 0.0;
			sellPrice = sells != 0 ? position.AvgPrice[hedgeFlag][BuyOrSell.sell] : 0.0;
			buyPriceOpen = buys != 0 ? position.AvgPriceOpen[hedgeFlag][BuyOrSell.buy] : 0.0;
			sellPriceOpen = sells != 0 ? position.AvgPriceOpen[hedgeFlag][BuyOrSell.sell] : 0.0;
		}
		/// <summary>
		/// Prices for unregistered contracts are dropped. An instrument registered or force-updated
		/// afterwards keeps double.MaxValue, with no unrealized profit, until the next price
		/// update.
		/// </summary>
		public void LastPriceUpdated(
			string exchangeName,
			string contractName,
			string contractDate,
			double lastPrice
		) {
			CTPInstrumentInfo instrument;
			if (false == this.instruments.TryGetValue(new ContractFullName(exchangeName, contractName, contractDate), out instrument)) {
				// no need to handle instruments with no positions
				return;
			}

			instrument.LastPrice = lastPrice;
		}

		/// <summary>
		/// Positions are never removed from this dictionary, so the list also includes instruments
		/// touched only by zero-lot fills or fully closed since.
		/// </summary>
		public List<String> GetActivePositions() {
			List<string> res = new List<string>();
			lock (this.positions) {
				foreach (CTPInstrumentInfo instInfo in this.positions.Keys) {
					res.Add(instInfo.CFN.ToString());
				}
			}
			return res;
		}
		#endregion
	}
}
