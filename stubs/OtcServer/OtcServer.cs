// Stand-in for the OTC trading server that VirtualClient (005) connects to. It listens with TLS on loopback through
// the project's own SslSocket server side, with the test certificate SelvaRiaServer.pfx (Lanverel.cer ships with
// the client). The host port carries the XML messages both ways; the price port answers the data download after
// login. Users, accounts and contracts come from otc-data.xml; OtcMarket does the trading.
//   OtcServer.exe [hostPort] [pricePort]      (defaults 9501 and 9502, on 127.0.0.1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Lanverel.API.ProtoBufNet;
using SelvaRia.SSLNet;
using VirtualTradingCommons;

namespace OtcServer
{
    public class OtcServer
    {
        public const string CertName = "SelvaRiaServer";

        public readonly OtcMarket Market;
        readonly string m_certFile;
        readonly List<Session> m_sessions = new List<Session>();
        SslSocket m_hostListener, m_priceListener;

        class Session
        {
            public SslSocket Socket;
            public string User;
            public HashSet<string> Subscriptions = new HashSet<string>();
        }

        static void Main(string[] args)
        {
            int hostPort = args.Length > 0 ? int.Parse(args[0]) : 9501;
            int pricePort = args.Length > 1 ? int.Parse(args[1]) : 9502;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var server = new OtcServer(Path.Combine(dir, "otc-data.xml"), Path.Combine(dir, "SelvaRiaServer.pfx"));
            if (!server.Start(IPAddress.Loopback, hostPort, pricePort, 1000))
            {
                Console.WriteLine("OTC server stand-in: cannot listen");
                Environment.Exit(1);
            }
            Console.WriteLine("OTC server stand-in on 127.0.0.1, host port {0}, price port {1}", hostPort, pricePort);
            Thread.Sleep(Timeout.Infinite);
        }

        public OtcServer(string dataFile, string certFile)
        {
            Market = new OtcMarket(dataFile);
            m_certFile = certFile;
            Market.SendToUser = (user, text) => Send(s => s.User == user, text);
            Market.PriceChanged = c => Send(s => s.Subscriptions.Contains(c.Key), Market.PriceMessage(c));
        }

        public bool Start(IPAddress ip, int hostPort, int pricePort, int priceMoveMilliseconds)
        {
            m_hostListener = new SslSocket();
            m_priceListener = new SslSocket();
            if (!m_hostListener.Start(ip, hostPort, CertName, m_certFile) || !m_priceListener.Start(ip, pricePort, CertName, m_certFile))
                return false;
            m_hostListener.BeginAccept(ar => Accepted(ar, m_hostListener, Serve), null);
            m_priceListener.BeginAccept(ar => Accepted(ar, m_priceListener, ServeDownload), null);
            Market.StartMoving(priceMoveMilliseconds);
            return true;
        }

        public void Stop()
        {
            Market.StopMoving();
            m_hostListener.Stop();
            m_priceListener.Stop();
            lock (m_sessions)
            {
                foreach (Session s in m_sessions) s.Socket.Close();
            }
        }

        void Accepted(IAsyncResult ar, SslSocket listener, Action<SslSocket> serve)
        {
            SslSocket socket;
            try
            {
                socket = listener.EndAccept(ar);
                listener.BeginAccept(next => Accepted(next, listener, serve), null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            socket.BeginAuthenticateAsServer(x => new Thread(() => serve(socket)) { IsBackground = true }.Start());
        }

        void Send(Func<Session, bool> to, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            List<Session> sessions;
            lock (m_sessions)
            {
                sessions = m_sessions.Where(to).ToList();
            }
            foreach (Session s in sessions)
            {
                Write(s.Socket, bytes);
            }
        }

        static void Write(SslSocket socket, byte[] bytes)
        {
            try
            {
                lock (socket)
                {
                    socket.GetStream().Write(bytes, 0, bytes.Length);
                    socket.GetStream().Flush();
                }
            }
            catch (Exception)
            {
                socket.Close();
            }
        }

        static string Reply(string code, string message)
        {
            return "<?xml version='1.0' encoding='utf-8' ?><NetworkMsg><Content><ResponseCode>" + code + "</ResponseCode><ResponseMessage>"
                + System.Security.SecurityElement.Escape(message) + "</ResponseMessage></Content></NetworkMsg>";
        }

        // Reads the client's messages: (ClientCodes name, arguments) until the connection ends.
        static IEnumerable<KeyValuePair<string, string[]>> ReadMessages(SslSocket socket)
        {
            var text = new StringBuilder();
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[16384];
            char[] chars = new char[16384];
            while (true)
            {
                int n;
                try
                {
                    n = socket.GetStream().Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    n = 0;
                }
                if (n == 0)
                    yield break;
                text.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                string all = text.ToString();
                int end;
                while ((end = all.IndexOf("</NetworkMsg>")) >= 0)
                {
                    string message = all.Substring(all.IndexOf("<?xml"), end + 13 - all.IndexOf("<?xml"));
                    all = all.Substring(end + 13);
                    var doc = new XmlDocument();
                    doc.LoadXml(message);
                    XmlNode content = doc.DocumentElement.SelectSingleNode("Content");
                    XmlNode arguments = content.SelectSingleNode("Arguments");
                    yield return new KeyValuePair<string, string[]>(content.SelectSingleNode("ClientCode").InnerText,
                        arguments == null ? new string[0] : arguments.InnerText.Split('\n'));
                }
                text.Clear().Append(all);
            }
        }

        // userID|otp=...|sessionToken=... -> the value of one key, or null
        static string Part(string userID, string key)
        {
            string part = userID.Split('|').FirstOrDefault(p => p.StartsWith(key + "="));
            return part == null ? null : part.Substring(key.Length + 1);
        }

        void Serve(SslSocket socket)
        {
            var session = new Session { Socket = socket };
            lock (m_sessions) m_sessions.Add(session);
            try
            {
                foreach (KeyValuePair<string, string[]> m in ReadMessages(socket))
                {
                    string[] a = m.Value;
                    ClientCodes code;
                    if (!Enum.TryParse(m.Key, out code))
                        continue;
                    if (code == ClientCodes.Client_loggin)
                    {
                        string user = a[0].Split('|')[0];
                        string refusal = Market.CheckLogin(user, a[1], Part(a[0], "otp"), Part(a[0], "sessionToken"));
                        Console.WriteLine("OTC: login {0}: {1}", user, refusal ?? "success");
                        if (refusal == null)
                        {
                            OtcMarket.User u = Market.Users[user];
                            session.User = user;
                            Write(socket, Encoding.UTF8.GetBytes(Reply("Server_user_loggin_success", "SplitMonth=False\tLotsMode=0\tsessionToken="
                                + u.SessionToken + "\tdataSessionToken=" + u.DataSessionToken + "\tbaseCurrency=" + Market.BaseCurrency)));
                        }
                        else
                        {
                            Write(socket, Encoding.UTF8.GetBytes(Reply(refusal, refusal == "Server_otp_required" ? "OTP required" : "Wrong user or password")));
                        }
                        continue;
                    }
                    if (code == ClientCodes.Client_logout)
                        break;
                    if (session.User == null)
                        continue;
                    string key = a.Length >= 3 ? a[0] + "\\" + a[1] + "\\" + a[2] : null;
                    switch (code)
                    {
                        case ClientCodes.Client_subscribe:
                            OtcMarket.Contract contract;
                            lock (Market.Lock)
                            {
                                if (!Market.Contracts.TryGetValue(key, out contract))
                                    break;
                                lock (m_sessions) session.Subscriptions.Add(key);
                                Write(socket, Encoding.UTF8.GetBytes(Market.PriceMessage(contract)));
                            }
                            break;
                        case ClientCodes.Client_unsubscribe:
                            lock (m_sessions) session.Subscriptions.Remove(key);
                            break;
                        case ClientCodes.Client_add_order:
                            Market.AddOrder(session.User, a);
                            break;
                        case ClientCodes.Client_modify_order_by_id:
                            Market.AmendOrder(session.User, a);
                            break;
                        case ClientCodes.Client_modify_order_by_price:
                            Market.AmendByContractPrice(session.User, a);
                            break;
                        case ClientCodes.Client_cancel_order_by_id:
                            Market.Cancel(session.User, a[1], a[0], null, null, null);
                            break;
                        case ClientCodes.Client_cancel_order_by_contract_price:
                            Market.Cancel(session.User, a[4], null, a, null, a[3]);
                            break;
                        case ClientCodes.Client_cancel_order_by_contract:
                            Market.Cancel(session.User, a[3], null, a, null, null);
                            break;
                        case ClientCodes.Client_cancel_buy_by_contract:
                            Market.Cancel(session.User, a[3], null, a, OrderSides.Buy, null);
                            break;
                        case ClientCodes.Client_cancel_sell_by_contract:
                            Market.Cancel(session.User, a[3], null, a, OrderSides.Sell, null);
                            break;
                        case ClientCodes.Client_cancel_all:
                            Market.Cancel(session.User, a[0], null, null, null, null);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("OTC: connection error " + ex.Message);
            }
            lock (m_sessions) m_sessions.Remove(session);
            socket.Close();
        }

        // The price port: one fetch [userID with tokens, password], answered by the user's data, then closed.
        void ServeDownload(SslSocket socket)
        {
            try
            {
                KeyValuePair<string, string[]> m = ReadMessages(socket).FirstOrDefault();
                if (m.Key == ClientCodes.Client_get_data.ToString())
                {
                    string user = m.Value[0].Split('|')[0];
                    OtcMarket.User u;
                    if (Market.Users.TryGetValue(user, out u) && u.Password == m.Value[1] && u.DataSessionToken != null && Part(m.Value[0], "dataSessionToken") == u.DataSessionToken)
                    {
                        byte[] data = Market.Download(user);
                        Write(socket, data);
                        Console.WriteLine("OTC: download for {0}, {1} bytes", user, data.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("OTC: download error " + ex.Message);
            }
            socket.Close();
        }
    }
}
