/*
 * Connects as a client to one or more API servers, keeping one TCP connection per API id in
 * m_Clients and guarding every access with a lock on that dictionary. Start connects synchronously
 * and queues a thread-pool reader that raises ReceiveMessage with the API id as the sender. When a
 * reader's link fails, it retries Start every 100 ms until its entry is replaced or removed.
 * SendMessage writes a framed message to the named API. End sends each API a pbUnregister, closes
 * all connections and empties the dictionary, which stops any retry loops.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lanverel.API.ProtoBufNet
{
    public class pbAPIMaster : IPBAPIAdapter
    {
        public event EventOnReceive ReceiveMessage;

        /// <summary>
        /// The endpoint is stored with the connection, so a reader can reconnect to the same
        /// address after a failure.
        /// </summary>
        public class ClientInfo
        {
            public string m_APIID;

            public string m_ServerIP = "127.0.0.1";
            public int m_ServerPort = 9000;

            public TcpClient m_Client;

            /// <summary>
            /// The constructor connects before returning. On failure it closes the socket and
            /// rethrows, so no ClientInfo exists without a connected client.
            /// </summary>
            public ClientInfo(string IP, int port, string apiID)
            {
                m_APIID = apiID;
                m_ServerIP = IP;
                m_ServerPort = port;

                m_Client = new TcpClient();

                try
                {
                    m_Client.Connect(new IPEndPoint(IPAddress.Parse(IP), port));
                }
                catch
                {
                    m_Client.Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// The dictionary is keyed by API id, so each API has at most one connection. Every read
        /// and write of it happens under lock (m_Clients).
        /// </summary>
        public Dictionary<string, ClientInfo> m_Clients = new Dictionary<string, ClientInfo>();


        public pbAPIMaster()
        {

        }


        public void Start(string IP, int port, string apiID)
        {
            lock (m_Clients)
            {
                try
                {
                    // Closing the old client makes its reader fail. If the new connection below
                    // succeeds, that reader finds its entry replaced and stops. If it fails, the
                    // old entry stays and that reader keeps retrying.
                    if (m_Clients.ContainsKey(apiID))
                    {
                        TcpClient client = m_Clients[apiID].m_Client;
                        if (client != null)
                        {
                            client.Close();
                        }
                    }

                    // The connection is made while the lock is held, so a slow or failing connect
                    // blocks SendMessage and End until it finishes.
                    ClientInfo clientInfo = new ClientInfo(IP, port, apiID);

                    Console.WriteLine("Master: connected to API {0} ...", clientInfo.m_APIID);

                    // The entry is stored before the reader starts, so the reader's identity check
                    // in the retry loop finds this exact object.
                    m_Clients[clientInfo.m_APIID] = clientInfo;

                    // Each connection gets its own thread-pool work item, which runs until its
                    // link fails.
                    ThreadPool.QueueUserWorkItem(RunAsClient, clientInfo);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Master: {0}", ex.Message);
                }
            }
        }

        public void End()
        {
            lock (m_Clients)
            {
                // SendMessage takes the same lock again. Monitor locks are re-entrant on one
                // thread, so this does not deadlock, and the dictionary is only cleared after the
                // loop.
                foreach (string apiID in m_Clients.Keys)
                {
                    ClientInfo cinfo = m_Clients[apiID];
                    pbUnregister unreg = new pbUnregister();
                    unreg.APIID = cinfo.m_APIID;
                    // The unregister message is sent before the socket is closed, so the API
                    // receives it while the link is still open.
                    SendMessage(unreg, apiID);

                    if (cinfo.m_Client != null)
                    {
                        cinfo.m_Client.Close();
                        // Once the client is closed and set to null, the reader's next GetStream
                        // or Read call throws. After Clear, its retry loop finds no entry and
                        // returns.
                        cinfo.m_Client = null;
                    }
                }
                m_Clients.Clear();
            }

            Console.WriteLine("Master: closed");
        }

        private void RunAsClient(object state)
        {
            ClientInfo targetAPI = (ClientInfo)state;

            try
            {
                while (true)
                {
                    // Read or GetStream throws once the link is closed or the client is null,
                    // which moves control to the catch.
                    pbMessage msg = pbMessageAdapter.Read(targetAPI.m_Client.GetStream());
                    OnReceiveMessage(msg, targetAPI.m_APIID);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Master: {0}", ex.Message);

                // Setting m_Client to null here makes SendMessage to this API fail and be logged
                // until a reconnect replaces the entry, and it lets Start skip closing a dead
                // client.
                targetAPI.m_Client = null;

                // The retry runs every 100 ms. For example, an API that comes back after about 2
                // seconds is reached after roughly 20 attempts, and a successful Start queues a
                // new reader for the new ClientInfo.
                while (true)
                {
                    Thread.Sleep(100);
                    lock (m_Clients)
                    {
                        ClientInfo current;
                        if (!m_Clients.TryGetValue(targetAPI.m_APIID, out current) || current != targetAPI)
                        {
                            return;     // connected again, replaced by another Start, or ended
                        }
                        //try reconnect.....
                        Start(targetAPI.m_ServerIP, targetAPI.m_ServerPort, targetAPI.m_APIID);
                    }
                }
            }
        }


        public void SendMessage(pbMessage message, string receiverAPIID)
        {
            lock (m_Clients)
            {
                try
                {
                    // A message for an unknown API id is dropped without any log.
                    if (!m_Clients.ContainsKey(receiverAPIID))
                    {
                        return;
                    }
                    // Writing while holding the lock keeps two senders from interleaving frames on
                    // one stream. A null client during a reconnect throws, and that error is
                    // caught and logged.
                    pbMessageAdapter.Write(m_Clients[receiverAPIID].m_Client.GetStream(), message);
                    Console.WriteLine("Master: send message {0} OK.", message.GetType().ToString());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Master: {0}.", ex.Message);
                }
            }
        }

        public void OnReceiveMessage(pbMessage message, string senderAPIID)
        {
            // A null here is a frame that Read could not decode, so it is skipped.
            if (message == null)
            {
                return;
            }
            if (ReceiveMessage != null)
            {
                // Handlers run on the reader's thread-pool thread, once for each API connection.
                ReceiveMessage.Invoke(message, senderAPIID);
            }
        }
    }
}
