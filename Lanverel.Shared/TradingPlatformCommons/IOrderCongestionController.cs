/*
 * Declares order submission taking the upstream wrapper as an untyped object, raw order fields, an
 * options map, a callback taking two strings and an OrderOrigin, and returning the order ID
 * through a ref string. The second overload differs only by a ManualResetEventSlim placed before
 * the origin.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TradingPlatformCommons
{
    public interface IOrderCongestionController
    {
        object AddOrder(object APIWrapperUpstream, string account, string exchangeName, string contractName, string contractDate, int iOrderType, string oc, SByte buyOrSell, int lots, string price1, string price2, string gtd, string isHedge, Dictionary<string, string> options, Action<string, string> updateOrderIDAction, OrderOrigin origin, ref string outOrderID);
        object AddOrder(object APIWrapperUpstream, string account, string exchangeName, string contractName, string contractDate, int iOrderType, string oc, SByte buyOrSell, int lots, string price1, string price2, string gtd, string isHedge, Dictionary<string, string> options, Action<string, string> updateOrderIDAction, ManualResetEventSlim waitBeforeSendOrder, OrderOrigin origin, ref string outOrderID);
    }
}
