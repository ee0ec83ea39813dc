/*
 * Unit tests for the shared libraries. They check LanverelUtility's static logging, clock,
 * hashing, radix and file helpers, GetAuthCode reading a broker zip, NtpHelper against a local
 * time server, and the protobuf, trade-tally and authentication message formats, which are encoded
 * and decoded back so their fields can be compared. Inputs are built in memory or in a fresh temp
 * folder. BrokerInfoTests changes the process working directory and runs its calls in a second
 * AppDomain, and NtpHelperTests needs a time server on loopback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AuthenticationCommons;
using Ionic.Zip;
using Lanverel.API.ProtoBufNet;
using pbTradeTally;
using TradingPlatformCommons;
using CommodityName = TradingPlatformCommons.Data.CommodityName;
using ContractFullName = TradingPlatformCommons.Data.ContractFullName;
using VirtualTradingCommons;
using Xunit;

namespace LanverelTests
{
    public class LanverelUtilityTests
    {
        [Fact]
        public void LoggersTakeTheMessagesOfTheirLevel()
        {
            var writer = new StringWriter();
            // The writer takes WARN and above, so the INFO line is dropped and the ERROR line
            // kept. After ChangeLogLevel moves this writer to DEBUG, the DEBUG line is kept too.
            // The 7f3a suffix keeps the checks from matching lines that other tests send through
            // the same static logger.
            LanverelUtility.AddLogger(writer, LogLevel.WARN, false, true);
            LanverelUtility.Log("info-7f3a", LogLevel.INFO);
            LanverelUtility.Log("error-7f3a", LogLevel.ERROR);
            LanverelUtility.ChangeLogLevel(writer, LogLevel.DEBUG);
            LanverelUtility.Log("debug-7f3a", LogLevel.DEBUG);
            LanverelUtility.LogObject(new { Contract = "cu-7f3a", Lots = 2 }, LogLevel.WARN);
            // The writer is read only after FlushLog.
            LanverelUtility.FlushLog();
            string text = writer.ToString();
            Assert.DoesNotContain("info-7f3a", text);
            Assert.Contains("ERROR\u0001error-7f3a", text);
            Assert.Contains("DEBUG\u0001debug-7f3a", text);
            // LogObject is expected to write the object's properties as quoted names and values.
            Assert.Contains("\"Contract\": \"cu-7f3a\"", text);
        }

        // Contract and commodity names are keys whatever their case, also under a culture with its own upper case (Turkish i).
        [Fact]
        public void NamesAreKeysWhateverTheirCase()
        {
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under tr-TR, "NI" lowercases to "nı" with a dotless i, and "i" uppercases to a
            // dotted İ. So "ni" and "NI", or "i" and "I", match only if the names compare without
            // the current culture's casing.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try
            {
                var prices = new Dictionary<ContractFullName, int> { { new ContractFullName("SHFE", "ni", "2705"), 1 } };
                Assert.True(prices.ContainsKey(new ContractFullName("shfe", "NI", "2705")));
                var commodities = new HashSet<CommodityName> { new CommodityName("DCE", "i") };
                Assert.Contains(new CommodityName("DCE", "I"), commodities);
            }
            finally
            {
                // The thread's culture is restored so that later tests on this thread are not run
                // under Turkish rules.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        // Loggers added while another thread logs lose none of its lines.
        [Fact]
        public void LoggingGoesOnWhileLoggersAreAdded()
        {
            var writer = new StringWriter();
            LanverelUtility.AddLogger(writer, LogLevel.INFO, false);
            bool logging = true;
            // Up to 3000 ERROR loggers are added, with a spin between additions, while the main
            // thread logs 10000 lines. Every one of those lines must still reach the first writer.
            var adding = new System.Threading.Thread(() =>
            {
                for (int i = 0; i < 3000 && logging; i++)
                {
                    LanverelUtility.AddLogger(new StringWriter(), LogLevel.ERROR);
                    System.Threading.Thread.SpinWait(2000);
                }
            });
            adding.Start();
            for (int i = 0; i < 10000; i++) LanverelUtility.Log("line-5c1e");
            logging = false;
            adding.Join();
            LanverelUtility.FlushLog();
            // The count takes only lines that begin with the message, so exactly 10000 such lines
            // must be in the first writer.
            Assert.Equal(10000, writer.ToString().Split('\n').Count(l => l.StartsWith("line-5c1e")));
        }

        [Fact]
        public void ChinaClockRunsOnChinaStandardTime()
        {
            // GetTime for China Standard Time must sit 8 hours ahead of UTC, within 0.01 h, which
            // is 36 seconds either way. The four calls after it make no assertion and need only to
            // return without throwing.
            TimeSpan offset = LanverelUtility.GetTime("China Standard Time") - DateTime.UtcNow;
            Assert.InRange(offset.TotalHours, 7.99, 8.01);
            LanverelUtility.GetIsChinaTrading();
            LanverelUtility.GetIsChinaReset();
            LanverelUtility.GetIsSHFENightSessionEnd();
            LanverelUtility.GetIsWUXITrading();
        }

        [Fact]
        public void PasswordHashesVerifyOnlyTheirPassword()
        {
            string hash = LanverelUtility.HashPassword("s3cret");
            // A hash is 48 characters long. Two hashes of the same password must differ, so a hash
            // cannot be checked by hashing again: only VerifyPassword tells whether a password
            // matches it.
            Assert.Equal(48, hash.Length);
            Assert.NotEqual(hash, LanverelUtility.HashPassword("s3cret"));
            Assert.True(LanverelUtility.VerifyPassword("s3cret", hash));
            Assert.False(LanverelUtility.VerifyPassword("s3cret!", hash));
        }

        [Fact]
        public void DecimalToArbitrarySystemChecksTheRadix()
        {
            // Digits run 0 to 9, then upper case, then lower case, so base 16 uses A to F (255
            // gives FF) and base 62 ends at z (61 gives z). A negative number gets a leading minus
            // (-5 in base 2 gives -101), and zero gives "0". Radix 2 and 62 work, while 1 and 63
            // throw ArgumentException.
            Assert.Equal("FF", LanverelUtility.DecimalToArbitrarySystem(255, 16));
            Assert.Equal("-101", LanverelUtility.DecimalToArbitrarySystem(-5, 2));
            Assert.Equal("0", LanverelUtility.DecimalToArbitrarySystem(0, 7));
            Assert.Equal("z", LanverelUtility.DecimalToArbitrarySystem(61, 62));
            Assert.Throws<ArgumentException>(() => LanverelUtility.DecimalToArbitrarySystem(5, 1));
            Assert.Throws<ArgumentException>(() => LanverelUtility.DecimalToArbitrarySystem(5, 63));
        }

        [Fact]
        public void FileHelpers()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanverel-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "app.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"Server\" value=\"127.0.0.1\" /></appSettings></configuration>");
            // A key that is present gives its value. A missing key, and also a missing file, give
            // an empty string rather than an exception.
            Assert.Equal("127.0.0.1", LanverelUtility.GetValueFromAppConfigFile(config, "Server"));
            Assert.Equal("", LanverelUtility.GetValueFromAppConfigFile(config, "Port"));
            Assert.Equal("", LanverelUtility.GetValueFromAppConfigFile(Path.Combine(dir, "missing.config"), "Server"));

            string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b"), c = Path.Combine(dir, "c");
            File.WriteAllText(a, "abc");
            File.WriteAllText(b, "abc");
            File.WriteAllText(c, "abd");
            // All three files get one write time so that only their contents differ.
            foreach (string f in new[] { a, b, c }) File.SetLastWriteTime(f, new DateTime(2026, 1, 2, 3, 4, 5));
            // With true the contents are compared, so "abc" and "abd" differ. With false the two
            // same-length files count as identical. Once c grows to four bytes, even false tells
            // them apart.
            Assert.True(LanverelUtility.FilesAreIdentical(a, b, true));
            Assert.True(LanverelUtility.FilesAreIdentical(a, c, false));
            Assert.False(LanverelUtility.FilesAreIdentical(a, c, true));
            File.WriteAllText(c, "abcd");
            File.SetLastWriteTime(c, new DateTime(2026, 1, 2, 3, 4, 5));
            Assert.False(LanverelUtility.FilesAreIdentical(a, c, false));

            // A path under dir counts as a subdirectory, while dir itself does not. A sibling such
            // as dir2 does not count either, although a bare string-prefix test would accept it.
            Assert.True(LanverelUtility.IsSubDirectoryOf(Path.Combine(dir, "Logs", "x.txt"), dir));
            Assert.False(LanverelUtility.IsSubDirectoryOf(dir, dir));
            Assert.False(LanverelUtility.IsSubDirectoryOf(dir + "2", dir));
        }
    }

    [Collection("OTC")]   // the working directory changes for a moment: not while VirtualClient loads Lanverel.cer
    public class BrokerInfoTests
    {
        [Fact]
        public void GetAuthCodeReadsTheBrokerZipOfTheWorkingDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanverel-broker-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (var zip = new ZipFile())
            {
                zip.Password = "<zip-password>";
                // Two brokers go into a password-protected zip entry, and the zip is saved as
                // BrokerInfoNewCTP, with no extension, in the temporary working directory.
                zip.AddEntry("BrokerInfo.xml", "<brokers><broker><brokerID>9999</brokerID><brokerName>SimNow</brokerName><authCode>0000000000000000</authCode></broker>"
                    + "<broker><brokerID>4040</brokerID><brokerName>Other</brokerName><authCode>ABCD</authCode></broker></brokers>");
                zip.Save(Path.Combine(dir, "BrokerInfoNewCTP"));
            }
            string previous = Environment.CurrentDirectory;
            // The calls run in a new AppDomain built from this domain's setup, so
            // LanverelUtility's static fields there start unset. Results come back through SetData
            // and GetData, because the callback is a static method that returns nothing.
            AppDomain domain = AppDomain.CreateDomain("broker", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                Environment.CurrentDirectory = dir;
                domain.DoCallBack(AskAuthCodes);
            }
            finally
            {
                // The working directory is restored in finally, even if the callback throws.
                Environment.CurrentDirectory = previous;
            }
            // Only a matching ID and name give the code: 4040 with Other gives ABCD. 4040 with
            // SimNow, and the unknown broker 1, each give an empty string or null, since
            // string.Join writes both as nothing.
            Assert.Equal("0000000000000000|ABCD||", domain.GetData("codes"));
            AppDomain.Unload(domain);
        }

        static void AskAuthCodes()
        {
            AppDomain.CurrentDomain.SetData("codes", string.Join("|", LanverelUtility.GetAuthCode("9999", "SimNow"), LanverelUtility.GetAuthCode("4040", "Other"),
                LanverelUtility.GetAuthCode("4040", "SimNow"), LanverelUtility.GetAuthCode("1", "None")));
        }
    }

    public class NtpHelperTests
    {
        // chrony serves the time on 127.0.0.1 (.ci/run starts it)
        [Fact]
        public void NetworkTimeFromTheNtpServerSetting()
        {
            string previous = NtpHelper.NtpServer;
            // NtpServer is a static setting, so it is pointed at loopback and restored in finally.
            NtpHelper.NtpServer = "127.0.0.1";
            try
            {
                // GetNetworkTime is compared with DateTime.Now, not UtcNow, so it is expected to
                // return local time, within two seconds.
                Assert.InRange((NtpHelper.GetNetworkTime() - DateTime.Now).TotalSeconds, -2, 2);
            }
            finally
            {
                NtpHelper.NtpServer = previous;
            }
        }
    }

    public class MessageFormatTests
    {
        [Fact]
        public void PbMessagesRoundTripByTheirTypeName()
        {
            var order = new pbOrderInfo { APIID = "OTC", OrderID = "S1", Lots = 3, Side = OrderSides.Sell, Status = OrderStates.Working, RelatedOrder = "S0" };
            byte[] bytes = pbMessage.GetBytes(order);
            // GetMessage picks the message type from the bytes alone. The cast then checks that
            // the right type came back, and the array compares the decoded fields.
            var copy = (pbOrderInfo)pbMessage.GetMessage(bytes, 0, bytes.Length);
            Assert.Equal(new object[] { "S1", 3, OrderSides.Sell, OrderStates.Working, "S0" }, new object[] { copy.OrderID, copy.Lots, copy.Side, copy.Status, copy.RelatedOrder });

            // The subscribe message is copied five bytes into a larger buffer, so decoding must
            // honour the offset and length it is given.
            var padded = new byte[bytes.Length + 5];
            byte[] subscribe = pbMessage.GetBytes(new pbSubscribe { APIID = "GW", ExchangeName = "SHFE", ContractName = "cu", ContractDate = "2702", DOM = true });
            Array.Copy(subscribe, 0, padded, 5, subscribe.Length);
            var sub = (pbSubscribe)pbMessage.GetMessage(padded, 5, subscribe.Length);
            Assert.Equal("SHFE\\cu\\2702", sub.ExchangeName + "\\" + sub.ContractName + "\\" + sub.ContractDate);
            Assert.True(sub.DOM);

            byte[] info = pbMessage.GetBytes(new pbConnectionInfo { APIID = "GW", PriceLink = LinkStates.Ready, LastError = "none" });
            Assert.Equal(LinkStates.Ready, ((pbConnectionInfo)pbMessage.GetMessage(info, 0, info.Length)).PriceLink);
            // A type name that matches no message type gives null rather than an exception.
            Assert.Null(pbMessage.GetMessage(Encoding.UTF8.GetBytes("\x07Unknown"), 0, 8));

            // a call's arguments keep their places, also a null one, and a call may have none
            var call = new pbHubReqNonInterfaceMethod { APIID = "GW", MethodName = "Ping", Arguments = new object[] { 1.5, null, "x" } };
            byte[] callBytes = pbMessage.GetBytes(call);
            Assert.Equal(new object[] { 1.5, null, "x" }, ((pbHubReqNonInterfaceMethod)pbMessage.GetMessage(callBytes, 0, callBytes.Length)).Arguments);
            callBytes = pbMessage.GetBytes(new pbHubReqNonInterfaceMethod { APIID = "GW", MethodName = "Ping", Arguments = new object[0] });
            var none = (pbHubReqNonInterfaceMethod)pbMessage.GetMessage(callBytes, 0, callBytes.Length);
            Assert.Empty(none.Arguments);
            // An empty argument list also comes back with an empty Types list.
            Assert.Empty(none.Types);

            // Enum-keyed dictionaries of decimals must survive a round trip, with 0.0001m kept
            // exactly.
            var rates = new CommissionRates { CommissionPerLot = new Dictionary<OrderOpenOrClose, decimal> { { OrderOpenOrClose.Open, 2.5m } },
                CommissionPerValue = new Dictionary<OrderOpenOrClose, decimal> { { OrderOpenOrClose.CloseToday, 0.0001m } } };
            byte[] contract = pbMessage.GetBytes(new pbUserContractInfo { APIID = "GW", AccountName = "8001", ExchangeName = "SHFE", ContractName = "cu", ContractDate = "2702", CommissionRates = rates });
            CommissionRates copied = ((pbUserContractInfo)pbMessage.GetMessage(contract, 0, contract.Length)).CommissionRates;
            Assert.Equal(2.5m, copied.CommissionPerLot[OrderOpenOrClose.Open]);
            Assert.Equal(0.0001m, copied.CommissionPerValue[OrderOpenOrClose.CloseToday]);
        }

        [Fact]
        public void PbMessagesCompareAndCopy()
        {
            var bid = new List<pbPriceItem> { new pbPriceItem("100", 2) };
            var quote = new pbPriceInfo { BidDOM = bid, Total = new pbPriceItem(5) };
            // Quotes compare by value. Both share one BidDOM list, so this checks equal totals and
            // a differing Last price, not the comparison of separate lists.
            Assert.True(quote.Equals(new pbPriceInfo { BidDOM = bid, Total = new pbPriceItem(5) }));
            Assert.False(quote.Equals(new pbPriceInfo { BidDOM = bid, Total = new pbPriceItem(5), Last = new pbPriceItem("101", 1) }));

            var account = new pbAccountInfo { TraderAccount = "8001" };
            account.HardEquities["USD"] = 100;
            // GetCopy must copy HardEquities as well: after the copy is changed to 50, the
            // original still holds 100.
            pbAccountInfo copy = account.GetCopy();
            copy.HardEquities["USD"] = 50;
            Assert.Equal(100, account.HardEquities["USD"]);
        }

        [Fact]
        public void TradeTallyMessagesRoundTrip()
        {
            var trade = new pbClientMessage { TradeData = new pbTradeData { TradeID = "T1", Lots = 4, Contract = "SHFE\\cu\\2702", TradeValue = 304000 } };
            pbClientMessage copy = pbClientMessage.CreateMessageFromBytes(trade.ToBytes());
            // TradeValue comes back as the double 304000.0, because the boxed values are compared
            // with Equals, where an int would not match. A trade message must not read as a
            // heartbeat.
            Assert.Equal(new object[] { "T1", 4, 304000.0, false }, new object[] { copy.TradeData.TradeID, copy.TradeData.Lots, copy.TradeData.TradeValue, copy.IsHeartbeat });
            Assert.True(pbClientMessage.CreateMessageFromBytes(pbClientMessage.CreateHeartBeatMessage().ToBytes()).IsHeartbeat);
            // An ID made of ClientOrderIDCQGPrefix and a suffix counts as one of ours, while an ID
            // without that prefix does not.
            Assert.True(pbClientMessage.GetIsOurClientOrderID(pbClientMessage.ClientOrderIDCQGPrefix + "-1"));
            Assert.False(pbClientMessage.GetIsOurClientOrderID("1-62869"));

            var reply = new pbServerMessage { Confirmation = new pbTradeDataConfirmation { TradeID = "T1", APIType = "CTP" }, RequiredAPITypes = new pbRequiredAPITypes { CTPRequired = true } };
            pbServerMessage replyCopy = pbServerMessage.CreateMessageFromBytes(reply.ToBytes());
            Assert.Equal(new object[] { "T1", true, false }, new object[] { replyCopy.Confirmation.TradeID, replyCopy.RequiredAPITypes.CTPRequired, replyCopy.IsHeartbeatReply });
            Assert.True(pbServerMessage.CreateMessageFromBytes(pbServerMessage.CreateHeartBeatReplyMessage().ToBytes()).IsHeartbeatReply);
            // Bytes that do not decode give null rather than an exception.
            Assert.Null(pbServerMessage.CreateMessageFromBytes(new byte[] { 0xFF, 0xFF, 0xFF }));
        }

        // An OTC client message with neither a code nor arguments has nothing to send.
        [Fact]
        public void EmptyOtcClientMessageHasNoBytes()
        {
            // GetBytes reports -1 instead of a byte count when there is nothing to encode.
            Assert.Equal(-1, new ClientNetworkResponse().GetBytes(new byte[256]));
        }

        [Fact]
        public void AuthenticationMessagesRoundTripWithOrWithoutBrokers()
        {
            var buffer = new byte[1024];
            // GetBytes returns the number of bytes it wrote, and that count bounds the decode.
            int n = new ClientMessage(1, "ACT-1", "18.12", "zh-Hans", 2).GetBytes(buffer, 0, buffer.Length);
            ClientMessage client = ClientMessage.GetMessage(buffer, 0, n);
            Assert.Equal(new object[] { 1, "ACT-1", "18.12", "zh-Hans", 2 }, new object[] { client.MessageCode, client.ActivationCode, client.Version, client.Lang, client.Mode });

            n = new ServerMessage(7, "ok", "18.13", "http://127.0.0.1/get", "rw", "B1").GetBytes(buffer, 0, buffer.Length);
            ServerMessage server = ServerMessage.GetMessage(buffer, 0, n);
            Assert.Equal(new object[] { 7, "ok", "18.13", "http://127.0.0.1/get", "rw", "B1" },
                new object[] { server.MessageCode, server.Message, server.LatestVersion, server.DownloadURL, server.Rights, server.Brokers });
            // an older server sends no brokers
            Assert.Equal("", ServerMessage.GetMessage(buffer, 0, n - 3).Brokers);
            Assert.Equal("rw", ServerMessage.GetMessage(buffer, 0, n - 3).Rights);
        }
    }
}
