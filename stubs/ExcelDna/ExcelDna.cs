// Stand-in for the ExcelDna.Integration assembly, with only the members that ExcelPriceRTD (008) calls. Excel and
// ExcelDna are not here: XlCall.RTD plays Excel's RTD part. It creates the RTD server named by progId once and
// starts it, connects each new topic list, and returns the topic's current value; when the server calls
// UpdateNotify, it asks the server for the new values (RefreshData) and keeps them for the next call.
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration.Rtd;

namespace ExcelDna.Integration
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Description { get; set; }
    }

    public static class XlCall
    {
        static readonly Dictionary<string, RtdServerHost> s_servers = new Dictionary<string, RtdServerHost>();

        public static object RTD(string progId, string server, params string[] topics)
        {
            RtdServerHost host;
            lock (s_servers)
            {
                if (!s_servers.TryGetValue(progId, out host))
                {
                    Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(progId)).First(t => t != null);
                    host = new RtdServerHost((IRtdServer)Activator.CreateInstance(type));
                    s_servers.Add(progId, host);
                    host.Server.ServerStart(host);
                }
            }
            return host.GetValue(topics);
        }

        class RtdServerHost : IRTDUpdateEvent
        {
            public readonly IRtdServer Server;
            readonly Dictionary<string, int> m_topicIds = new Dictionary<string, int>();
            readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

            public RtdServerHost(IRtdServer server)
            {
                Server = server;
            }

            public object GetValue(string[] topics)
            {
                string key = string.Join("\x1f", topics);
                int topicId;
                if (!m_topicIds.TryGetValue(key, out topicId))
                {
                    topicId = m_topicIds.Count + 1;
                    m_topicIds.Add(key, topicId);
                    Array args = topics;
                    bool newValues = true;
                    m_values[topicId] = Server.ConnectData(topicId, ref args, ref newValues);
                }
                return m_values[topicId];
            }

            public void UpdateNotify()
            {
                int count = 0;
                Array results = Server.RefreshData(ref count);
                for (int i = 0; i < count; i++)
                {
                    if (results.GetValue(0, i) != null)
                    {
                        m_values[(int)results.GetValue(0, i)] = results.GetValue(1, i);
                    }
                }
            }
        }
    }
}

namespace ExcelDna.Integration.Rtd
{
    public interface IRTDUpdateEvent
    {
        void UpdateNotify();
    }

    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent callbackObject);
        object ConnectData(int topicId, ref Array Args, ref bool getNewValues);
        Array RefreshData(ref int topicCount);
        void DisconnectData(int topicId);
        int Heartbeat();
        void ServerTerminate();
    }
}
