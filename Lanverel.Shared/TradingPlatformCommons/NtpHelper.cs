using System;
using System.Net;
using System.Net.Sockets;

namespace TradingPlatformCommons
{
    /// <summary>
    /// Reads the time from an NTP server with one blocking UDP request and reply.
    /// </summary>
    public class NtpHelper
    {
        // the NTP server that GetNetworkTime asks
        public static string NtpServer = "pool.ntp.org";

        /// <summary>
        /// Blocks for up to about six seconds. A send or receive timeout throws a SocketException;
        /// no fallback value is returned.
        /// </summary>
        public static DateTime GetNetworkTime()
        {
            // A 48-byte NTP header; the same buffer is sent as the request and then overwritten by
            // the reply.
            byte[] ntpData = new byte[48];
            //LeapIndicator is a two-bit code warning of an impending leap second to be inserted/deleted in the last minute of the current day.
            ntpData[0] = 0x1B; //LeapIndicator = 0 (no warning), VersionNum = 3 (IPv4 only), Mode = 3 (Client Mode)
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.ReceiveTimeout = 5000;
                socket.SendTimeout = 1000;
                // On a UDP socket Connect only fixes the default peer. 123 is the NTP port.
                socket.Connect(NtpServer, 123);
                socket.Send(ntpData);
                socket.Receive(ntpData);
                socket.Close();
            }

            //RootDelay: The is the total roundtrip delay to the primary reference source at the root of the synchronization subnet,
            //in NTP short format, in seconds.
            //The bits are allocated as follows: bit 0 indicates the sign (always zero, since delay cannot be negative),
            //bits 1-15 specify integer seconds and bits 16–31 specify fraction, both unsigned.
            int rawRootDelay = (256 * (256 * (256 * ntpData[4] + ntpData[5]) + ntpData[6]) + ntpData[7]);
            // Root delay is 16.16 fixed point in seconds; raw 0x00018000 is 1.5 s and is logged as
            // 1500 ms.
            double RootDelay = 1000 * (rawRootDelay / 65536.0);
            LanverelUtility.Output2Trace("Delay = " + RootDelay.ToString() + "ms");

            //RootDispersion: The maximum error due to clock frequency tolerance,
            //in NTP short format, in seconds.
            //These two values can be handled the same way as above, in the example in page 21 of RFC 2030.
            int rawRootDispersion = (256 * (256 * (256 * ntpData[8] + ntpData[9]) + ntpData[10]) + ntpData[11]);
            double RootDispersion = 1000 * (rawRootDispersion / 65536.0);
            LanverelUtility.Output2Trace("Delay Dispersion = " + RootDispersion.ToString() + "ms");


            //Transmit Timestamp is the time at which the NTP message departed the sender,
            //in NTP timestamp format, corresponding to a 64-bit unsigned fixed-point number window 0 to 2**32s in seconds, with the decimal point to the left of the high-order 32 bits.
            //The high-order 32 bits are interpreted as a seconds integer portion,
            //while the low-order 32 bits are interpreted as a fraction portion.

            //The formula for the transmit timestamp is

            //     msec = 1000 * T3.Integer + (T3.Fraction * 1000 / 2**32)

            ulong intPart = BitConverter.ToUInt32(ntpData, 40);
            // The transmit timestamp is at bytes 40–47: 32 bits of seconds since 1900, then 32
            // bits of fraction.
            ulong fractPart = BitConverter.ToUInt32(ntpData, 44);
            // The wire order is big-endian and BitConverter reads in host order, so this swap
            // assumes a little-endian host.
            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);
            // Fraction 0x80000000 gives 2147483648 * 1000 / 2^32 = 500 ms. Both products fit in a
            // ulong.
            UInt64 milliseconds = (intPart * 1000u) + ((fractPart * 1000u) / 0x100000000uL);
            DateTime networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds((long)milliseconds);

            // Everything above is in UTC; only the returned value is converted to local time.
            return networkDateTime.ToLocalTime();
        }

        /// <summary>
        /// get IPModel
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        static string GetIP(byte[] ntpData)
        {
            string refIDString = "";

            //目标服务器所在层的标识
            byte Ver = (byte)((ntpData[0] & 0x38) >> 3);
            // Byte 1 is the stratum; values 2–15 count as secondary and values above 15 as
            // reserved.
            byte stratumMode = ntpData[1];
            _Stratum stratum;
            // The reference ID occupies bytes 12–15.
            byte startByteNumber = 12;
            if (stratumMode == 0)
            {
                stratum = _Stratum.Unspecified;
            }
            else if (stratumMode == 1)
            {
                stratum = _Stratum.PrimaryReference;
            }
            else if (stratumMode <= 15)
            {
                stratum = _Stratum.SecondaryReference;
            }
            else
            {
                stratum = _Stratum.Reserved;
            }

            //get different value according format of stratum
            switch (stratum)
            {
                //reply message was invalid or unavailable
                case _Stratum.Unspecified:
                //reference using NTP
                case _Stratum.PrimaryReference:
                    // At stratum 0 or 1 the reference ID is read as four ASCII characters.
                    refIDString = refIDString + Convert.ToChar(ntpData[startByteNumber]);
                    refIDString = refIDString + Convert.ToChar(ntpData[startByteNumber + 1]);
                    refIDString = refIDString + Convert.ToChar(ntpData[startByteNumber + 2]);
                    refIDString = refIDString + Convert.ToChar(ntpData[startByteNumber + 3]);
                    break;
                //server is synchronous to one delivering by NTP
                case _Stratum.SecondaryReference:
                    switch (Ver)
                    {
                        // version 3 reference uses IEFT IPv4 address
                        case 3:
                            string IPAdress = ntpData[startByteNumber] + "." + ntpData[startByteNumber + 1] + "." + ntpData[startByteNumber + 2] + "." + ntpData[startByteNumber + 3];

                            try
                            {
                                // Reverse DNS lookup; any failure falls back to the dotted address
                                // alone.
                                IPHostEntry host = Dns.GetHostEntry(IPAdress);
                                refIDString = host.HostName + " (" + IPAdress + ")";
                            }
                            catch (Exception)
                            {
                                refIDString = IPAdress;
                            }
                            break;
                        // version 4 reference maybe is hashing，use it transform to 32 bit time stamp，devide by NTP timestamp format,
                        //corrsponding UTC at 1900-1-1，can calcuate the UTC at some moment.
                        case 4:
                            // GetMilliSeconds reads eight bytes here, from 12 through 19.
                            DateTime time1 = ComputeDate(GetMilliSeconds(startByteNumber, ntpData));

                            //get the time zone difference
                            TimeSpan offspan = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                            refIDString = (time1 + offspan).ToString();
                            break;
                        default:
                            refIDString = "N/A";
                            break;
                    }
                    break;
            }
            return refIDString;
        }

        //change Endianness from network order to little-endian. Explaination: IPAddress.HostToNetworkOrder...
        static uint SwapEndianness(UInt64 x)
        {
            // Reverses the low four bytes, e.g. 0x11223344 becomes 0x44332211; anything above bit
            // 31 is dropped.
            return (uint)(((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }

        /// <summary>
        /// 时间
        /// </summary>
        /// <param name="milliseconds">传入参数毫秒</param>
        /// <returns>return UTC</returns>
        static DateTime ComputeDate(ulong milliseconds)
        {
            TimeSpan span = TimeSpan.FromMilliseconds(milliseconds);
            DateTime time = new DateTime(1900, 1, 1);
            time += span;
            return time;
        }

        /// <summary>
        /// 获取毫秒
        /// </summary>
        /// <param name="offset">开始读值的字节数</param>
        /// <param name="ntpData">用到的数组</param>
        /// <returns></returns>
        static ulong GetMilliSeconds(byte offset, byte[] ntpData)
        {
            ulong intpart = 0, fractpart = 0;

            for (int i = 0; i <= 3; i++)
            {
                // Assembles the bytes big-endian directly, so no swap is needed here, unlike in
                // GetNetworkTime.
                intpart = 256 * intpart + ntpData[offset + i];
            }
            for (int i = 4; i <= 7; i++)
            {
                fractpart = 256 * fractpart + ntpData[offset + i];
            }
            ulong milliseconds = intpart * 1000 + (fractpart * 1000) / 0x100000000L;
            return milliseconds;
        }

        /// <summary>
        /// Local buckets, not raw stratum numbers; SecondaryReference covers strata 2–15.
        /// </summary>
        enum _Stratum
        {
            Unspecified = 0,
            PrimaryReference = 1,
            SecondaryReference = 2,
            Reserved = 3
        }
    }
}
