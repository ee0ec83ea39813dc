using System.Collections.Generic;
using Lanverel.API.ProtoBufNet;

namespace TradingPlatformCommons
{
    /// <summary>
    /// It's the caller's responsibility to make sure the Update functions are called in chronological order.
    /// <Positions key="buyOrSell-hedgeFlag-cfn">
    /// </Positions>
    /// <orderID2WorkingLots key="orderID value="working lots">
    /// </orderID2WorkingLots>
    /// avePrice: 0 on action
    /// margin, com, pl, uplpl on real order 因为不知道Cposition到底是多少
    ///  0 on action 因为 fillID  和  orderID在code里似乎没有match起来。 似乎需要一个dictionary？？？
    /// </summary>
    public class PositionData
    {
        /// <summary>
        /// May be null; LogText then discards the text.
        /// </summary>
        readonly ModuleTextFileLog Logger;

        public void LogText(string text)
        {
            if (Logger != null)
            {
                Logger.LogText(text);
            }
        }

        // Data
        /// <summary>
        /// key: string
        /// value: 包含了cfn买卖套保的信息
        /// </summary>
        Dictionary<string, Position> Positions = new Dictionary<string, Position>();
        /// <summary>
        /// 需要更新
        /// key: string
        /// value: int
        /// </summary>
        Dictionary<string, int> orderID2WorkingLots = new Dictionary<string, int>();
        /// <summary>
        /// Not emptied by Clear, so a fill ID is applied at most once for the lifetime of this
        /// object.
        /// </summary>
        HashSet<string> seenFillIDs = new HashSet<string>();

        public PositionData(ModuleTextFileLog logger)
        {
            Logger = logger;
        }

        private Position CreateNewPosition(string cfn, OrderSides side, PositionType hedgeFlag, bool supportCT)
        {
            Position p = new Position(cfn, side, hedgeFlag, supportCT, this);
            // Overwrites any entry with the same key. Callers only get here after a failed lookup.
            Positions[p.Key] = p;
            LogText("[Positions] CreateNewPosition for " + cfn + ", " + side + ", " + hedgeFlag + ", supportCT=" + supportCT);
            return p;
        }

        public Position GetPosition(string key)
        {
            Position p = null;
            Positions.TryGetValue(key, out p);
            return p;
        }

        public Position GetPosition(string cfn, OrderSides side, PositionType hedgeFlag)
        {
            // The key is the side number, then the hedge-flag number, then cfn, with no separator.
            // It must match Position.Key, which every lookup in this class rebuilds by hand.
            string key = ((int)side).ToString() + ((int)hedgeFlag).ToString() + cfn;
            return GetPosition(key);
        }

        /// <summary>
        /// key: string 
        /// value: int
        /// </summary>
        /// <param name="orderInfo"></param>
        /// <returns></returns>
        public bool Update(pbOrderInfo orderInfo)
        {

            // Only closing orders change working lots; opening orders return false and leave all
            // state untouched.
            if (orderInfo.OpenClose != OrderOpenOrClose.Close
                && orderInfo.OpenClose != OrderOpenOrClose.CloseToday)
            {
                return false;
            }
            if (string.IsNullOrEmpty(orderInfo.OrderID))
            {
                LogText("[Positions] Shouldn't happen: can't find OrderID");
                return false;
            }

            int newWorkingLots;
            // Live or filled orders keep Lots - AmountFilled working (0 once fully filled). Any
            // other status releases all lots.
            if (orderInfo.Status == OrderStates.Filled || orderInfo.Status == OrderStates.Working
                || orderInfo.Status == OrderStates.Submitted
                )
            {
                newWorkingLots = orderInfo.Lots - orderInfo.AmountFilled;
            }
            else
            {
                newWorkingLots = 0;
            }
            if (newWorkingLots < 0)
            {
                LogText("[Positions] Shouldn't happen: newWorkingLots < 0, orderid = " + orderInfo.OrderID);
                return false;
            }

            // if .OrderID is missing from orderID2WorkingLots, but .OldOrderID is there, then MR .OrderID could be:
            //   - not-seen-yet
            //   OR
            //   - collateral damage - see below comment about MR .OrderID

            int oldWorkingLots = 0;
            bool knownOrderBefore = true;
            // TryGetValue zeroes oldWorkingLots on a miss. An order found under neither ID
            // therefore starts from 0, and any count is accepted.
            if (!orderID2WorkingLots.TryGetValue(orderInfo.OrderID, out oldWorkingLots))
            {
                // the MR is not a known one before - this starts the following two cases :
                //   - what we have seen is an update to a known order but with changed market rules, this update can come at
                //     any time (least likely before the "first" message from Onebox8 and AT on that specific MR .OrderID);
                //     in this case, record the MR .OrderID, and set "knownOrderBefore" to true
                //   OR
                //   - this is a unknown order which happened to be MR with .OldOrderID exists in orderID2WorkingLots; in this
                //     case, record the MR .OrderID, and set "knownOrderBefore" to false
                if (orderInfo.OldOrderID == null
                    || orderInfo.OldOrderID == orderInfo.OrderID
                    || !orderID2WorkingLots.TryGetValue(orderInfo.OldOrderID, out oldWorkingLots))
                    knownOrderBefore = false;
            }

            // For a known order, working lots may only fall. E.g. if the order is known at 3, an
            // update saying 5 is dropped without changing state.
            if (knownOrderBefore && oldWorkingLots < newWorkingLots)
            {
                // either:
                //   - duplicate change to already known order
                //   - change on orders corresponding to collateral damage due to MRs - this is discarded upon MR .OrderID comes, but can exist BEFORE the reception of MR .OrderID message; see TW Z00422300 (collateral damage copy) and Z00422333 (real order)
                LogText(string.Format("[Positions] obsolete order update: orderid={0}, oldOrderID={1}, newWorkingLots={2}, oldWorkingLots={3}, status={4}", orderInfo.OrderID, orderInfo.OldOrderID, newWorkingLots, oldWorkingLots, orderInfo.Status));
                return false;
            }

            // Moving the count from OldOrderID to OrderID keeps the same lots from being counted
            // under both IDs.
            orderID2WorkingLots[orderInfo.OrderID] = newWorkingLots;
            if (!string.IsNullOrEmpty(orderInfo.OldOrderID) && orderInfo.OldOrderID != orderInfo.OrderID)
            {
                orderID2WorkingLots.Remove(orderInfo.OldOrderID);
            }

            // Example: 5 working before and 2 now gives -3, which lowers the working closing lots
            // of the position.
            int deltaWorkingLots = newWorkingLots - oldWorkingLots;

            string cfn = orderInfo.ExchangeName + @"\" + orderInfo.ContractName + @"\" + orderInfo.ContractDate;
            // A closing order reduces the opposite side's holding, so a closing buy lands on the
            // sell position. This relies on OrderSides holding 0 and 1.
            OrderSides keySide = (OrderSides)(1 - (int)orderInfo.Side);
            string key = ((int)keySide).ToString() + ((int)orderInfo.HedgeFlag).ToString() + cfn;
            Position p;
            if (!Positions.TryGetValue(key, out p))
            {
                // Only SHFE and INE split close from close-today; every other exchange books
                // everything in the C buckets.
                bool supportCT = orderInfo.ExchangeName == "SHFE" || orderInfo.ExchangeName == "INE";
                p = CreateNewPosition(cfn, keySide, orderInfo.HedgeFlag, supportCT);
            }
            string text = "[Positions] order update orderID=" + orderInfo.OrderID + " causes such change to " + p.PrintableKey;
            // A CloseToday order on a position without CT support is booked as C.
            if (p.SupportCT && orderInfo.OpenClose == OrderOpenOrClose.CloseToday)
            {
                p.WorkingClosingCTPosition += deltaWorkingLots;
            }
            else
            {
                p.WorkingClosingCPosition += deltaWorkingLots;
            }
            LogText(text);
            return true;
        }

        public bool Update(pbFillInfo fillInfo)
        {
            // Fill ids already seen are ignored.
            if (!seenFillIDs.Add(fillInfo.BrokerFillID))
            {
                return false;
            }

            string cfn = fillInfo.ExchangeName + @"\" + fillInfo.ContractName + @"\" + fillInfo.ContractDate;
            OrderSides keySide;
            // Opening fills grow the same side. Closing fills shrink the opposite side, matching
            // the order path.
            if (fillInfo.OpenClose == OrderOpenOrClose.Open)
            {
                keySide = fillInfo.Side;
            }
            else //CLOSE or CLOSETODAY
            {
                keySide = (OrderSides)(1 - (int)fillInfo.Side);
            }
            string key = ((int)keySide).ToString() + ((int)fillInfo.HedgeFlag).ToString() + cfn;
            Position p;
            if (!Positions.TryGetValue(key, out p))
            {
                bool supportCT = fillInfo.ExchangeName == "SHFE" || fillInfo.ExchangeName == "INE";
                p = CreateNewPosition(cfn, keySide, fillInfo.HedgeFlag, supportCT);
            }
            LogText("[Positions] fill update brokerFillID=" + fillInfo.BrokerFillID + " causes such change to " + p.PrintableKey);

            // On CT exchanges, opening fills count as today's lots. On a non-CT position, a
            // CloseToday fill changes no count.
            if (p.SupportCT)
            {
                if (fillInfo.OpenClose == OrderOpenOrClose.Open)
                {
                    p.CTPositionOpened += fillInfo.Lots;
                }
                else if (fillInfo.OpenClose == OrderOpenOrClose.Close)
                {
                    p.CPositionOpened -= fillInfo.Lots;
                }
                else if (fillInfo.OpenClose == OrderOpenOrClose.CloseToday)
                {
                    p.CTPositionOpened -= fillInfo.Lots;
                }
            }
            else
            {
                if (fillInfo.OpenClose == OrderOpenOrClose.Open)
                {
                    p.CPositionOpened += fillInfo.Lots;
                }
                else if (fillInfo.OpenClose == OrderOpenOrClose.Close)
                {
                    p.CPositionOpened -= fillInfo.Lots;
                }
            }
            return true;
        }

        /// <summary>
        /// hardcoded in Positions: final priority is CT > C
        /// Parameters lead to specifications here to exchanges' market rules.
        /// </summary>
        /// <param name="autoOCMode"></param>
        /// <param name="OC"></param>
        /// <param name="orderLots"></param>
        /// <param name="key"></param>
        /// <param name="perContractPriority">3-element array which tells about exchange's priority of OC.
        /// This parameter is currently designed for SHFE and INE which support both CLOSE and CLOSETODAY.</param>
        /// <param name="orderid"></param>
        /// <returns></returns>
        public OrderOpenOrClose GetOC(int autoOCMode, OrderOpenOrClose OC, int orderLots, string cfn, PositionType hedgeFlag, OrderSides buyOrSell,
            string orderid, OrderOpenOrClose[] perContractPriority = null)
        {
            // DISABLED with an explicit OC passes that OC through. DISABLED with Auto falls
            // through to the automatic choice below.
            if (autoOCMode == AutoOCMode.DISABLED && OC != OrderOpenOrClose.Auto)
            {
                return OC;
            }
            if (autoOCMode == AutoOCMode.MANUAL && OC == OrderOpenOrClose.Open)
            {
                return OrderOpenOrClose.Open;
            }
            // Under the modes other than DISABLED, AUTO OC is the only one that can have auto trades.
            if (autoOCMode == AutoOCMode.MANUAL && OC == OrderOpenOrClose.Auto)
            {
                // 1 is the mode value that makes the branch below try CloseToday before Close.
                autoOCMode = 1;
            }

            // Derive Closable lot.
            OrderSides keySide = (OrderSides)(1 - (int)buyOrSell);
            string key = ((int)keySide).ToString() + ((int)hedgeFlag).ToString() + cfn;
            int closeable, closeableCT;
            Position p;
            if (!Positions.TryGetValue(key, out p))
            {
                // With no position there is nothing to close, so the result is Open, unless
                // orderLots is 0, where 0 >= 0 picks a close.
                closeable = closeableCT = 0;
            }
            else
            {
                // Closable counts go negative when working closes exceed holdings; a negative
                // count never covers a positive order.
                closeable = p.ClosableCPosition;
                if (p.SupportCT)
                {
                    closeableCT = p.ClosableCTPosition;
                }
                else
                {
                    closeableCT = 0;
                }
            }

            // Without priorities: CloseToday first if it applies and covers the order, then Close,
            // else Open. An order is matched whole and never split.
            if (perContractPriority == null)// The exchange does not support both close and closetoday
            {
                bool firstCloseCT = autoOCMode == 1 || (autoOCMode == AutoOCMode.MANUAL && OC == OrderOpenOrClose.CloseToday);
                if (firstCloseCT && closeableCT >= orderLots)
                {
                    LogText(string.Format(
                        "[Positions] to determine auto oc for orderid={0}, positionkey={1}, Closable={2}, ClosableCT={3}, autoOCMode={4}, OC={5}, orderLots={6}, result={7}", orderid, key, closeable, closeableCT, autoOCMode, OC, orderLots,
                        OrderOpenOrClose.CloseToday));
                    return OrderOpenOrClose.CloseToday;
                }
                else if (closeable >= orderLots)
                {
                    LogText(string.Format(
                        "[Positions] to determine auto oc for orderid={0}, positionkey={1}, Closable={2}, ClosableCT={3}, autoOCMode={4}, OC={5}, orderLots={6}, result={7}", orderid, key, closeable, closeableCT, autoOCMode, OC, orderLots,
                        OrderOpenOrClose.Close));
                    return OrderOpenOrClose.Close;
                }
                else
                {
                    LogText(string.Format(
                        "[Positions] to determine auto oc for orderid={0}, positionkey={1}, Closable={2}, ClosableCT={3}, autoOCMode={4}, OC={5}, orderLots={6}, result={7}", orderid, key, closeable, closeableCT, autoOCMode, OC, orderLots,
                        OrderOpenOrClose.Open));
                    return OrderOpenOrClose.Open;
                }
            }
            else
            {
                // perContractPriority must hold at least three entries.
                OrderOpenOrClose high = perContractPriority[0], medium = perContractPriority[1], low = perContractPriority[2];
                LogText("[OC] high = " + high + ", medium = " + medium + ", low = " + low + ", closeableCT = " + closeableCT + ", closableC = " + closeable);

                OrderOpenOrClose result;
                // A manual Close or CloseToday is honoured only if that bucket covers the whole
                // order; otherwise the exchange priority decides.
                if (autoOCMode == AutoOCMode.MANUAL
                    && ((OC == OrderOpenOrClose.CloseToday && closeableCT >= orderLots)
                        || (OC == OrderOpenOrClose.Close && closeable >= orderLots)))
                {
                    result = OC;
                }
                else if (high == OrderOpenOrClose.Open)
                {
                    result = OrderOpenOrClose.Open;
                }
                else if (high == OrderOpenOrClose.Close)//按开平仓类别决定优先级。 开平： C>CT>O 平开：CT>C>O
                {
                    // Example with high=Close and medium=CloseToday: closeable 2, closeableCT 5
                    // and 4 lots give CloseToday. With medium=Open the same numbers give Open.
                    if (closeable >= orderLots)
                    {
                        result = OrderOpenOrClose.Close;
                    }
                    else if (medium == OrderOpenOrClose.Open)
                    {
                        result = OrderOpenOrClose.Open;
                    }
                    else if (closeableCT >= orderLots)
                    {
                        result = OrderOpenOrClose.CloseToday;
                    }
                    else
                    {
                        result = OrderOpenOrClose.Open;
                    }
                }
                else//CLOSETODAY//按开平仓类别决定优先级。 开平： C>CT>O 平开：CT>C>O
                {
                    if (closeableCT >= orderLots)
                    {
                        result = OrderOpenOrClose.CloseToday;
                    }
                    else if (medium == OrderOpenOrClose.Open)
                    {
                        result = OrderOpenOrClose.Open;
                    }
                    else if (closeable >= orderLots)
                    {
                        result = OrderOpenOrClose.Close;
                    }
                    else
                    {
                        result = OrderOpenOrClose.Open;
                    }
                }

                LogText(string.Format("[Positions] to determine auto oc for cfn={0}, positionkey={1}, Closable={2}, ClosableCT={3}, autoOCMode={4}, OC={5}, orderLots={6}, result={7}", cfn, key, closeable, closeableCT, autoOCMode, OC, orderLots,
                    result));
                return result;
            }
        }

        /// <summary>
        /// Instead of letting the data structure silently modify itself upon Fills/Orders.
        /// (通过AT的实时position修正自己程序的position)
        /// </summary>
        /// <param name="cfn"></param>
        /// <param name="side"></param>
        /// <param name="hedgeFlag"></param>
        /// <param name="CPos"></param>
        /// <param name="CTPos"></param>
        /// <param name="margin"></param>
        /// <param name="commission"></param>
        /// <param name="pl"></param>
        /// <param name="UnPL"></param>
        /// <param name="avePrice"></param>
        /// <returns></returns>
        public Position Update(string cfn, OrderSides side, PositionType hedgeFlag,
     int CPos, int CTPos, double margin, double commission, double avePrice, double UnPL, double ClosePL)
        {
            // A platform snapshot replaces the counts built up locally from fills; working closing
            // lots are kept as they are.
            string key = ((int)side).ToString() + ((int)hedgeFlag).ToString() + cfn;
            Position p = GetPosition(key);
            if (p == null)
            {
                //假设格式总是EE\FF\GGG, 是支持shanghai的
                //这样猜可能实际上会有错误, 但目前只是用在CN里面, 所以暂时不怕
                string[] parts = cfn.Split('\\');
                // The exchange is taken from the first backslash-separated part of cfn. Any other
                // shape is treated as not supporting CT.
                bool supportCT = parts.Length == 3 && (parts[0] == "SHFE" || parts[0] == "INE");
                p = CreateNewPosition(cfn, side, hedgeFlag, supportCT);
            }

            p.SetPosition(CPos, CTPos);
            // SetPosition has already zeroed these. The snapshot is taken to include every fill so
            // far.
            p.CPositionOpened = 0;
            p.CTPositionOpened = 0;
            p.Margin = margin;
            p.Commission = commission;
            p.AvePrice = avePrice;
            p.UnPL = UnPL;
            p.PL = ClosePL;
            return p;
        }

        public void Clear()
        {
            // seenFillIDs is left intact, so fills already seen stay ignored after Clear.
            Positions.Clear();
            orderID2WorkingLots.Clear();
        }

        /// <summary>
        /// +字段调整的统一记录trace
        /// </summary>
        public class Position
        {
            public readonly bool SupportCT;
            public readonly string CFN;
            public readonly OrderSides BuyOrSell;
            public readonly PositionType HedgeFlag;
            private readonly PositionData Parent;
            System.DateTime _lastUpdateTimeOfSolidPosition;
            int _cposition;
            int _ctposition;
            //引入均价计算的权重。因为做市状态下，变换个交割月或者套保类型的情况不一样，这种情况下重置为0更加科学。
            //补充：均价为公共属性，可以直接港口读取。

            public double AvePrice;
            public int AvePriceWeight;
            public double OppAvePrice;
            public int OppAvePriceWeight;
            public double Margin;
            public double Commission;
            public double PL;
            public double UnPL;
            /// <summary>
            /// Working CLOSING (including CLOSETODAY if any) lots.
            /// Note that the actual working lots of this group could be CLOSING + OPEN because we don't know opening lots.
            /// Note: the controlling of ScalpingBaseQty is done incrementally, because working lots are assumed to be known (through either Order updates or Position updates).
            /// </summary>
            int _workingClosingCPosition;
            int _workingClosingCTPosition;
            /// <summary>
            /// Amount of closing fills during the local daily session, and scheduled to be included into the solid Position.
            /// Originally, the field SolidCPosition itself is used to hold this value, but is wrong because of
            /// the fact that more than one SendOrder (like closing orders in the same direction) can be accepted
            /// BEFORE the Fill reports for any of the closing orders reach the program.
            /// 
            /// The SolidCPositions will be reset after every Position report. So the meaning stays consistent.
            /// </summary>
            int _cPositionOpened;
            int _ctPositionOpened;

            void LogText(string text)
            {
                Parent.LogText(text);
            }

            public Position(string cfn, OrderSides side, PositionType hedgeFlag, bool supportCT, PositionData parent)
            {
                CFN = cfn;
                BuyOrSell = side;
                HedgeFlag = hedgeFlag;
                SupportCT = supportCT;
                Parent = parent;
                // This assignment goes through the logging setter, so Parent must be assigned
                // before this line.
                LastUpdateTimeOfSolidPosition = System.DateTime.Now;
            }

            /// <summary>
            /// Must produce the same string as the keys built by hand in PositionData.
            /// </summary>
            public string Key => ((int)BuyOrSell).ToString() + ((int)HedgeFlag).ToString() + CFN;

            public string PrintableKey => BuyOrSell + "|" + HedgeFlag + "|" + CFN;

            /// <summary>
            /// No requirement that the opposite side must have non-negative net position
            /// </summary>
            public string OppositeSideKey
            {
                get
                {
                    OrderSides side = (OrderSides)(1 - (int)BuyOrSell);
                    return ((int)side).ToString() + ((int)HedgeFlag).ToString() + CFN;
                }
            }
            public System.DateTime LastUpdateTimeOfSolidPosition
            {
                get
                {
                    return _lastUpdateTimeOfSolidPosition;
                }
                set
                {
                    LogText("[position] " + PrintableKey + " LastUpdateTimeOfSolidPosition changes from " + _lastUpdateTimeOfSolidPosition + " to " + value.ToString("HHmmss.fff"));
                    _lastUpdateTimeOfSolidPosition = value;
                }
            }

            /// <summary>
            /// Every setter below logs the old and new value through Parent before storing.
            /// </summary>
            public int CPosition
            {
                get
                {
                    return _cposition;
                }
                set
                {
                    LogText("[position] " + PrintableKey + " CPosition changes from " + _cposition + " to " + value);
                    _cposition = value;
                }
            }
            public int CTPosition
            {
                get
                {
                    return _ctposition;
                }
                set
                {
                    LogText("[position] " + PrintableKey + " CTPosition changes from " + _ctposition + " to " + value);
                    _ctposition = value;
                }
            }
            public int TotalPosition => CPosition + CTPosition;

            public int WorkingClosingCPosition
            {
                get
                {
                    return _workingClosingCPosition;
                }
                set
                {
                    LogText("[position] " + PrintableKey + " WorkingClosingCPosition changes from " + _workingClosingCPosition + " to " + value);
                    _workingClosingCPosition = value;
                }
            }
            public int WorkingClosingCTPosition
            {
                get
                {
                    return _workingClosingCTPosition;
                }
                set
                {
                    LogText("[position] " + PrintableKey + " WorkingClosingCTPosition changes from " + _workingClosingCTPosition + " to " + value);
                    _workingClosingCTPosition = value;
                }
            }

            public int CPositionOpened
            {
                get
                {
                    return _cPositionOpened;
                }
                set
                {
                    LogText("[position] " + PrintableKey + " CPositionOpened changes from " + _cPositionOpened + " to " + value);
                    _cPositionOpened = value;
                }
            }
            public int CTPositionOpened
            {
                get
                {
                    return _ctPositionOpened;
                }
                set
                {
                    LogText("[position] " + PrintableKey + " CTPositionOpened changes from " + _ctPositionOpened + " to " + value);
                    _ctPositionOpened = value;
                }
            }

            public int ClosableCPosition
            {
                get
                {
                    // Example: CPosition 10, CPositionOpened -2 after a closing fill, and 3 lots
                    // in working closes give 5.
                    int closable = CPosition + CPositionOpened - WorkingClosingCPosition;
                    LogText(string.Format("[position] for {0}, ClosableCPosition = CPosition + CPositionOpened - WorkingClosingCPosition = {1} + {2} - {3} = {4}",
                        PrintableKey, CPosition, CPositionOpened, WorkingClosingCPosition, closable));
                    return closable;
                }
            }

            public int ClosableCTPosition
            {
                get
                {
                    int closable = CTPosition + CTPositionOpened - WorkingClosingCTPosition;
                    LogText(string.Format("[position] for {0}, ClosableCTPosition = CTPosition + CTPositionOpened - WorkingClosingCTPosition = {1} + {2} - {3} = {4}",
                        PrintableKey, CTPosition, CTPositionOpened, WorkingClosingCTPosition, closable));
                    return closable;
                }
            }

            //来自Exchange/Positions的Position更新
            public void SetPosition(int cPos, int cTPos)
            {
                LogText("[position] for " + PrintableKey + " SetPosition: ");
                CPositionOpened = 0;
                CTPositionOpened = 0;
                // Without CT support, cTPos is ignored and CTPosition is forced to 0.
                if (SupportCT)
                {
                    CPosition = cPos;
                    CTPosition = cTPos;
                }
                else
                {
                    CPosition = cPos;
                    CTPosition = 0;
                }
                LastUpdateTimeOfSolidPosition = System.DateTime.Now;
            }

            /// <summary>
            /// 客户主动触发的重置。
            /// </summary>
            public void Zero()
            {
                LogText("[position] for " + PrintableKey + " Zero: ");
                // Working closing lots, AvePriceWeight and the opposite-price fields are left
                // unchanged.
                CPositionOpened = 0;
                CTPositionOpened = 0;
                CPosition = 0;
                CTPosition = 0;

                //以下字段不会随着执行而有权重累计。都是重置为0.
                AvePrice = 0;
                Margin = 0;
                Commission = 0;
                PL = 0;
                UnPL = 0;
                LastUpdateTimeOfSolidPosition = System.DateTime.Now;
            }

            /// <summary>
            /// Looks only at the snapshot amounts; opened and working counts are ignored.
            /// </summary>
            public bool IsZero => CPosition == 0 && CTPosition == 0;
            
            public void WriteInto(pbPositionInfo pb)
            {
                // Buys/Sells and the averages are assigned, while the money fields are added. A
                // buy and a sell position can therefore fill one pb, which must start at zero for
                // those sums.
                if(BuyOrSell == OrderSides.Buy)
                {
                    pb.Buys = TotalPosition;
                    // PrevBuys takes CPosition alone; Buys takes the total including CT lots.
                    pb.PrevBuys = CPosition;
                    pb.BuyAveragePrice = AvePrice;
                    pb.UnPL += UnPL;
                    pb.UsedMargin +=  Margin;
                    pb.Commission += Commission;
                    pb.StlUnPL += PL; //calculated on Close only, that's why it's not computed in unrealized P/L.
                    return;
                }
                pb.Sells = TotalPosition;
                pb.PrevSells = CPosition;
                pb.SellAveragePrice = AvePrice;
                pb.UnPL += UnPL;
                pb.UsedMargin += Margin;
                pb.Commission += Commission;
                pb.StlUnPL += PL; // calculated on Close only, that's why it's not computed in unrealized P/L.
            }
        }
    }
}
