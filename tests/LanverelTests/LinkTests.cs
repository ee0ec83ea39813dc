/*
 * Tests the TCP links between pbAPIMaster and pbAPIAdapter, and the EncryptedStream handshake. The
 * adapter listens on a port and raises ReceiveMessage for each message it reads; a master connects
 * to it. Plain TcpClient and TcpListener peers play the other side where a test needs to see the
 * raw link, and they read and write frames with pbMessageAdapter. EncryptedStreamTests joins a
 * loopback socket pair and negotiates the two ends on separate threads, because each side waits
 * for the other's messages.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lanverel.API;
using Lanverel.API.ProtoBufNet;
using Xunit;

namespace LanverelTests
{
    public class AdapterLinkTests
    {
        // The adapter outlives a master that goes away and serves the next one, both ways; End closes both sides.
        [Fact]
        public void AdapterServesTheNextMasterAfterOneGoes()
        {
            // Messages the adapter reads from whichever master is connected at the time.
            var fromMaster = new BlockingCollection<pbMessage>();
            var adapter = new pbAPIAdapter();
            adapter.ReceiveMessage += (message, sender) => fromMaster.Add(message);
            adapter.Start("127.0.0.1", 9611, "API1");

            using (var gone = new TcpClient("127.0.0.1", 9611))
            {
                // A plain client writes one framed message and then leaves when it is disposed.
                pbMessageAdapter.Write(gone.GetStream(), new pbSubscribe { APIID = "API1", ContractName = "cu" });
                Assert.True(fromMaster.TryTake(out _, 10000));
            }

            var fromAdapter = new BlockingCollection<string>();
            var master = new pbAPIMaster();
            master.ReceiveMessage += (message, sender) => fromAdapter.Add(sender + ":" + message.GetType().Name);
            // Same address and API id as the adapter; its subscribe must get through after the
            // earlier link has closed.
            master.Start("127.0.0.1", 9611, "API1");
            master.SendMessage(new pbSubscribe { APIID = "API1", ContractName = "rb" }, "API1");
            pbMessage next;
            Assert.True(fromMaster.TryTake(out next, 10000));
            Assert.Equal("rb", ((pbSubscribe)next).ContractName);
            // Addressed to "master"; the master's handler sees the sender as the API id "API1".
            adapter.SendMessage(new pbOrderInfo { APIID = "API1", OrderID = "S1" }, "master");
            Assert.Equal("API1:pbOrderInfo", fromAdapter.Take());

            // End sends the adapter a pbUnregister before it closes.
            master.End();
            Assert.IsType<pbUnregister>(fromMaster.Take());

            // End tells the master and closes its link; writing on a closed link fails
            using (var last = new TcpClient("127.0.0.1", 9611))
            {
                NetworkStream stream = last.GetStream();
                stream.ReadTimeout = 10000;
                pbMessageAdapter.Write(stream, new pbSubscribe { APIID = "API1", ContractName = "sc" });
                Assert.True(fromMaster.TryTake(out _, 10000));
                // adapter.End sends the connected peer a pbConnectionInfo and then closes the
                // link, so the next Read reaches end of stream.
                adapter.End();
                Assert.IsType<pbConnectionInfo>(pbMessageAdapter.Read(stream));
                Assert.Throws<EndOfStreamException>(() => pbMessageAdapter.Read(stream));
                // A write to a closed peer can still land in the send buffer before the reset
                // arrives, so up to ten writes 100 ms apart are tried until one throws.
                Assert.ThrowsAny<IOException>(() =>
                {
                    for (int i = 0; i < 10; i++)
                    {
                        pbMessageAdapter.Write(stream, new pbSubscribe { APIID = "API1" });
                        Thread.Sleep(100);
                    }
                });
            }
        }

        // A master keeps one link to each adapter: a second Start replaces it, an adapter that goes away for a while is
        // connected again, and End stops it.
        [Fact]
        public void MasterKeepsOneLinkToTheAdapterUntilEnd()
        {
            // The test listens where an adapter would, so it sees every connection the master
            // opens.
            var listener = new TcpListener(IPAddress.Loopback, 9612);
            listener.Start();
            var fromAdapter = new BlockingCollection<pbMessage>();
            var master = new pbAPIMaster();
            master.ReceiveMessage += (message, sender) => fromAdapter.Add(message);
            master.Start("127.0.0.1", 9612, "API2");
            TcpClient first = listener.AcceptTcpClient();
            // The master learns the link state from pbConnectionInfo messages.
            pbMessageAdapter.Write(first.GetStream(), new pbConnectionInfo { APIID = "API2", TradeLink = LinkStates.Ready });
            Assert.Equal(LinkStates.Ready, ((pbConnectionInfo)fromAdapter.Take()).TradeLink);

            // A second Start must drop the first link and open exactly one more. Pending being
            // false after a second shows there is no extra connection.
            master.Start("127.0.0.1", 9612, "API2");
            TcpClient second = listener.AcceptTcpClient();
            Thread.Sleep(1000);
            Assert.False(listener.Pending());

            // Stopping the listener and closing the live link leaves no adapter for a while. The
            // new listener reuses the address, and the master must connect again within ten
            // seconds.
            listener.Stop();
            second.Close();
            Thread.Sleep(500);
            listener = new TcpListener(IPAddress.Loopback, 9612);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Task<TcpClient> third = listener.AcceptTcpClientAsync();
            Assert.True(third.Wait(10000));

            // End sends pbUnregister on the live link, and no further connection follows.
            master.End();
            Assert.IsType<pbUnregister>(pbMessageAdapter.Read(third.Result.GetStream()));
            Thread.Sleep(1000);
            Assert.False(listener.Pending());
            first.Close();
            third.Result.Close();
            listener.Stop();
        }
    }

    public class EncryptedStreamTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; the listener stops once its single connection
        /// is accepted.
        /// </summary>
        static void Pair(out TcpClient client, out TcpClient server)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            server = listener.AcceptTcpClient();
            listener.Stop();
        }

        [Fact]
        public void NegotiatedStreamsCarryDataBothWays()
        {
            TcpClient client, server;
            Pair(out client, out server);
            // The server side runs on another task, because each side's negotiation blocks until
            // the other answers.
            Task<EncryptedStream> serverSide = Task.Run(() => EncryptedStream.NegotiateAsServer(server.GetStream()));
            EncryptedStream clientStream = EncryptedStream.NegotiateAsClient(client.GetStream());
            EncryptedStream serverStream = serverSide.Result;
            Assert.NotNull(clientStream);
            Assert.NotNull(serverStream);

            // 5003 bytes, more than the 1000-byte buffer, so the reader loops and takes whatever
            // each Read returns.
            byte[] big = Encoding.UTF8.GetBytes(new string('x', 5000) + "end");
            clientStream.Write(big, 0, big.Length);
            var received = new MemoryStream();
            var buffer = new byte[1000];
            while (received.Length < big.Length)
            {
                received.Write(buffer, 0, serverStream.Read(buffer, 0, buffer.Length));
            }
            Assert.Equal(big, received.ToArray());

            byte[] answer = Encoding.UTF8.GetBytes("ack");
            serverStream.Write(answer, 0, answer.Length);
            // A 3-byte write arrives in a single Read.
            Assert.Equal(3, clientStream.Read(buffer, 0, buffer.Length));
            Assert.Equal("ack", Encoding.UTF8.GetString(buffer, 0, 3));

            // the peer closes after its last block: the reader copies to the end
            clientStream.Write(answer, 0, answer.Length);
            client.Close();
            var rest = new MemoryStream();
            // CopyTo runs until Read returns 0, which happens once the closed peer's last block
            // has been delivered.
            serverStream.CopyTo(rest);
            Assert.Equal("ack", Encoding.UTF8.GetString(rest.ToArray()));
            server.Close();
        }

        [Fact]
        public void NegotiationFailsWhenTheEchoDoesNotMatch()
        {
            TcpClient client, server;
            Pair(out client, out server);
            Task<EncryptedStream> serverSide = Task.Run(() => EncryptedStream.NegotiateAsServer(server.GetStream()));
            NetworkStream raw = client.GetStream();
            var header = new byte[4];
            // The client side is played by hand: it reads the server's 4-byte length header and
            // key block, then sends them back with the last byte changed.
            Assert.Equal(4, raw.Read(header, 0, 4));
            var keys = new byte[BitConverter.ToInt32(header, 0)];
            // Read may return fewer bytes than requested, so it loops until the whole block has
            // arrived.
            for (int n = 0; n < keys.Length; n += raw.Read(keys, n, keys.Length - n)) { }
            keys[keys.Length - 1] ^= 1;   // a different IV
            raw.Write(header, 0, 4);
            raw.Write(keys, 0, keys.Length);
            // When the echo does not match, the server gives up and returns null instead of
            // throwing.
            Assert.Null(serverSide.Result);
            client.Close();
            server.Close();
        }
    }
}
