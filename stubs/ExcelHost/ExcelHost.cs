// Stand-in for Excel: plays Excel's part for the ExcelPriceRTD add-in (008) and no more, against the gateway
// stand-in (stubs/Gateway) on 127.0.0.1:56788/56789. It evaluates lanverel(exchange, commodity, maturity, field)
// cells through ExcelDna's XlCall.RTD, hands VBA-style callbacks to SetOrderCallBack / SetFillCallBack as function
// pointers (long and short syntax), places, amends and cancels orders, and lets the WinForms timers run, as Excel's
// message loop would. It prints the cell values and the callback lines it receives.
//   ExcelHost.exe [exchange commodity maturity account]      (defaults SHFE rb 2705 8001)
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ExcelPriceRTD;

namespace ExcelHost
{
    static class Program
    {
        static readonly string[] Fields = { "bid", "bidvol", "offer", "offervol", "last", "lastvol", "total", "stl" };

        // The VBA functions; kept here so that their pointers stay valid.
        static readonly CallBackOrderUpdate OrderLong = (status, orderID, account, clientOrderID, exchange, contract, date, side, type, lots, price1, price2,
            fillLots, fillAveragePrice, currentLots, openClose, hedge) =>
        {
            Console.WriteLine("order callback: {0} {1} {2} {3} {4}\\{5}\\{6} {7} {8} {9}@{10} filled {11}@{12}", status, clientOrderID, orderID, account,
                exchange, contract, date, side, type, lots, price1, fillLots, fillAveragePrice);
            return true;
        };
        static readonly CallBackFillUpdate FillLong = (fillID, orderID, clientOrderID, account, exchange, contract, date, side, lots, price, time, openClose, hedge) =>
        {
            Console.WriteLine("fill callback: {0} {1} {2} {3}\\{4}\\{5} {6} {7}@{8} {9} {10}", fillID, clientOrderID, account, exchange, contract, date, side, lots, price, openClose, hedge);
            return true;
        };
        static readonly CallBackShortSyntax OrderShort = text => { Console.WriteLine("order callback (short): " + text.Replace('\x1f', '|')); return true; };
        static readonly CallBackShortSyntax FillShort = text => { Console.WriteLine("fill callback (short): " + text.Replace('\x1f', '|')); return true; };

        [STAThread]
        static void Main(string[] args)
        {
            string exchange = args.Length > 3 ? args[0] : "SHFE", commodity = args.Length > 3 ? args[1] : "rb";
            string maturity = args.Length > 3 ? args[2] : "2705", account = args.Length > 3 ? args[3] : "8001";

            for (int i = 0; i < 3; i++)
            {
                foreach (string field in Fields)
                {
                    Console.Write("{0}={1} ", field, ExcelFunctionWrapper.lanverel(exchange, commodity, maturity, field));
                }
                Console.WriteLine();
                Pump(1500);
            }

            string api = ExcelFunctionWrapper.ConnectMT("XL", 1);
            Console.WriteLine("ConnectMT: " + api);
            Console.WriteLine("AddOrder with side X: " + ExcelFunctionWrapper.AddOrder(api, account, exchange, commodity, maturity, "Limit", "X", 1, "1", "", "Open", "S"));
            foreach (bool shortSyntax in new[] { false, true })
            {
                ExcelFunctionWrapper.SetOrderCallBack(api, Address(shortSyntax ? (Delegate)OrderShort : OrderLong), shortSyntax ? "status,clientorderid,orderid,lots,filled,averageprice" : "");
                ExcelFunctionWrapper.SetFillCallBack(api, Address(shortSyntax ? (Delegate)FillShort : FillLong), shortSyntax ? "fillid,clientorderid,lots,price" : "");
                string id = ExcelFunctionWrapper.AddOrder(api, account, exchange, commodity, maturity, "Limit", "B", 1, "1", "", "Open", "S");
                Console.WriteLine("AddOrder: " + id);
                Pump(2500);
                Console.WriteLine("AmendOrder: " + ExcelFunctionWrapper.AmendOrder(api, id, 2, "999999", ""));
                Pump(2500);
            }
            string working = ExcelFunctionWrapper.AddOrder(api, account, exchange, commodity, maturity, "Limit", "S", 1, "999999", "", "Open", "S");
            Console.WriteLine("AddOrder: " + working);
            Pump(2500);
            Console.WriteLine("CancelOrder: " + ExcelFunctionWrapper.CancelOrder(api, working));
            Pump(2500);
            ExcelFunctionWrapper.Disconnect(api);
            Console.WriteLine("Disconnect");
        }

        // VBA's AddressOf: a function pointer, which Excel hands over as a number
        static object Address(Delegate function)
        {
            return (double)Marshal.GetFunctionPointerForDelegate(function).ToInt64();
        }

        // Excel's message loop, which runs the add-in's WinForms timers
        static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
