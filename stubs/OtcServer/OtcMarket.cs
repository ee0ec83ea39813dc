// Stand-in for the OTC trading server (see OtcServer.cs): the trading side. It holds the users, accounts and
// contracts of its data file, moves each contract's price by whole ticks now and then, matches the orders of
// VirtualClient against those prices, and keeps accounts and positions. Messages use the client's XML format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Xml.Linq;
using Lanverel.API.ProtoBufNet;

namespace OtcServer
{
    public class OtcMarket
    {
        public static readonly string[] Currencies = { "USD", "SGD", "HKD", "EUR", "GBP", "JPY", "CAD", "AUD", "CHF", "NZD" };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public class Commodity
        {
            public string Exchange, Name, Currency, TickSize;
            public int TicksPerPoint, Decimals;
            public decimal Tick;
            public double PointValue, Margin, Commission;
        }

        public class Contract
        {
            public Commodity Commodity;
            public string Date, Expiry, LastTrade;
            public decimal Bid, Ask, Last, High, Low, Open, Close, PrevSettle;
            public uint LastQty, Total;
            public string Key { get { return Commodity.Exchange + "\\" + Commodity.Name + "\\" + Date; } }
        }

        public class User
        {
            public string Name, Password, Otp, SessionToken, DataSessionToken;
            public List<Account> Accounts = new List<Account>();
        }

        public class Account
        {
            public string Name;
            public User Owner;
            public Dictionary<string, double> Cash = Currencies.ToDictionary(c => c, c => 0.0);
            public double Finance, CutLevel, MarginCallLevel;
            public int TradeLimit, DayBuys, DaySells, Access;
        }

        public class Position
        {
            public Account Account;
            public Contract Contract;
            public int Net;
            public double AvgPrice, ClosedPL, Commission, Margin;
        }

        public class Order
        {
            public string ClientID, ServerID, UserName, Reason = "";
            public Account Account;
            public Contract Contract;
            public string Exchange, Name, Date, AccountName;
            public OrderSides Side;
            public OrderTypes Type;
            public OrderStates Status;
            public string Price1, Price2;
            public int Lots, Filled, SeqNo;
            public double FilledValue;
            public bool Triggered;
            public DateTime SubmitTime = DateTime.Now;
        }

        public class Fill
        {
            public string ID;
            public Order Order;
            public int Lots;
            public string Price;
            public DateTime Time = DateTime.Now;
        }

        public readonly object Lock = new object();
        public readonly string BaseCurrency;
        public readonly List<KeyValuePair<string, double>> Rates = new List<KeyValuePair<string, double>>();
        public readonly List<Commodity> Commodities = new List<Commodity>();
        public readonly Dictionary<string, Contract> Contracts = new Dictionary<string, Contract>();
        public readonly Dictionary<string, User> Users = new Dictionary<string, User>();
        readonly Dictionary<string, Position> m_positions = new Dictionary<string, Position>();
        readonly List<Order> m_orders = new List<Order>();
        readonly List<Fill> m_fills = new List<Fill>();
        readonly Random m_random = new Random();
        Timer m_mover;
        int m_nextID;

        // (user name, message): pushes a message to the user's connections
        public Action<string, string> SendToUser = (user, text) => { };
        // pushes a contract's new quote to its subscribers
        public Action<Contract> PriceChanged = c => { };

        public OtcMarket(string dataFile)
        {
            XElement root = XDocument.Load(dataFile).Root;
            BaseCurrency = (string)root.Attribute("baseCurrency");
            foreach (XElement x in root.Elements("Currency"))
            {
                Rates.Add(new KeyValuePair<string, double>((string)x.Attribute("code"), double.Parse((string)x.Attribute("rate"), Inv)));
            }
            foreach (XElement x in root.Elements("Commodity"))
            {
                var commodity = new Commodity
                {
                    Exchange = (string)x.Attribute("exchange"),
                    Name = (string)x.Attribute("name"),
                    Currency = (string)x.Attribute("currency"),
                    TickSize = (string)x.Attribute("tickSize"),
                    TicksPerPoint = (int)x.Attribute("ticksPerPoint"),
                    PointValue = double.Parse((string)x.Attribute("pointValue"), Inv),
                    Margin = double.Parse((string)x.Attribute("margin"), Inv),
                    Commission = double.Parse((string)x.Attribute("commission"), Inv),
                };
                commodity.Tick = decimal.Parse(commodity.TickSize, Inv);
                commodity.Decimals = (int)Math.Round(Math.Log10(commodity.TicksPerPoint));
                Commodities.Add(commodity);
                decimal price = decimal.Parse((string)x.Attribute("price"), Inv);
                foreach (XElement y in x.Elements("Contract"))
                {
                    var contract = new Contract
                    {
                        Commodity = commodity,
                        Date = (string)y.Attribute("date"),
                        Expiry = (string)y.Attribute("expiry"),
                        LastTrade = (string)y.Attribute("lastTrade"),
                        Bid = price,
                        Ask = price + commodity.Tick,
                        Last = price,
                        High = price,
                        Low = price,
                        Open = price,
                        Close = price,
                        PrevSettle = price,
                    };
                    Contracts.Add(contract.Key, contract);
                }
            }
            foreach (XElement x in root.Elements("User"))
            {
                var user = new User { Name = (string)x.Attribute("name"), Password = (string)x.Attribute("password"), Otp = (string)x.Attribute("otp") };
                foreach (XElement y in x.Elements("Account"))
                {
                    var account = new Account
                    {
                        Name = (string)y.Attribute("name"),
                        Owner = user,
                        Access = (int)y.Attribute("access"),
                        TradeLimit = (int)y.Attribute("tradeLimit"),
                    };
                    foreach (string currency in Currencies)
                    {
                        account.Cash[currency] = double.Parse((string)y.Attribute(currency) ?? "0", Inv);
                    }
                    user.Accounts.Add(account);
                }
                Users.Add(user.Name, user);
            }
        }

        /// <summary>
        /// Moves each price by -1, 0 or +1 tick every intervalMilliseconds, then fills the orders that the new price reaches.
        /// </summary>
        public void StartMoving(int intervalMilliseconds)
        {
            m_mover = new Timer(o => MovePrices(), null, intervalMilliseconds, intervalMilliseconds);
        }

        public void StopMoving()
        {
            if (m_mover != null) m_mover.Dispose();
        }

        void MovePrices()
        {
            lock (Lock)
            {
                foreach (Contract c in Contracts.Values)
                {
                    int ticks = m_random.Next(3) - 1;
                    if (ticks == 0) continue;
                    c.Bid += ticks * c.Commodity.Tick;
                    c.Ask = c.Bid + c.Commodity.Tick;
                    c.Last = ticks > 0 ? c.Ask : c.Bid;
                    c.LastQty = (uint)m_random.Next(1, 10);
                    c.Total += c.LastQty;
                    c.High = Math.Max(c.High, c.Last);
                    c.Low = Math.Min(c.Low, c.Last);
                    PriceChanged(c);
                    foreach (Order o in m_orders.Where(o => o.Contract == c && o.Status == OrderStates.Working).ToList())
                    {
                        TryFill(o);
                    }
                }
            }
        }

        public string Format(decimal price, Commodity commodity)
        {
            return price.ToString("F" + commodity.Decimals, Inv);
        }

        static string Xml(string node, params object[] fields)
        {
            string text = string.Join("\n", fields.Select(f => Convert.ToString(f, Inv)));
            return "<?xml version='1.0' encoding='utf-8' ?><NetworkMsg><Content><" + node + ">" + SecurityElement.Escape(text) + "</" + node + "></Content></NetworkMsg>";
        }

        public string PriceMessage(Contract c)
        {
            Commodity m = c.Commodity;
            return Xml("Price", m.Exchange, m.Name, c.Date, Format(c.Bid, m), 10, Format(c.Ask, m), 10, Format(c.Last, m), c.LastQty,
                Format(c.High, m), Format(c.Low, m), Format(c.Open, m), Format(c.Close, m), Format(c.PrevSettle, m), c.Total,
                1, Format(c.Bid, m), 10, 1, Format(c.Ask, m), 10);
        }

        string OrderMessage(Order o)
        {
            string average = o.Filled == 0 ? "0" : (o.FilledValue / o.Filled).ToString(Inv);
            return Xml("Order", "OTC", o.ClientID, o.ServerID, o.Exchange, o.Name, o.Date, o.Side, o.Type, o.Status, o.Price1, o.Price2, o.Lots,
                o.UserName, o.Filled, average, o.SubmitTime.ToBinary(), o.Reason, o.SeqNo, o.AccountName);
        }

        string FillMessage(Fill f)
        {
            Order o = f.Order;
            return Xml("Fill", "OTC", f.ID, o.ServerID, o.Exchange, o.Name, o.Date, o.Side, f.Lots, f.Price, o.AccountName, "", f.Time.ToBinary(), FillStates.Accepted);
        }

        string AccountMessage(Account a)
        {
            var fields = new List<object> { a.Name, a.Finance, a.MarginCallLevel, a.CutLevel };
            fields.AddRange(Currencies.Select(c => (object)a.Cash[c]));
            fields.AddRange(new object[] { a.TradeLimit, a.DayBuys, a.DaySells });
            return Xml("Account", fields.ToArray());
        }

        string PositionMessage(Position p)
        {
            Contract c = p.Contract;
            return Xml("Position", p.Account.Name, c.Commodity.Exchange, c.Commodity.Name, c.Date, Math.Max(p.Net, 0), Math.Max(-p.Net, 0), 0, 0,
                p.AvgPrice, UnPL(p), p.ClosedPL, p.Margin, p.Commission, Format(c.Last, c.Commodity));
        }

        static double UnPL(Position p)
        {
            return p.Net == 0 ? 0 : ((double)p.Contract.Last - p.AvgPrice) * p.Net * p.Contract.Commodity.PointValue;
        }

        Position GetPosition(Account a, Contract c)
        {
            Position p;
            if (!m_positions.TryGetValue(a.Name + "\\" + c.Key, out p))
            {
                p = new Position { Account = a, Contract = c };
                m_positions.Add(a.Name + "\\" + c.Key, p);
            }
            return p;
        }

        /// <summary>
        /// Checks a login: null when it succeeds, else the ServerCodes name of the refusal. otp is null when none was given.
        /// </summary>
        public string CheckLogin(string userName, string password, string otp, string sessionToken)
        {
            lock (Lock)
            {
                User user;
                if (!Users.TryGetValue(userName, out user) || user.Password != password)
                    return "Server_user_wrong_password";
                if (user.Otp != null && (sessionToken == null || sessionToken != user.SessionToken))
                {
                    if (otp == null)
                        return "Server_otp_required";
                    if (otp != user.Otp)
                        return "Server_user_wrong_password";
                }
                if (user.SessionToken == null)
                {
                    user.SessionToken = Guid.NewGuid().ToString("N");
                    user.DataSessionToken = Guid.NewGuid().ToString("N");
                }
                return null;
            }
        }

        public void AddOrder(string userName, string[] args)
        {
            lock (Lock)
            {
                var o = new Order
                {
                    Exchange = args[0], Name = args[1], Date = args[2], Price1 = args[6], Price2 = args[7], AccountName = args[8],
                    ClientID = args[9], ServerID = "OTC" + (++m_nextID), UserName = userName, Status = OrderStates.Working,
                };
                o.Side = args[4] == "Sell" ? OrderSides.Sell : OrderSides.Buy;
                bool typeKnown = Enum.TryParse(args[3], out o.Type);
                int.TryParse(args[5], out o.Lots);
                o.Account = Users[userName].Accounts.FirstOrDefault(a => a.Name == o.AccountName);
                Contracts.TryGetValue(o.Exchange + "\\" + o.Name + "\\" + o.Date, out o.Contract);
                decimal price;
                if (o.Account == null)
                    o.Reason = "Unknown account";
                else if (o.Account.Access != 1)
                    o.Reason = "No trading permission";
                else if (o.Contract == null)
                    o.Reason = "Unknown contract";
                else if (!typeKnown || Kind(o.Type) == null || (args[4] != "Buy" && args[4] != "Sell"))
                    o.Reason = "Order type or side not supported";
                else if (o.Lots <= 0 || o.Lots > o.Account.TradeLimit)
                    o.Reason = "Invalid lots";
                else if ((o.Type != OrderTypes.Market && !decimal.TryParse(o.Price1, NumberStyles.Float, Inv, out price))
                    || (Kind(o.Type) == "StopLimit" && !decimal.TryParse(o.Price2, NumberStyles.Float, Inv, out price)))
                    o.Reason = "Invalid price";
                if (o.Reason != "")
                    o.Status = OrderStates.Rejected;
                m_orders.Add(o);
                SendToUser(userName, OrderMessage(o));
                if (o.Status == OrderStates.Working)
                    TryFill(o);
            }
        }

        static string Kind(OrderTypes type)
        {
            string name = type.ToString();
            if (name.EndsWith("StopLimit")) return "StopLimit";
            if (name.EndsWith("Stop")) return "Stop";
            if (name.EndsWith("Limit")) return "Limit";
            return type == OrderTypes.Market ? "Market" : null;
        }

        // Fills the rest of a working order when the market reaches it: at the opposite side's price.
        void TryFill(Order o)
        {
            Contract c = o.Contract;
            bool buy = o.Side == OrderSides.Buy;
            decimal market = buy ? c.Ask : c.Bid;
            string kind = Kind(o.Type);
            decimal p1 = kind == "Market" ? 0 : decimal.Parse(o.Price1, NumberStyles.Float, Inv);
            bool reached = kind == "Market"
                || (kind == "Limit" && (buy ? market <= p1 : market >= p1))
                || (kind == "Stop" && (buy ? market >= p1 : market <= p1));
            if (kind == "StopLimit")
            {
                o.Triggered = o.Triggered || (buy ? market >= p1 : market <= p1);
                decimal p2 = decimal.Parse(o.Price2, NumberStyles.Float, Inv);
                reached = o.Triggered && (buy ? market <= p2 : market >= p2);
            }
            if (!reached)
                return;

            int lots = o.Lots - o.Filled;
            o.Filled += lots;
            o.FilledValue += lots * (double)market;
            o.Status = OrderStates.Filled;
            o.SeqNo++;
            var fill = new Fill { ID = "F" + (++m_nextID), Order = o, Lots = lots, Price = Format(market, c.Commodity) };
            m_fills.Add(fill);

            Account a = o.Account;
            Commodity m = c.Commodity;
            Position p = GetPosition(a, c);
            double commission = lots * m.Commission;
            p.Commission += commission;
            a.Cash[m.Currency] -= commission;
            int signedLots = buy ? lots : -lots;
            if (p.Net == 0 || Math.Sign(p.Net) == Math.Sign(signedLots))
            {
                p.AvgPrice = (p.AvgPrice * Math.Abs(p.Net) + (double)market * lots) / (Math.Abs(p.Net) + lots);
                p.Net += signedLots;
            }
            else
            {
                int closed = Math.Min(lots, Math.Abs(p.Net));
                double realized = ((double)market - p.AvgPrice) * closed * Math.Sign(p.Net) * m.PointValue;
                p.ClosedPL += realized;
                a.Cash[m.Currency] += realized;
                p.Net += Math.Sign(signedLots) * closed;
                if (p.Net == 0)
                    p.AvgPrice = 0;
                if (lots > closed)
                {
                    p.Net = Math.Sign(signedLots) * (lots - closed);
                    p.AvgPrice = (double)market;
                }
            }
            double margin = Math.Abs(p.Net) * m.Margin;
            a.Cash[m.Currency] -= margin - p.Margin;
            p.Margin = margin;
            if (buy) a.DayBuys += lots; else a.DaySells += lots;

            SendToUser(o.UserName, OrderMessage(o) + FillMessage(fill) + AccountMessage(a) + PositionMessage(p));
        }

        Order FindWorking(string userName, string id, string accountName)
        {
            return m_orders.FirstOrDefault(o => (o.ClientID == id || o.ServerID == id) && o.UserName == userName
                && o.AccountName == accountName && o.Status == OrderStates.Working);
        }

        // amend [orderID, lots, price1, price2, account]
        public void AmendOrder(string userName, string[] args)
        {
            lock (Lock)
            {
                Order o = FindWorking(userName, args[0], args[4]);
                int lots;
                if (o == null || !int.TryParse(args[1], out lots) || lots <= o.Filled || lots > o.Account.TradeLimit)
                    return;
                o.Lots = lots;
                o.Price1 = args[2];
                o.Price2 = args[3];
                o.SeqNo++;
                SendToUser(userName, OrderMessage(o));
                TryFill(o);
            }
        }

        IEnumerable<Order> Working(string userName, string accountName, string[] contract)
        {
            return m_orders.Where(o => o.UserName == userName && o.AccountName == accountName && o.Status == OrderStates.Working
                && (contract == null || (o.Exchange == contract[0] && o.Name == contract[1] && o.Date == contract[2]))).ToList();
        }

        static bool SamePrice(string a, string b)
        {
            decimal x, y;
            return decimal.TryParse(a, NumberStyles.Float, Inv, out x) && decimal.TryParse(b, NumberStyles.Float, Inv, out y) && x == y;
        }

        // amendbycontractprice [exch, contract, date, fromPrice, toPrice, account]
        public void AmendByContractPrice(string userName, string[] args)
        {
            lock (Lock)
            {
                foreach (Order o in Working(userName, args[5], args).Where(o => SamePrice(o.Price1, args[3])))
                {
                    o.Price1 = args[4];
                    o.SeqNo++;
                    SendToUser(userName, OrderMessage(o));
                    TryFill(o);
                }
            }
        }

        /// <summary>
        /// Cancels the working orders of an account: one order by id, or those of a contract (side null: both sides;
        /// price null: any price), or all (contract null).
        /// </summary>
        public void Cancel(string userName, string accountName, string orderID, string[] contract, OrderSides? side, string price)
        {
            lock (Lock)
            {
                IEnumerable<Order> orders = orderID != null
                    ? new[] { FindWorking(userName, orderID, accountName) }.Where(o => o != null)
                    : Working(userName, accountName, contract).Where(o => (side == null || o.Side == side) && (price == null || SamePrice(o.Price1, price)));
                foreach (Order o in orders)
                {
                    o.Status = OrderStates.Cancelled;
                    o.SeqNo++;
                    SendToUser(userName, OrderMessage(o));
                }
            }
        }

        /// <summary>
        /// The data download of a user: raw deflate of the text part and of the binary part, each size first.
        /// </summary>
        public byte[] Download(string userName)
        {
            lock (Lock)
            {
                User user = Users[userName];
                var text = new List<string>();
                foreach (KeyValuePair<string, double> rate in Rates)
                {
                    text.Add(rate.Key);
                    text.Add(rate.Value.ToString(Inv));
                }
                text.Add("");
                foreach (var exchange in Commodities.GroupBy(m => m.Exchange))
                {
                    var parts = new List<string> { exchange.Key };
                    foreach (Commodity m in exchange)
                    {
                        var fields = new List<string> { m.Name, m.Currency, m.TickSize, m.TicksPerPoint.ToString() };
                        foreach (Contract c in Contracts.Values.Where(c => c.Commodity == m))
                        {
                            fields.AddRange(new[] { c.Date, c.Expiry, c.LastTrade });
                        }
                        parts.Add(string.Join("\t", fields));
                    }
                    text.Add(string.Join("\r", parts));
                }

                var binary = new MemoryStream();
                var w = new BinaryWriter(binary);
                foreach (Account a in user.Accounts)
                {
                    foreach (Commodity m in Commodities)
                    {
                        w.Write(a.Name); w.Write(m.Exchange); w.Write(m.Name); w.Write("OTC");
                        w.Write((sbyte)1); w.Write(m.Margin); w.Write(m.Commission);
                    }
                }
                w.Write("");
                foreach (Order o in m_orders.Where(o => o.UserName == userName))
                {
                    w.Write("OTC"); w.Write(o.ServerID); w.Write(o.UserName); w.Write(o.Exchange); w.Write(o.Name); w.Write(o.Date);
                    w.Write((sbyte)o.Side); w.Write((sbyte)o.Status); w.Write(o.Lots); w.Write(o.Price1); w.Write(o.Price2);
                    w.Write(o.SubmitTime.ToBinary()); w.Write(o.Filled == 0 ? "0" : (o.FilledValue / o.Filled).ToString(Inv)); w.Write(o.Filled);
                    w.Write((sbyte)o.Type); w.Write(o.AccountName); w.Write(o.ClientID); w.Write(o.Reason); w.Write(o.SeqNo);
                }
                w.Write("");
                foreach (Position p in m_positions.Values.Where(p => p.Account.Owner == user))
                {
                    Contract c = p.Contract;
                    w.Write(p.Account.Name); w.Write(c.Commodity.Exchange); w.Write(c.Commodity.Name); w.Write(c.Date);
                    w.Write(Math.Max(p.Net, 0)); w.Write(Math.Max(-p.Net, 0)); w.Write(0); w.Write(0);
                    w.Write(p.AvgPrice); w.Write(Format(c.Last, c.Commodity)); w.Write(UnPL(p)); w.Write(p.ClosedPL); w.Write(p.Margin); w.Write(p.Commission);
                }
                w.Write("");
                foreach (Account a in user.Accounts)
                {
                    w.Write(a.Name);
                    foreach (string currency in Currencies) w.Write(a.Cash[currency]);
                    w.Write(a.CutLevel); w.Write(a.MarginCallLevel); w.Write(a.Finance);
                    w.Write(a.TradeLimit); w.Write(a.DayBuys); w.Write(a.DaySells); w.Write(a.Access);
                }
                w.Write("");
                foreach (Fill f in m_fills.Where(f => f.Order.UserName == userName))
                {
                    Order o = f.Order;
                    w.Write("fill"); w.Write("OTC"); w.Write(f.ID); w.Write(o.ServerID); w.Write(f.Lots); w.Write(f.Price); w.Write(f.Time.ToBinary());
                    w.Write((sbyte)o.Side); w.Write(o.Exchange); w.Write(o.Name); w.Write(o.Date); w.Write((int)FillStates.Accepted); w.Write(o.AccountName);
                }
                w.Write("");
                w.Flush();

                byte[] part1 = Deflate(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", text)));
                byte[] part2 = Deflate(binary.ToArray());
                var result = new MemoryStream();
                result.Write(BitConverter.GetBytes(part1.Length), 0, 4);
                result.Write(BitConverter.GetBytes(part2.Length), 0, 4);
                result.Write(part1, 0, part1.Length);
                result.Write(part2, 0, part2.Length);
                return result.ToArray();
            }
        }

        static byte[] Deflate(byte[] data)
        {
            var ms = new MemoryStream();
            using (var deflate = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, true))
            {
                deflate.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }
    }
}
