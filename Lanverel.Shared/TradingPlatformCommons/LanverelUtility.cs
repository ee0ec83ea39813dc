/*
 * Shared static helpers: China-time session checks, a multi-writer logger, JSON object logging,
 * file hashing and comparison, password hashing, broker auth-code lookup and small conversions.
 * Logging runs through _loggers, a locked map from each registered TextWriter to a LanverelLogger:
 * Log writes to every logger whose level admits the message, FlushLog flushes them, and
 * LowestLevelOfLoggers lets LogObject skip serializing. The static constructor sets Json.NET
 * defaults and loads the BrokerInfo table that GetAuthCode reads. The time checks convert the
 * current clock to China Standard Time and test fixed windows with strict bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using Ionic.Zip;
using Newtonsoft.Json;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics;

namespace TradingPlatformCommons
{
    /// <summary>
    /// Order matters: Log writes a message only to loggers whose Level is at or below the message
    /// level, so All (0) admits everything and ERROR admits only errors.
    /// </summary>
    public enum LogLevel
    {
        All = 0,
        TRACE = 1,
        DEBUG = 2,
        INFO = 3,
        WARN = 4,
        ERROR = 5,
    }

    public static class LanverelUtility
    {
        /// <summary>
        /// Keyed by the TextWriter passed to AddLogger, not by the synchronized wrapper, so
        /// ChangeLogLevel needs that same instance.
        /// </summary>
        private static Dictionary<TextWriter, LanverelLogger> _loggers = new Dictionary<TextWriter, LanverelLogger>();

        public static TextWriter MainDiskLog = null;
        /// <summary>
        /// volatile so the flush thread sees the write from StopFlushLog without taking a lock.
        /// </summary>
        private static volatile bool FlushLogToStop = false;
        public static MyTextWriter LogTextWriter = new MyTextWriter();

        /// <summary>
        /// Starts at ERROR, so until a lower-level logger is added, LogObject drops anything below
        /// ERROR before serializing it.
        /// </summary>
        public static LogLevel LowestLevelOfLoggers = LogLevel.ERROR;

        /// <summary>
        /// Filled only by the static constructor; each key is brokerID, a 0x1F separator char, then
        /// brokerName.
        /// </summary>
        private static Dictionary<string, string> BrokerInfo = new Dictionary<string, string>();

        public static bool GetIsChinaReset()
        {
            string chinaTZString = "China Standard Time";
            DateTime chinaTime = GetTime(chinaTZString);

            if (chinaTime.DayOfWeek != DayOfWeek.Saturday && chinaTime.DayOfWeek != DayOfWeek.Sunday)
            {
                // True on weekdays only strictly between 19:30:00 and 19:30:10 China time; both
                // bounds are exclusive, so exactly 19:30:00 returns false.
                if (chinaTime > new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 19, 30, 0) && chinaTime < new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 19, 30, 10))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool GetIsChinaTrading()
        {
            string chinaTZString = "China Standard Time";
            DateTime chinaTime = GetTime(chinaTZString);

            // Three windows: weekdays after 20:40, Tuesday through Saturday before 04:30, and
            // weekdays from 08:40 to 16:30. For example Saturday 03:00 passes the second clause,
            // while Monday 03:00 fails all three.
            if ((chinaTime.DayOfWeek != DayOfWeek.Saturday && chinaTime.DayOfWeek != DayOfWeek.Sunday && chinaTime > new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 20, 40, 0))
                || (chinaTime.DayOfWeek != DayOfWeek.Monday && chinaTime.DayOfWeek != DayOfWeek.Sunday && chinaTime < new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 4, 30, 0))
                || (chinaTime.DayOfWeek != DayOfWeek.Saturday && chinaTime.DayOfWeek != DayOfWeek.Sunday && chinaTime > new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 8, 40, 0) && chinaTime < new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 16, 30, 0)))
            {
                return true;
            }
            return false;
        }

        // configure new CTP instance to restart
        public static bool GetRestartNewCTPInstances()
        {

            string chinaTZString = "China Standard Time";
            DateTime chinaTime = GetTime(chinaTZString);


            // && binds tighter than ||, so this is two weekday windows, 20:27:00 to 20:27:30 and
            // 08:27:00 to 08:27:30, each thirty seconds wide with exclusive bounds.
            if (chinaTime.DayOfWeek != DayOfWeek.Saturday && chinaTime.DayOfWeek != DayOfWeek.Sunday && chinaTime > new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 20, 27, 0) && chinaTime < new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 20, 27, 30) || chinaTime.DayOfWeek != DayOfWeek.Saturday && chinaTime.DayOfWeek != DayOfWeek.Sunday && chinaTime > new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 8, 27, 0) && chinaTime < new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 8, 27, 30))
            {
                return true;
            }
            return false;
        }
        // configure  submit CTP data
        public static bool GetIsTimeToSubmitCTPData()
        {
            string chinaTZString = "China Standard Time";
            DateTime chinaTime = GetTime(chinaTZString);

            // Same shape as the restart check: two thirty-second weekday windows, starting at
            // 20:46:00 and 08:46:00, with exclusive bounds.
            if (chinaTime.DayOfWeek != DayOfWeek.Saturday && chinaTime.DayOfWeek != DayOfWeek.Sunday && chinaTime > new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 20, 46, 0) && chinaTime < new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 20, 46, 30) || chinaTime.DayOfWeek != DayOfWeek.Saturday && chinaTime.DayOfWeek != DayOfWeek.Sunday && chinaTime > new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 8, 46, 0) && chinaTime < new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 8, 46, 30))
            {
                return true;
            }
            return false;
        }

        public static bool GetIsWUXITrading()
        {
            string chinaTZString = "China Standard Time";
            DateTime chinaTime = GetTime(chinaTZString);


            // Tuesday through Saturday before 04:30, or any weekday after 08:15 until midnight;
            // Saturday after 08:15 is false.
            if ((chinaTime.DayOfWeek != DayOfWeek.Monday && chinaTime.DayOfWeek != DayOfWeek.Sunday && chinaTime < new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 4, 30, 0))
                || (chinaTime.DayOfWeek != DayOfWeek.Saturday && chinaTime.DayOfWeek != DayOfWeek.Sunday && chinaTime > new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 8, 15, 0)))
            {
                return true;
            }
            return false;
        }

        public static bool GetIsSHFENightSessionEnd()
        {
            string chinaTZString = "China Standard Time";
            DateTime chinaTime = GetTime(chinaTZString);

            // No weekday check: true on every day strictly between 02:30:30 and 08:50:00 China
            // time.
            if (chinaTime > new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 2, 30, 30) && chinaTime < new DateTime(chinaTime.Year, chinaTime.Month, chinaTime.Day, 8, 50, 0))
            {
                return true;
            }
            return false;
        }

        public static DateTime GetTime(string tzString)
        {
            DateTime now = DateTime.Now;
            // TZConvert accepts Windows or IANA zone IDs; an unknown ID throws, and the Get*
            // checks above let that exception propagate.
            TimeZoneInfo timeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo(tzString);
            // DateTime.Now has Local kind, so ConvertTime treats it as local time before shifting
            // it to the target zone.
            DateTime time = TimeZoneInfo.ConvertTime(now, timeZone);
            return time;
        }

        public static void AddLogger(TextWriter tw, LogLevel level = LogLevel.INFO, bool doLogTime = true, bool doLogLogLevel = false)
        {
            try
            {
                // A null writer makes the TextWriter.Synchronized call inside LanverelLogger
                // throw; the catch below swallows that and nothing is registered.
                LanverelLogger tl = new LanverelLogger(tw, level);
                tl.DoLogTime = doLogTime;
                tl.DoLogLogLevel = doLogLogLevel;

                lock (_loggers)
                {
                    // Add throws for a writer that is already registered; the exception is
                    // swallowed, so a second AddLogger for the same writer leaves the first
                    // logger's settings unchanged.
                    _loggers.Add(tw, tl);
                    // This only ever lowers the shared minimum; raising it happens only in
                    // ChangeLogLevel.
                    if (level < LowestLevelOfLoggers)
                    {
                        LowestLevelOfLoggers = level;
                    }
                }
            }
            catch
            {
            }
        }

        public static void ChangeLogLevel(TextWriter tw, LogLevel level)
        {
            try
            {
                LanverelLogger tl;
                // A writer that was never registered is ignored.
                if (_loggers.TryGetValue(tw, out tl))
                {
                    tl.Level = level;
                    lock (_loggers)
                    {
                        if (level < LowestLevelOfLoggers)
                        {
                            LowestLevelOfLoggers = level;

                        }
                        else
                        {
                            // Raising one level may raise the minimum, so it is recomputed over
                            // all loggers, including the one just changed. Example: loggers at
                            // DEBUG and WARN, the DEBUG one changed to ERROR, so the minimum
                            // becomes WARN.
                            LowestLevelOfLoggers = _loggers.Values.Min(l => l.Level);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public static void FlushLog()
        {
            try
            {
                // Holding the lock keeps Log from writing during the flush, and an exception from
                // one writer skips the flushes of the writers after it.
                lock (_loggers)
                {
                    foreach (LanverelLogger tl in _loggers.Values)
                    {
                        tl.ThreadSafeWriter.Flush();
                    }
                }
            }
            catch
            {
            }
        }

        public static void FlushLogWithInterval(int intervalMilliseconds)
        {
            // Each call starts its own thread, and clearing the shared flag here also keeps alive
            // an earlier thread that has not woken since StopFlushLog.
            FlushLogToStop = false;
            Thread flushThread = new Thread(new ParameterizedThreadStart((o) =>
            {
                while (!FlushLogToStop)
                {
                    Thread.Sleep(intervalMilliseconds);
                    // Checked again after sleeping so that a stop requested during the sleep skips
                    // the final flush.
                    if (FlushLogToStop)
                        return;
                    FlushLog();
                }
            }));
            // A background thread does not keep the process alive at exit.
            flushThread.IsBackground = true;
            flushThread.Start();
        }

        public static void StopFlushLog()
        {
            // Threads notice this only after their current sleep, so stopping can take up to one
            // interval.
            FlushLogToStop = true;
        }

        // logging
        public static void Log(string s, LogLevel level = LogLevel.INFO)
        {
            // Any writer exception is swallowed and the remaining loggers are skipped for that
            // message, so Log never throws to its caller.
            try
            {
                lock (_loggers)
                {
                    foreach (LanverelLogger tl in _loggers.Values)
                    {
                        // the logger has to be in a level less than or equal to message's level to write the message
                        if (level >= tl.Level)
                        {
                            // The time is prefixed first and the level then goes in front of it,
                            // so with both enabled an INFO line reads INFO, a 0x01 char, the
                            // timestamp, a space, then the message.
                            string line = s;
                            if (tl.DoLogTime)
                                line = DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " " + line;
                            if (tl.DoLogLogLevel)
                                line = level.ToString() + "\x01" + line;
                            tl.ThreadSafeWriter.WriteLine(line);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void Output2Trace(string s)
        {
            Trace.WriteLine(DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " " + s);
        }

        public static string SerializeObjectWrapper(this Object value)
        {
            // null gives an empty string instead of being serialized.
            if (value == null)
            {
                return "";
            }
            try
            {
                // Types implementing IJsonNetSerializationCustomized supply their own text and
                // bypass Json.NET.
                if (value is IJsonNetSerializationCustomized)
                {
                    return (value as IJsonNetSerializationCustomized).CustomizedSerialize();
                }

                // Uses the default settings from the static constructor, which ignore reference
                // loops instead of throwing on them.
                return JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented);
            }
            catch
            {
                // If serialization throws, the object's ToString is the fallback.
                return value.ToString();
            }
        }

        public static void LogObject(this Object value, LogLevel level)
        {
            // Cheap pre-check so nothing is serialized when every logger would discard the
            // message.
            if (level < LowestLevelOfLoggers) return;
            try
            {
                Log(SerializeObjectWrapper(value), level);
            }
            catch (Exception e)
            {
                Log("Exception in LogObject of type " + value.GetType().Name + ": " + e.ToString(), LogLevel.WARN);
            }
        }

        public static void LogFileHashValues(string filePath, LogLevel logLevel = LogLevel.INFO)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        var hash = md5.ComputeHash(stream);
                        // Hex string with the dashes removed, e.g. bytes 0x0A 0xFF give 0AFF;
                        // BitConverter writes upper-case digits.
                        var hashValue = BitConverter.ToString(hash).Replace("-", string.Empty);
                        // Removes the application base directory so files under it are logged by
                        // relative path; other paths stay as given.
                        string actualFilePath = filePath.Replace(AppDomain.CurrentDomain.BaseDirectory, string.Empty);
                        Log(string.Format("File Name : {0} | Hash Values : {1}", actualFilePath, hashValue), logLevel);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures such as a missing file are logged at WARN rather than thrown.
                Log("Exception in LogFileHashValues of " + filePath.Replace(AppDomain.CurrentDomain.BaseDirectory, string.Empty) + ": "  + e.ToString(), LogLevel.WARN);
            }

        }

        // generate a 128-bit salt using a secure PRNG
        // derive a 160-bit subkey (use HMACSHA1 with 10,000 iterations)
        // Output format is: 16 bytes salt + 20 bytes subkey = 36 bytes before base64 encode, so 48 bytes after base64 encode
        public static string HashPassword(string password)
        {
            // generate a 128-bit random salt using a secure PRNG
            byte[] salt = new byte[128 / 8];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }

            // derive a 160-bit subkey: use HMACSHA1 with 10,000 iterations
            var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000);
            byte[] subkey = pbkdf2.GetBytes(20);

            byte[] outputBytes = new byte[36];
            Array.Copy(salt, 0, outputBytes, 0, 16);
            Array.Copy(subkey, 0, outputBytes, 16, 20);            

            // A fresh salt on each call means hashing the same password twice gives different
            // strings, so stored hashes can only be checked through VerifyPassword.
            return Convert.ToBase64String(outputBytes);
        }

        public static bool VerifyPassword(string password, string savedPasswordHash)
        {
            // Throws FormatException for text that is not Base64; the decoded layout must match
            // HashPassword, salt first and then the subkey.
            byte[] hashBytes = Convert.FromBase64String(savedPasswordHash); // 48 bytes after base64 encode

            // get the salt
            byte[] salt = new byte[128 / 8];
            Array.Copy(hashBytes, 0, salt, 0, 16);

            // compute the hash on the password the user entered, use HMACSHA1 with 10,000 iterations
            var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000);
            // Same salt and iteration count as HashPassword, so a correct password reproduces the
            // stored subkey.
            byte[] subkey = pbkdf2.GetBytes(20);

            // check the passwords
            for (int i = 0; i < 20; i++)
            {
                // The stored subkey starts at offset 16; the method returns false at the first
                // byte that differs.
                if (hashBytes[i + 16] != subkey[i])
                {
                    return false;
                }
            }
            return true;
        }

        static LanverelUtility()
        {
            // Set first so that every JsonConvert call without explicit settings ignores reference
            // loops.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };

            var ms = new MemoryStream();
            // The relative name resolves against the current working directory; when the file is
            // absent BrokerInfo stays empty and GetAuthCode always returns an empty string.
            if (!File.Exists("BrokerInfoNewCTP")) return;
            var zip = ZipFile.Read("BrokerInfoNewCTP");
            zip.Password = "<zip-password>";
            // Extracts the entry into memory; the stream is rewound below because extraction
            // leaves its position at the end.
            zip["BrokerInfo.xml"].Extract(ms);
            zip.Dispose();
            ms.Seek(0, SeekOrigin.Begin);
            StreamReader sr = new StreamReader(ms);

            XDocument brokerInfoDocument = XDocument.Load(sr);
            XElement root = brokerInfoDocument.Root;
            IEnumerable<XElement> brokerNodes = root.Elements("broker");
            foreach (XElement broker in brokerNodes)
            {
                string value = "";
                var authCodes = broker.Elements("authCode");
                foreach (var authCode in authCodes)
                {
                    // Only the first authCode element is taken, and a broker with none maps to an
                    // empty string.
                    value = authCode.Value;
                    break;
                }
                // A missing brokerID or brokerName element makes Element return null and throws
                // here, which fails the type initializer so every LanverelUtility member then
                // throws TypeInitializationException. Repeated keys overwrite, so the last broker
                // wins.
                BrokerInfo[broker.Element("brokerID").Value + '\x1f' + broker.Element("brokerName").Value] = value;

            }


        }

        public static string GetAuthCode(string brokerID, string brokerName)
        {
            try
            {
                string key = brokerID + '\x1f' + brokerName;
                string value;
                // Missing keys and any exception both give an empty string, so callers cannot tell
                // an unknown broker from an empty auth code.
                if (!BrokerInfo.TryGetValue(key, out value))
                    return "";
                return value;
            }
            catch
            {
                return "";
            }
        }

        // convert long decimalNumber to radix (not longer than 64 characters)
        public static string DecimalToArbitrarySystem(long decimalNumber, int radix)
        {

            const int BitsInLong = 64;
            const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ" + "abcdefghijklmnopqrstuvwxyz";

            // Digits has 62 characters, so radix must be from 2 to 62.
            if (radix < 2 || radix > Digits.Length)
                throw new ArgumentException("The radix must be >= 2 and <= " +
                    Digits.Length.ToString());

            if (decimalNumber == 0)
                return "0";

            // Digits are written from the right end of a 64-char buffer; 64 is enough, since an
            // absolute value below 2^63 needs at most 63 binary digits.
            int index = BitsInLong - 1;
            // Math.Abs throws OverflowException for long.MinValue.
            long currentNumber = Math.Abs(decimalNumber);
            char[] charArray = new char[BitsInLong];

            while (currentNumber != 0)
            {
                // Example, 255 in radix 16: 255 % 16 = 15 gives F and 255 / 16 = 15; then 15 % 16
                // = 15 gives F and the quotient is 0, so the result is FF.
                int remainder = (int)(currentNumber % radix);
                charArray[index--] = Digits[remainder];
                currentNumber = currentNumber / radix;
            }

            // index + 1 is the first char written, so the string covers only the used tail of the
            // buffer.
            string result = new String(charArray, index + 1, BitsInLong - index - 1);
            if (decimalNumber < 0)
            {
                result = "-" + result;
            }

            return result;
        }

        public static string GetValueFromAppConfigFile(string appConfigFileName, string key)
        {
            try
            {
                XDocument xdoc = XDocument.Load(appConfigFileName);
                XElement root = xdoc.Root;
                // Takes the first add element under appSettings whose key attribute equals key,
                // case-sensitively; an add without a key attribute ahead of the match throws, and
                // that, a missing file, element or match all return an empty string.
                string value = root.Element("appSettings").Elements("add").First(e => e.Attributes("key").First().Value == key).Attributes("value").First().Value;
                return value;
            }
            catch
            {
                return "";
            }
        }

        public static bool FilesAreIdentical(string filePath1, string filePath2, bool checkEachByte)
        {
            // A quick test before scanning each byte      
            FileInfo info1 = new FileInfo(filePath1);
            FileInfo info2 = new FileInfo(filePath2);
            // Length and last write time are compared first, so two files with the same bytes but
            // different write times return false.
            if (info1.Length != info2.Length)
                return false;
            if (info1.LastWriteTime != info2.LastWriteTime)
                return false;

            // Let's be thorough: compare each byte       
            // (This could take a long time on large files) 
            if (checkEachByte)
            {
                // With checkEachByte false, an equal length and timestamp alone count as
                // identical.
                byte[] content1 = File.ReadAllBytes(filePath1);
                byte[] content2 = File.ReadAllBytes(filePath2);
                for (int i = 0; i < content1.Length; ++i)
                {
                    if (content1[i] != content2[i])
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// check whether candidate folder is under the other folder(false even if the two paths are identical)
        /// </summary>
        public static bool IsSubDirectoryOf(string candidate, string other)
        {
            var isChild = false;
            // The trailing separator makes Uri.IsBaseOf treat other as a folder; without it the
            // last segment is dropped, and a sibling such as C:\ab would match a base of C:\a.
            if (!other.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                other = other + Path.DirectorySeparatorChar;
            }

            // Both paths must be absolute, since new Uri on a relative path throws
            // UriFormatException.
            Uri candidateUri = new Uri(candidate);
            Uri otherUri = new Uri(other);

            isChild = otherUri.IsBaseOf(candidateUri);

            return isChild;
        }



    }

    public class LanverelLogger
    {
        /// <summary>
        /// TextWriter.Synchronized wraps the writer so each call takes a lock, keeping writes and
        /// flushes from different threads from interleaving.
        /// </summary>
        public readonly TextWriter ThreadSafeWriter;
        /// <summary>
        /// Threshold for this logger: messages below it are not written.
        /// </summary>
        public LogLevel Level;
        public bool DoLogTime;
        public bool DoLogLogLevel;

        public LanverelLogger(TextWriter tw, LogLevel level)
        {
            ThreadSafeWriter = TextWriter.Synchronized(tw);
            Level = level;
        }
    }
}
