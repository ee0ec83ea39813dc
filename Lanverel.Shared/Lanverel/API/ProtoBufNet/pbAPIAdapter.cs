/*
 * Serves one master connection at a time: it listens on the loopback address at the given port and
 * reads framed messages from the master in a loop, raising ReceiveMessage with "master" as the
 * sender. When a session ends, for any reason other than End, it accepts the next master.
 * SendMessage writes to the current master connection. End reports both links as disconnected,
 * then stops the listener and closes the session. m_Master is static, so every instance in the
 * process shares one master connection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lanverel.API.ProtoBufNet
{
    public class pbAPIAdapter : IPBAPIAdapter
    {
        public event EventOnReceive ReceiveMessage;

        /// <summary>
        /// APIID appears in log lines and in the disconnect status that End sends.
        /// </summary>
        public string APIID = "";

        private TcpListener m_Server;

        /// <summary>
        /// The default port is replaced by whatever port Start is given.
        /// </summary>
        private int m_ServerPort = 9000;

        private ManualResetEvent m_allDone = new ManualResetEvent(false);

        private List<pbMessage> m_messages = new List<pbMessage>();

        /// <summary>
        /// Because m_Master is static, the connection accepted by one adapter instance is the one
        /// that every instance's SendMessage and End use.
        /// </summary>
        private static TcpClient m_Master = null;



        public pbAPIAdapter()
        {

        }

        public void Start(string IP, int port, string apiID)
        {
            // Calling Start again first runs End, which tells the master the service is
            // disconnected and stops the old listener.
            if (m_Server != null)
            {
                End();
            }

            APIID = apiID;

            m_ServerPort = port;
            m_Server = new TcpListener(IPAddress.Parse("127.0.0.1"), m_ServerPort);
            m_Server.Start();

            // Only one accept is pending at a time, and RunAsServer posts the next one only after
            // the current session ends.
            m_Server.BeginAcceptTcpClient(RunAsServer, m_Server);
            Console.WriteLine("API server started on port {0}...", m_ServerPort.ToString());
        }

        public void End()
        {
            if (m_Server == null)
            {
                return;
            }
            //service closed
            pbConnectionInfo ci = new pbConnectionInfo();
            ci.APIID = APIID;
            ci.PriceLink = LinkStates.Disconnected;
            ci.TradeLink = LinkStates.Disconnected;
            // The status is sent before the connection is closed, while the master link is still
            // usable. The receiver id is ignored, because there is only one master.
            SendMessage(ci, null);

            Console.WriteLine("API {0}: stopped.", APIID);

            TcpListener server = m_Server;
            m_Server = null;    // cleared first, so that a session ending now does not accept on the stopped listener
            server.Stop();
            if (m_Master != null)
            {
                m_Master.Close();   // ends the session's reader
            }
        }


        private void RunAsServer(IAsyncResult result)
        {
            try
            {
                TcpListener listener = (TcpListener)result.AsyncState;
                using (TcpClient session = listener.EndAcceptTcpClient(result))

                using (NetworkStream stream = session.GetStream())
                {
                    Console.WriteLine("API {0}: master connected, read commands...", APIID);
                    m_Master = session;

                    // The loop ends only through an exception. Bad frames come back from Read as
                    // null and are skipped, while a closed or lost link raises an IOException,
                    // such as the EndOfStreamException from ReadInt32, or an
                    // ObjectDisposedException.
                    while (true)
                    {
                        pbMessage msg = pbMessageAdapter.Read(stream);
                        // Handlers run on this reader thread, so a slow handler delays the read of
                        // the next message.
                        OnReceiveMessage(msg, "master");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("API {0}: {1}", APIID, ex.Message);

                // After this, SendMessage drops messages until another master connects.
                m_Master = null;

                TcpListener server = m_Server;
                if (server != null)
                {
                    // The next master is accepted only after this one has gone, and only while the
                    // listener has not been stopped by End.
                    server.BeginAcceptTcpClient(RunAsServer, server);
                }
            }
            finally
            {
                // m_allDone is signalled every time a session or accept attempt ends, whether or
                // not it failed.
                m_allDone.Set();
            }
        }

        public void SendMessage(pbMessage message, string receiverAPIID)
        {
            // Without a master, the message is dropped silently.
            if (m_Master == null)
            {
                return;
            }

            try
            {
                // A write failure is logged but not returned, so the caller cannot tell that the
                // message was not delivered.
                pbMessageAdapter.Write(m_Master.GetStream(), message);
                Console.WriteLine("API {0}: send message {1} OK.", APIID, message.GetType().ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine("API {0}: {1}.", APIID, ex.Message);
            }
        }

        public void OnReceiveMessage(pbMessage message, string senderAPIID)
        {
            // A null here is a frame that Read could not decode.
            if (message == null)
            {
                return;
            }
            if (ReceiveMessage != null)
            {
                ReceiveMessage.Invoke(message, senderAPIID);
            }
        }
    }
}
