using System;
using ValdaDor.Common;
using SelvaRia.SSLNet;
using System.Threading;
using TradingPlatformCommons;
using System.Collections.Concurrent;
using pbTradeTally;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace TradeTallyClient
{
	public class TradeTallyClient
	{
		private ModuleTextFileLog logger;
		private readonly string logDir = string.Format("{0}\\{1}\\Logs\\TradeTally", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constants.AppdataFolder);
		private TradeTallyStream clientStream;
		private readonly string IP;
		private readonly int Port;

		private readonly string ActivationCode;

		// allow the trade data to be sent the second time in the loop of SideProc()
		// when it is not confirmed to be tallied for a certain time
		ConcurrentDictionary<string, pbTradeData> TradesWaitingForConfirm = new ConcurrentDictionary<string, pbTradeData>();

		// configured by TradeTallyServer, default to true
		bool RequireCQG = true;
		bool RequireCTP = true;
		bool RequirePATS = true;


		public TradeTallyClient(string iP, int port, string activationCode)
		{
			this.IP = iP;
			this.Port = port;
			this.ActivationCode = activationCode;

			logger = new ModuleTextFileLog(logDir, "", 15, true, "yyMMdd_HHmmssfff", 4000);

			// The last constructed instance becomes the one returned by Singleton.
			_singleton = this;
		}

		private static TradeTallyClient _singleton;
		public static TradeTallyClient Singleton
		{
			get
			{
				// not normal, just for diagnose
				if (_singleton == null)
				{
					// This fallback has an empty IP, so Initialize and SendTradeDataForTally
					// return without connecting or sending.
					_singleton = new TradeTallyClient("", 0, "DEMO");
				}
				return _singleton;
			}
		}

		public void Initialize()
		{
			if (string.IsNullOrEmpty(IP))
			{
				return;    // TradeTally server IP is not set, no need to create connection
			}

			Thread MasterThread = new Thread(MasterProc);
			MasterThread.IsBackground = true;
			MasterThread.Start();

			Thread SideThread = new Thread(SideProc);
			SideThread.IsBackground = true;
			SideThread.Start();
		}

		public void SendTradeDataForTally(string tradeID, string apiType, string orderID, string clientOrderID, int lots, DateTime tradeTime, string contract, double tradeValue)
		{
			if (string.IsNullOrEmpty(IP))
			{
				return;    // TradeTally server IP is not set, no need to create connection
			}

			if (apiType == "CQG")
			{
				if (!RequireCQG)
				{
					return;               // this platform is not required, just don't send the trade
				}
			}
			else if (apiType == "CTP")
			{
				if (!RequireCTP)
				{
					return;               // this platform is not required, just don't send the trade
				}
			}
			else if (apiType == "PATS")    // obsolete, use this to be compatible with older trading apps
			{
				if (!RequirePATS)
				{
					return;               // this platform is not required, just don't send the trade
				}
			}
			else
			{
				// Trades for any other API type are never sent.
				return;
			}

			// Only trades whose client order ID passes this check are tallied.
			if (!pbClientMessage.GetIsOurClientOrderID(clientOrderID))
			{
				return;
			}

			// The key matches the one rebuilt from the server confirmation. The same trade ID
			// under two API types stays two entries.
			string Key = apiType + "|" + tradeID;

			if (TradesWaitingForConfirm.ContainsKey(Key))
			{
				return;   // this trade data is already being processed, so don't attempt to retally it.
			}

			pbTradeData TradeData = new pbTradeData
			{
				ActivationCode = this.ActivationCode,
				APIType = apiType,
				TradeID = tradeID,
				OrderID = orderID,
				ClientOrderID = clientOrderID,
				Lots = lots,
				TradeTime = tradeTime,
				SendTime = DateTime.Now,
				Contract = contract,
				TradeValue = tradeValue
			};

			// The trade is stored before sending. If no stream is open it stays here, and
			// MasterProc sends it once the next connection is made.
			TradesWaitingForConfirm[Key] = TradeData;

			pbClientMessage ClientMessage = new pbClientMessage()
			{
				TradeData = TradeData
			};

			if ((null != clientStream) && !clientStream.IsClosed)
			{
				clientStream.SendMessage(ClientMessage.ToBytes());
				logger.LogText("to send stored trade data, id=" + TradeData.TradeID, true);
			}
		}

		void MasterProc()
		{
			logger.LogText("MasterProc started. ServerCertFile=Lanverel.cer, ServerCertName=SelvaRiaServer", true);
			logger.LogText("TradeTallyServerIP=" + IP + ", port=" + Port.ToString(), true);

			X509Certificate ServerCert = X509Certificate.CreateFromCertFile("Lanverel.cer");
			logger.LogText("ServerCert loaded.", true);

			while (true)
			{
				try
				{
					if (null == clientStream || clientStream.IsClosed)
					{
						logger.LogText("to connect.", true);

						SslSocket SslSock = new SslSocket();
						try
						{
							SslSock.Connect(IP, Port, "SelvaRiaServer", ServerCert);
							logger.LogText("Connected to TradeTallyServer", true);

							Stream Ssl = SslSock.GetStream();
							clientStream = new TradeTallyStream(SslSock, Ssl, logger);
							logger.LogText("ClientStream created, to initialize ClientStream", true);

							try
							{
								clientStream.ResetConnectionTimeout();
								clientStream.ResetHeartbeatTimer();
								// Every message starts with a 4-byte length header, so the first
								// read asks for exactly 4 bytes.
								clientStream.BeginRead(4, new AsyncCallback(DoProcessIncomingMessage));
							}
							catch (Exception e)
							{
								// Closes the new stream here. The outer catch still closes the
								// socket and rethrows, so MasterProc retries.
								clientStream.Close();
								throw new Exception("the first BeginRead fails", e);
							}
						}
						catch (Exception e)
						{
							if (null != SslSock) SslSock.Close();
							throw new Exception("reconnection failed", e);
						}

						logger.LogText("to send stored TradesWaitingForConfirm, count=" + TradesWaitingForConfirm.Count.ToString(), true);
						foreach (var TradeData in TradesWaitingForConfirm.Values)
						{
							// SendTime is also set by SideProc on another thread, hence the lock
							// on the trade object.
							lock (TradeData)
							{
								// A fresh SendTime keeps SideProc from resending the trade again
								// within the next 20 seconds.
								TradeData.SendTime = DateTime.Now;
							}
							pbClientMessage ClientMessage = new pbClientMessage
							{
								TradeData = TradeData
							};
							clientStream.SendMessage(ClientMessage.ToBytes());
							logger.LogText("to send stored trade data, id=" + TradeData.TradeID, true);
						}
						logger.LogText("done sending stored TradesWaitingForConfirm, count=" + TradesWaitingForConfirm.Count.ToString(), true);
					}
				}
				catch (Exception e)
				{
					logger.LogText("[MasterProc] exception, " + e.ToString(), true);
					// After a failure the next attempt comes about 6 seconds later (5 s here plus
					// the 1 s below).
					Thread.Sleep(5000);
				}

				Thread.Sleep(1000);
			}
		}

		private void DoProcessIncomingMessage(IAsyncResult ar)
		{
			TradeTallyStream ClientStream = (TradeTallyStream)ar.AsyncState;

			try
			{
				int count = ClientStream.EndRead(ar);

				// A zero-byte read means the server closed the connection. MasterProc sees
				// IsClosed and reconnects.
				if (count == 0)
				{
					ClientStream.Close();
					return;
				}

				// Any received data, including a heartbeat reply, restarts both the connection
				// timeout and the heartbeat timer.
				ClientStream.ResetConnectionTimeout();
				ClientStream.ResetHeartbeatTimer();
				ClientStream.ByteReceived += count;

				// start a new message
				if (ClientStream.MessageLength == 0)
				{
					// message header grabbed may not be complee
					if (ClientStream.ByteReceived == 4)
					{
						// The 4-byte length prefix is decoded in the machine's byte order.
						// ByteReceived is then reset so that it counts only body bytes.
						ClientStream.MessageLength = BitConverter.ToInt32(ClientStream.ReceiveBuffer, 0);
						ClientStream.ByteReceived = 0; // note: other than message header bytes already grabbed

						// Only lengths from 1 up to the receive buffer size are accepted. A zero,
						// negative or oversized length drops the connection instead of reading.
						if (ClientStream.MessageLength <= 0 || ClientStream.MessageLength > ClientStream.ReceiveBuffer.Length)
						{
							logger.LogText("msg is too long " + ClientStream.MessageLength.ToString() + ", dropping connection", true);
							ClientStream.Close();
							return;
						}
					}
					else
					{
						// incomplete message header, grab the remaining part
						ClientStream.BeginRead(4 - ClientStream.ByteReceived, new AsyncCallback(DoProcessIncomingMessage));
						return;
					}
				}
				// grab the remaining message body bytes
				if (ClientStream.ByteReceived < ClientStream.MessageLength)
				{
					ClientStream.BeginRead(ClientStream.MessageLength - ClientStream.ByteReceived, new AsyncCallback(DoProcessIncomingMessage));
					return;
				}

				pbServerMessage ServerMessage = pbServerMessage.CreateMessageFromBytes(ClientStream.ReceiveBuffer, 0, ClientStream.MessageLength);

				if (ServerMessage.IsHeartbeatReply)
				{
					logger.LogText("heartbeat reply received", true);
				}
				else
				{
					if (null != ServerMessage.RequiredAPITypes)
					{
						// These flags are written on the read callback thread and read by callers
						// of SendTradeDataForTally. Until the server sends them, every platform
						// counts as required.
						this.RequireCQG = ServerMessage.RequiredAPITypes.CQGRequired;
						this.RequireCTP = ServerMessage.RequiredAPITypes.CTPRequired;
						this.RequirePATS = ServerMessage.RequiredAPITypes.PATSRequired;
						logger.LogText("according to the server, RequireCQG=" + RequireCQG.ToString() + ", RequireCTP=" + RequireCTP.ToString() + ", RequirePATS=" + RequirePATS.ToString(), true);
					}

					if (null != ServerMessage.Confirmation)
					{
						// a ConcurrentDictionary is used as a drop-in replacement for the Hashtable
						// with one or a few simultaneous writer, multiple reader threads

						string Key = ServerMessage.Confirmation.APIType + "|" + ServerMessage.Confirmation.TradeID;
						logger.LogText("confirmed for tally trade id=" + Key + ", removed from TradesWaitingForConfirm", true);
						pbTradeData TradeData;
						// TryRemove ignores a key that is already gone, so a repeated or unknown
						// confirmation has no effect.
						TradesWaitingForConfirm.TryRemove(Key, out TradeData);
					}
				}

				// Clear the per-message state before the next read, or the next 4 bytes would be
				// counted as body bytes of the old message.
				ClientStream.ByteReceived = 0;
				ClientStream.MessageLength = 0;
				ClientStream.BeginRead(4, new AsyncCallback(DoProcessIncomingMessage));
			}
			catch (Exception e)
			{
				logger.LogText("[DoProcessIncomingMessage] exception. close ClientStream. " + e.ToString(), true);
				ClientStream.Close();
			}
		}

		const double ResendDelapseSeconds = 20;

		void SideProc()
		{
			while (true)
			{
				Thread.Sleep(10000);

				DateTime now = DateTime.Now;
				foreach (var TradeData in TradesWaitingForConfirm.Values)
				{
					// Example: a trade sent at t=0 becomes due after t=20 s. With a 10 s scan plus
					// 1 s per earlier entry, it is resent somewhere after that, not exactly at 20
					// s.
					if ((TradeData.SendTime + TimeSpan.FromSeconds(ResendDelapseSeconds)) < now)
					{
						// resend the trade data immedidately because it has not received
						// confirmation from the server for some time
						lock (TradeData)
						{
							TradeData.SendTime = DateTime.Now;
						}
						var ClientMessage = new pbClientMessage
						{
							TradeData = TradeData
						};
						if ((null != clientStream) && !clientStream.IsClosed)
						{
							try
							{
								clientStream.SendMessage(ClientMessage.ToBytes());
							}
							catch
							{
							}
						}
					}
					// The pause is per entry, so one pass over N waiting trades takes about N
					// seconds.
					Thread.Sleep(1000);
				}
			}
		}
	}

	class TradeTallyStream : ClientStream
	{
		public const int BufferSize = 50000; // some bulk data response (like AccountStat) can be big
		public const int ConnectionTimeout = 15000;  // in ms
		public const int HeartbeatPeriod = 10000;

		internal TradeTallyStream(SslSocket listener, Stream stream, ModuleTextFileLog logger) : base(listener, stream, ConnectionTimeout, logger, BufferSize, HeartbeatPeriod)
		{
		}

		protected override void TestProc(object obj)
		{
			// heartbeat to make sure the connection is kept alive
			var HeartbeatMessage = pbClientMessage.CreateHeartBeatMessage();
			SendMessage(HeartbeatMessage.ToBytes());
		}
	}
}
