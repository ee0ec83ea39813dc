/*
 * Packs an opaque custom payload for an adapter, together with routing data and a request id, into
 * a protobuf-net message. The convenience constructor fills CustomMessage with a 64-byte block: a
 * length byte, the ASCII header, a length byte of 8, the request id from BitConverter, then a zero
 * byte. MessageHeader and RequestIDInCustomMessage read that block back from the front. LogText
 * gives a one-line summary for logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    [ProtoContract]
    public class pbAdapterCustomMsg : pbMessage
    {
        [ProtoMember(1)]
        public string APIID { get; set; }
        /// <summary>
        /// APIType is a plain string here, not the APIType enum used by other messages.
        /// </summary>
        [ProtoMember(2, IsRequired = true)]
        public string APIType { get; set; }
        [ProtoMember(3, IsRequired = true)]
        public byte[] CustomMessage { get; set; }
        [ProtoMember(4)]
        public List<String> Route { get; set; }
        [ProtoMember(5)]
        public long RequestID { get; set; }

        [ProtoMember(6)]
        public string SourceAPIID { get; set; }

        /// <summary>
        /// Builds "APIType=..., RequestID=..., Source=..., Route=" and then appends each non-empty
        /// route entry followed by ", "; APIID is not included. With Route = ["A", "", "B"] the
        /// route part reads "A, B, ".
        /// </summary>
        public string LogText
        {
            get
            {
                StringBuilder sbTemp = new StringBuilder("");

                sbTemp.Append("APIType=" + (String.IsNullOrEmpty(this.APIType) ? "" : this.APIType) + ", ");
                sbTemp.Append("RequestID=" + RequestID.ToString() + ", ");
                sbTemp.Append("Source=" + (String.IsNullOrEmpty(SourceAPIID) ? "" : SourceAPIID) + ", ");
                sbTemp.Append("Route=");
                if (Route != null)
                {
                    foreach (string s in Route)
                    {
                        if (!String.IsNullOrEmpty(s))
                        {
                            sbTemp.Append(s + ", ");
                        }
                    }
                }
                return sbTemp.ToString();
            }
        }

        /// <summary>
        /// The parameterless constructor leaves every member at its default, so CustomMessage is
        /// null until set.
        /// </summary>
        public pbAdapterCustomMsg()
        {

        }

        /// <summary>
        /// Layout for header "ABC" and id 5: [3,'A','B','C',8, eight id bytes, 0], with the id
        /// starting at index 5 and the remaining bytes zero up to index 63. A header longer than 53
        /// bytes no longer fits and Array.Copy throws. Non-ASCII characters become '?' under ASCII
        /// encoding.
        /// </summary>
        public pbAdapterCustomMsg(string APIID, string APIType, Int64 requestID, string messageHeader = "")
        {
            this.APIID = APIID;
            this.APIType = APIType;
            this.RequestID = requestID;

            CustomMessage = new byte[64];

            byte[] byteMessageHeader = Encoding.ASCII.GetBytes(messageHeader);
            byte byteHeaderSize = (byte)byteMessageHeader.Length;

            int index = 0;

            CustomMessage[index] = byteHeaderSize;
            index++;

            Array.Copy(byteMessageHeader, 0, CustomMessage, index, byteHeaderSize);
            index += byteHeaderSize;

            // The stored 8 records the size of the id, but RequestIDInCustomMessage skips this
            // byte without reading it.
            CustomMessage[index] = 8;
            index++;

            // BitConverter uses the machine's byte order, so the reader must run with the same
            // endianness.
            Array.Copy(BitConverter.GetBytes(requestID), 0, CustomMessage, index, 8); // Long type is 8 byte
            index += 8;

            CustomMessage[index] = 0; // Reserved
        }

        /// <summary>
        /// Decodes the header from the length byte at index 0. A null buffer or a length that runs
        /// past the end raises an exception, which is caught and turned into "".
        /// </summary>
        public string MessageHeader
        {
            get
            {
                int index = 0;

                try
                {
                    byte length = CustomMessage[index];
                    index++;

                    return Encoding.ASCII.GetString(CustomMessage, index, length);
                }
                catch { return ""; }

            }

        }

        /// <summary>
        /// Skips the length byte, the header and the size byte, then reads 8 bytes: for header
        /// "ABC" that is index 1 + 3 + 1 = 5. Any exception, such as a null or too-short buffer,
        /// yields 0, which cannot be told apart from a real id of 0.
        /// </summary>
        public Int64 RequestIDInCustomMessage
        {
            get
            {
                int index = 0;

                try
                {
                    byte length = CustomMessage[index];
                    index++;

                    index += length;

                    index++;

                    return BitConverter.ToInt64(CustomMessage, index);
                }
                catch { return 0; }

            }
        }
    }
}
