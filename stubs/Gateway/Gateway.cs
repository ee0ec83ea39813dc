// Stand-in for the trading gateway that Tradexapi (003) connects to: plain TCP on 127.0.0.1, trade port 56788 and
// market port 56789 by default, frames "#" + 10-digit length + "#" + body ending in \n, fields \x01Key=Value.
// A trade connection gets the accounts and positions of gateway-data.xml, then SnapshotDone. Orders work, fill when
// the price reaches them, and update the account and position; prices move by ticks now and then and are pushed
// to their subscribers. KeepAlive is answered with ACKKeepAlive on both ports.
//   Gateway.exe [tradePort] [marketPort]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Gateway
{
    public class Gateway
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        class Contract
        {
            public string Name;
            public decimal Tick, Bid, Ask, Last, Low, High, Open, Close, Settlement;
            public int LastVolume, Total;
            public double Margin, Commission, PointValue;
        }

        class Account
        {
            public string Name;
            public double Balance, ClosedPL;
        }

        class Position
        {
            public Account Account;
            public Contract Contract;
            public string HedgeType;
            public int Buys, Sells, PrevBuys, PrevSells;
            public double BuyAverage, SellAverage, ClosedPL;
        }

        class Order
        {
            public string ClientOrderID, ServerOrderID, BuySell, OrderType, OpenClose, HedgeType, Price1, Price2, Status, Error = "";
            public Contract Contract;
            public Account Account;
            public Connection Owner;
            public int Quantity, Filled;
            public double FilledValue;
            public bool Triggered;
        }

        class Connection
        {
            public TcpClient Client;
            public HashSet<string> Subscriptions = new HashSet<string>();
        }

        readonly object m_lock = new object();
        readonly Dictionary<string, Contract> m_contracts = new Dictionary<string, Contract>();
        readonly Dictionary<string, Account> m_accounts = new Dictionary<string, Account>();
        readonly List<Position> m_positions = new List<Position>();
        readonly List<Order> m_orders = new List<Order>();
        readonly List<Connection> m_marketConnections = new List<Connection>();
        readonly Random m_random = new Random();
        TcpListener m_tradeListener, m_marketListener;
        Timer m_mover;
        int m_nextID;

        static void Main(string[] args)
        {
            int tradePort = args.Length > 0 ? int.Parse(args[0]) : 56788;
            int marketPort = args.Length > 1 ? int.Parse(args[1]) : 56789;
            var gateway = new Gateway(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway-data.xml"));
            gateway.Start(IPAddress.Loopback, tradePort, marketPort, 1000);
            Console.WriteLine("Gateway stand-in on 127.0.0.1, trade port {0}, market port {1}", tradePort, marketPort);
            Thread.Sleep(Timeout.Infinite);
        }

        public Gateway(string dataFile)
        {
            XElement root = XDocument.Load(dataFile).Root;
            foreach (XElement x in root.Elements("Contract"))
            {
                decimal price = decimal.Parse((string)x.Attribute("price"), Inv);
                var c = new Contract
                {
                    Name = (string)x.Attribute("name"),
                    Tick = decimal.Parse((string)x.Attribute("tick"), Inv),
                    Margin = double.Parse((string)x.Attribute("margin"), Inv),
                    Commission = double.Parse((string)x.Attribute("commission"), Inv),
                    PointValue = double.Parse((string)x.Attribute("pointValue"), Inv),
                    Bid = price, Last = price, Low = price, High = price, Open = price, Close = price, Settlement = price,
                };
                c.Ask = price + c.Tick;
                m_contracts.Add(c.Name, c);
            }
            foreach (XElement x in root.Elements("Account"))
            {
                var a = new Account { Name = (string)x.Attribute("name"), Balance = double.Parse((string)x.Attribute("balance"), Inv) };
                m_accounts.Add(a.Name, a);
            }
            foreach (XElement x in root.Elements("Position"))
            {
                int buys = (int)x.Attribute("buys"), sells = (int)x.Attribute("sells");
                double price = double.Parse((string)x.Attribute("price"), Inv);
                m_positions.Add(new Position
                {
                    Account = m_accounts[(string)x.Attribute("account")], Contract = m_contracts[(string)x.Attribute("contract")], HedgeType = "S",
                    Buys = buys, PrevBuys = buys, Sells = sells, PrevSells = sells, BuyAverage = price, SellAverage = price,
                });
            }
        }

        public void Start(IPAddress ip, int tradePort, int marketPort, int priceMoveMilliseconds)
        {
            m_tradeListener = new TcpListener(ip, tradePort);
            m_marketListener = new TcpListener(ip, marketPort);
            m_tradeListener.Start();
            m_marketListener.Start();
            new Thread(() => AcceptLoop(m_tradeListener, ServeTrade)) { IsBackground = true }.Start();
            new Thread(() => AcceptLoop(m_marketListener, ServeMarket)) { IsBackground = true }.Start();
            m_mover = new Timer(o => MovePrices(), null, priceMoveMilliseconds, priceMoveMilliseconds);
        }

        public void Stop()
        {
            m_mover.Dispose();
            m_tradeListener.Stop();
            m_marketListener.Stop();
        }

        static void AcceptLoop(TcpListener listener, Action<Connection> serve)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                var connection = new Connection { Client = client };
                new Thread(() =>
                {
                    try
                    {
                        serve(connection);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Gateway: connection ended, " + ex.Message);
                    }
                    client.Close();
                }) { IsBackground = true }.Start();
            }
        }

        // One message: its command word and its fields.
        static IEnumerable<KeyValuePair<string, Dictionary<string, string>>> ReadMessages(Stream stream)
        {
            var header = new byte[12];
            while (ReadFully(stream, header))
            {
                var body = new byte[int.Parse(Encoding.ASCII.GetString(header, 1, 10))];
                if (!ReadFully(stream, body))
                    yield break;
                string[] parts = Encoding.UTF8.GetString(body).TrimEnd('\n').Split('\x01');
                yield return new KeyValuePair<string, Dictionary<string, string>>(parts[0],
                    parts.Skip(1).Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : ""));
            }
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int n = 0, read; n < buffer.Length; n += read)
            {
                read = stream.Read(buffer, n, buffer.Length - n);
                if (read == 0) return false;
            }
            return true;
        }

        static void Send(Connection connection, string command, params string[] fields)
        {
            string body = command + string.Concat(fields.Select(f => "\x01" + f)) + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes("#" + Encoding.UTF8.GetByteCount(body).ToString("0000000000") + "#" + body);
            try
            {
                lock (connection)
                {
                    connection.Client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
                connection.Client.Close();
            }
        }

        static string F(double value)
        {
            return value.ToString(Inv);
        }

        void SendAccount(Connection connection, Account a)
        {
            List<Position> positions = m_positions.Where(p => p.Account == a).ToList();
            double margin = positions.Sum(p => (p.Buys + p.Sells) * p.Contract.Margin);
            double unPL = positions.Sum(p => UnPL(p));
            Send(connection, "AccountUpdate", "Account=" + a.Name, "Balance=" + F(a.Balance), "Margin=" + F(margin),
                "Cash=" + F(a.Balance - margin), "UnPL=" + F(unPL), "ClosePL=" + F(a.ClosedPL));
        }

        static double UnPL(Position p)
        {
            double last = (double)p.Contract.Last;
            return ((last - p.BuyAverage) * p.Buys + (p.SellAverage - last) * p.Sells) * p.Contract.PointValue;
        }

        static void SendPosition(Connection connection, Position p)
        {
            Send(connection, "PositionUpdate", "Account=" + p.Account.Name, "Contract=" + p.Contract.Name, "HedgeType=" + p.HedgeType,
                "Buys=" + p.Buys, "Sells=" + p.Sells, "PrevBuys=" + p.PrevBuys, "PrevSells=" + p.PrevSells,
                "BuyAveragePrice=" + F(p.BuyAverage), "SellAveragePrice=" + F(p.SellAverage), "ClosedPL=" + F(p.ClosedPL));
        }

        static void SendOrder(Connection connection, Order o)
        {
            var known = new List<string>();
            if (o.ServerOrderID != null) known.Add("ServerOrderID=" + o.ServerOrderID);
            if (o.Contract != null) known.Add("Contract=" + o.Contract.Name);
            if (o.Account != null) known.Add("Account=" + o.Account.Name);
            Send(connection, "OrderUpdate", new[] { "ClientOrderID=" + o.ClientOrderID }.Concat(known).Concat(new[] {
                "BuySell=" + o.BuySell, "Status=" + o.Status, "Quantity=" + o.Quantity, "Price1=" + o.Price1, "Price2=" + o.Price2,
                "AmountFilled=" + o.Filled, "AveragePrice=" + (o.Filled == 0 ? "0" : F(o.FilledValue / o.Filled)),
                "OpenClose=" + (o.OpenClose == "AUTO" ? "A" : o.OpenClose), "HedgeType=" + o.HedgeType, "Error=" + o.Error,
                "OrderType=" + o.OrderType, "RelatedOrder=" }).ToArray());
        }

        void ServeTrade(Connection connection)
        {
            lock (m_lock)
            {
                foreach (Account a in m_accounts.Values) SendAccount(connection, a);
                foreach (Position p in m_positions) SendPosition(connection, p);
                Send(connection, "SnapshotDone");
            }
            foreach (var m in ReadMessages(connection.Client.GetStream()))
            {
                Dictionary<string, string> f = m.Value;
                string value;
                lock (m_lock)
                {
                    switch (m.Key)
                    {
                        case "KeepAlive":
                            Send(connection, "ACKKeepAlive");
                            break;
                        case "SendOrder":
                            string[] accounts = f.TryGetValue("Account", out value) ? value.Split('|') : new[] { m_accounts.Keys.First() };
                            string[] openCloses = f["OpenClose"].Split('|'), hedgeTypes = f["HedgeType"].Split('|');
                            for (int i = 0; i < accounts.Length; i++)
                            {
                                var o = new Order
                                {
                                    ClientOrderID = f["ClientOrderID"], ServerOrderID = "GW" + (++m_nextID), Owner = connection, BuySell = f["BuySell"],
                                    OrderType = f["OrderType"], Price1 = f["Price1"], Price2 = f.TryGetValue("Price2", out value) ? value : "",
                                    OpenClose = openCloses[Math.Min(i, openCloses.Length - 1)], HedgeType = hedgeTypes[Math.Min(i, hedgeTypes.Length - 1)],
                                };
                                m_contracts.TryGetValue(f["Contract"], out o.Contract);
                                m_accounts.TryGetValue(accounts[i], out o.Account);
                                int.TryParse(f["Quantity"], out o.Quantity);
                                o.Error = o.Account == null ? "Unknown account" : o.Contract == null ? "Unknown contract"
                                    : o.Quantity <= 0 ? "Invalid quantity" : (o.BuySell != "Buy" && o.BuySell != "Sell") ? "Invalid side" : "";
                                o.Status = o.Error == "" ? "Working" : "Rejected";
                                m_orders.Add(o);
                                SendOrder(connection, o);
                                if (o.Status == "Working") TryFill(o);
                            }
                            break;
                        case "AmendOrder":
                        case "CancelOrder":
                            List<Order> orders = m_orders.Where(o => o.ClientOrderID == f["ClientOrderID"] && o.Status == "Working").ToList();
                            if (orders.Count == 0)
                            {
                                SendOrder(connection, new Order { ClientOrderID = f["ClientOrderID"], Status = "Rejected", Error = "Unknown order" });
                            }
                            foreach (Order o in orders)
                            {
                                if (m.Key == "CancelOrder")
                                {
                                    o.Status = "Cancelled";
                                    SendOrder(o.Owner, o);
                                    continue;
                                }
                                int quantity;
                                if (int.TryParse(f["Quantity"], out quantity) && quantity > o.Filled) o.Quantity = quantity;
                                o.Price1 = f["Price1"];
                                if (f.TryGetValue("Price2", out value)) o.Price2 = value;
                                SendOrder(o.Owner, o);
                                TryFill(o);
                            }
                            break;
                    }
                }
            }
        }

        void ServeMarket(Connection connection)
        {
            lock (m_marketConnections) m_marketConnections.Add(connection);
            try
            {
                foreach (var m in ReadMessages(connection.Client.GetStream()))
                {
                    lock (m_lock)
                    {
                        Contract c;
                        if (m.Key == "KeepAlive")
                            Send(connection, "ACKKeepAlive");
                        else if (m.Key == "Unsubscribe")
                            connection.Subscriptions.Remove(m.Value["Contract"]);
                        else if (m.Key == "Subscribe" && m_contracts.TryGetValue(m.Value["Contract"], out c))
                        {
                            connection.Subscriptions.Add(c.Name);
                            SendPrice(connection, c);
                        }
                    }
                }
            }
            finally
            {
                lock (m_marketConnections) m_marketConnections.Remove(connection);
            }
        }

        static void SendPrice(Connection connection, Contract c)
        {
            Func<decimal, string> p = d => d.ToString(Inv);
            Send(connection, "PriceUpdate", "Contract=" + c.Name,
                "Bid=10," + p(c.Bid) + ",20," + p(c.Bid - c.Tick), "Offer=12," + p(c.Ask) + ",22," + p(c.Ask + c.Tick),
                "Last=" + c.LastVolume + "," + p(c.Last), "Low=" + p(c.Low), "High=" + p(c.High), "Open=" + p(c.Open),
                "Close=" + p(c.Close), "Settlement=" + p(c.Settlement), "Total=" + c.Total, "Timestamp=" + DateTime.Now.ToString("HH:mm:ss"));
        }

        void MovePrices()
        {
            lock (m_lock)
            {
                foreach (Contract c in m_contracts.Values)
                {
                    int ticks = m_random.Next(3) - 1;
                    if (ticks == 0) continue;
                    c.Bid += ticks * c.Tick;
                    c.Ask = c.Bid + c.Tick;
                    c.Last = ticks > 0 ? c.Ask : c.Bid;
                    c.LastVolume = m_random.Next(1, 10);
                    c.Total += c.LastVolume;
                    c.High = Math.Max(c.High, c.Last);
                    c.Low = Math.Min(c.Low, c.Last);
                    List<Connection> subscribers;
                    lock (m_marketConnections) subscribers = m_marketConnections.Where(m => m.Subscriptions.Contains(c.Name)).ToList();
                    foreach (Connection m in subscribers) SendPrice(m, c);
                    foreach (Order o in m_orders.Where(o => o.Contract == c && o.Status == "Working").ToList()) TryFill(o);
                }
            }
        }

        // Fills a working order when the market reaches it, at the other side's price.
        void TryFill(Order o)
        {
            Contract c = o.Contract;
            bool buy = o.BuySell == "Buy";
            decimal market = buy ? c.Ask : c.Bid, p1, p2;
            decimal.TryParse(o.Price1, NumberStyles.Float, Inv, out p1);
            decimal.TryParse(o.Price2, NumberStyles.Float, Inv, out p2);
            bool reached;
            switch (o.OrderType)
            {
                case "Market": reached = true; break;
                case "Limit": reached = buy ? market <= p1 : market >= p1; break;
                case "Stop": reached = buy ? market >= p1 : market <= p1; break;
                case "StopLimit":
                    o.Triggered = o.Triggered || (buy ? market >= p1 : market <= p1);
                    reached = o.Triggered && (buy ? market <= p2 : market >= p2);
                    break;
                default: reached = false; break;
            }
            if (!reached) return;

            int lots = o.Quantity - o.Filled;
            o.Filled += lots;
            o.FilledValue += lots * (double)market;
            o.Status = "Filled";
            Position p = m_positions.FirstOrDefault(x => x.Account == o.Account && x.Contract == c && x.HedgeType == o.HedgeType);
            if (p == null)
            {
                p = new Position { Account = o.Account, Contract = c, HedgeType = o.HedgeType };
                m_positions.Add(p);
            }
            int opposite = buy ? p.Sells : p.Buys;
            bool close = o.OpenClose == "C" || o.OpenClose == "T" || (o.OpenClose == "AUTO" && opposite >= lots);
            string openClose = o.OpenClose == "AUTO" ? (close ? "C" : "O") : o.OpenClose;
            if (close)
            {
                int closed = Math.Min(lots, opposite);
                double pl = (buy ? p.SellAverage - (double)market : (double)market - p.BuyAverage) * closed * c.PointValue;
                p.ClosedPL += pl;
                o.Account.ClosedPL += pl;
                o.Account.Balance += pl;
                if (buy) { p.Sells -= closed; p.PrevSells = Math.Min(p.PrevSells, p.Sells); }
                else { p.Buys -= closed; p.PrevBuys = Math.Min(p.PrevBuys, p.Buys); }
            }
            else if (buy)
            {
                p.BuyAverage = (p.BuyAverage * p.Buys + (double)market * lots) / (p.Buys + lots);
                p.Buys += lots;
            }
            else
            {
                p.SellAverage = (p.SellAverage * p.Sells + (double)market * lots) / (p.Sells + lots);
                p.Sells += lots;
            }
            o.Account.Balance -= lots * c.Commission;

            Send(o.Owner, "FillReceived", "FillID=F" + (++m_nextID), "ClientOrderID=" + o.ClientOrderID, "ServerOrderID=" + o.ServerOrderID,
                "Contract=" + c.Name, "Account=" + o.Account.Name, "BuySell=" + o.BuySell, "Quantity=" + lots, "Price=" + market.ToString(Inv),
                "FilledTime=" + DateTime.Now.ToString("HH:mm:ss"), "OpenClose=" + openClose, "HedgeType=" + o.HedgeType);
            SendOrder(o.Owner, o);
            SendAccount(o.Owner, o.Account);
            SendPosition(o.Owner, p);
        }
    }
}
