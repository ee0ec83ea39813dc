/*
 * Declares protobuf-net message contracts, mostly pbMessage subclasses, with each field bound to a
 * fixed wire tag by its ProtoMember number. Most are plain property bags for orders,
 * subscriptions, registration, login and history queries. pbAdapterCustomMsgRsp alone adds logic.
 * Its constructor packs a header, request ID, return code and data into a 512-byte CustomMessage,
 * and its parsing getters walk that same layout back out. Each getter returns a fallback value
 * instead of throwing when the bytes are short or missing.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Lanverel.API.ProtoBufNet
{
    #region pbAdapterCustomMsgRsp
    /// <summary>
    /// Carries APIType as a plain string, where the other messages here use the APIType enum.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute]
    public class pbAdapterCustomMsgRsp : pbMessage
    {

        [ProtoBuf.ProtoMember(1)]
        public string APIID { get; set; }

        [ProtoBuf.ProtoMember(2, IsRequired = true)]
        public string APIType { get; set; }

        /// <summary>
        /// Packed by the constructor below as: 1-byte header length, ASCII header, the byte 8,
        /// 8-byte UpRequestID, 4-byte ReturnCode, 4-byte data length, then the data. Every getter
        /// depends on this exact order.
        /// </summary>
        [ProtoBuf.ProtoMember(3, IsRequired = true)]
        public byte[] CustomMessage { get; set; }


        [ProtoBuf.ProtoMember(4)]
        public long UpRequestID { get; set; }

        [ProtoBuf.ProtoMember(5)]
        public string UserID { get; set; }

        [ProtoBuf.ProtoMember(6)]
        public string IP { get; set; }

        [ProtoBuf.ProtoMember(7)]
        public int Port { get; set; }

        [ProtoBuf.ProtoMember(8)]
        public List<string> Route { get; set; }

        /// <summary>
        /// Builds a one-line log summary that leaves out APIID and CustomMessage, and shows IP and
        /// Port only when IP is non-empty. Example: APIType "X", UpRequestID 5, empty UserID and
        /// Route ["a","b"] give "APIType=X, UpRequestID=5, UserID=, Route=a, b, ", trailing
        /// separator included.
        /// </summary>
        public string LogText
        {
            get
            {
                StringBuilder sb = new StringBuilder("");
                sb.Append("APIType=" + (string.IsNullOrEmpty(APIType) ? "" : APIType) + ", ");
                sb.Append("UpRequestID=" + UpRequestID.ToString() + ", ");
                sb.Append("UserID=" + (string.IsNullOrEmpty(UserID) ? "" : UserID) + ", ");

                if (!string.IsNullOrEmpty(IP))
                {
                    sb.Append("IP=" + (string.IsNullOrEmpty(IP) ? "" : IP) + ", ");
                    sb.Append("Port=" + Port.ToString() + ", ");
                }
                sb.Append("Route=");
                if (Route != null)
                {
                    foreach (var node in Route)
                    {
                        sb.Append(node + ", ");
                    }
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Used when protobuf-net rebuilds the message. Every field is left unset, so a null
        /// CustomMessage makes the getters return their fallbacks.
        /// </summary>
        public pbAdapterCustomMsgRsp()
        {
        }


        /// <summary>
        /// MessageHeader, ReturnCode and Data are not kept as fields; they exist only inside
        /// CustomMessage and are recovered by parsing it. UserID becomes empty, while IP and Port
        /// stay unset.
        /// </summary>
        public pbAdapterCustomMsgRsp(string APIID, string APIType, long UpRequestID, string MessageHeader, int ReturnCode, byte[] Data, List<string> route)
        {
            UserID = "";

            this.APIID = APIID;
            this.APIType = APIType;
            this.UpRequestID = UpRequestID;
            this.Route = route;

            // The whole record must fit in 512 bytes, which leaves 512 − 18 − header length for
            // Data. Example: header "ABC" puts the data at offset 21, so at most 491 data bytes
            // fit, and more makes Array.Copy throw. Unused tail bytes stay zero and are serialized
            // with the message.
            CustomMessage = new byte[512];
            byte[] rawMsgHeader = Encoding.ASCII.GetBytes(MessageHeader);

            // The header length is stored in one byte, so this layout carries at most 255 header
            // bytes. ASCII encoding turns any non-ASCII character into '?'.
            byte Length = (byte)rawMsgHeader.Length;
            int writePos = 0;
            CustomMessage[writePos] = Length;
            writePos += 1;

            Array.Copy(rawMsgHeader, 0, CustomMessage, writePos, Length);
            writePos += Length;

            // The 8 matches the width of the request ID that follows. Readers step over this byte
            // without checking it.
            CustomMessage[writePos] = 8;
            writePos += 1;

            // UpRequestID is stored here as well as in its own field; RequestIDInCustomMessage
            // reads this copy.
            Array.Copy(BitConverter.GetBytes(UpRequestID), 0, CustomMessage, writePos, 8);
            writePos += 8;

            Array.Copy(BitConverter.GetBytes(ReturnCode), 0, CustomMessage, writePos, 4);
            writePos += 4;

            Array.Copy(BitConverter.GetBytes(Data.Length), 0, CustomMessage, writePos, 4);
            writePos += 4;
            Array.Copy(Data, 0, CustomMessage, writePos, Data.Length);
        }

        /// <summary>
        /// Reads the length byte, then that many ASCII bytes. Returns empty when CustomMessage is
        /// null or too short.
        /// </summary>
        public string MessageHeader
        {
            get
            {
                int readPos = 0;
                try
                {

                    byte Length = CustomMessage[readPos];
                    readPos++;

                    return Encoding.ASCII.GetString(CustomMessage, readPos, Length);
                }
                catch
                {
                    return "";
                }
            }
        }


        /// <summary>
        /// For "NewCTP", the value sits at offset 10 + header length (13 for header "ABC").
        /// int.MinValue signals a missing or short buffer, and any other APIType gives 0 without
        /// reading.
        /// </summary>
        public int ReturnCode
        {
            get
            {
                switch (this.APIType)
                {
                    case "NewCTP":
                        {
                            int readPos = 0;
                            try
                            {

                                Byte Length = CustomMessage[readPos];
                                readPos++;

                                readPos += Length;

                                readPos += 1;//跨过一个数，下同

                                readPos += 8;



                                return BitConverter.ToInt32(CustomMessage, readPos);
                            }
                            catch
                            {
                                return int.MinValue;
                            }
                        }
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// A message built with any other APIType string returns an empty array here, even though
        /// the constructor wrote data. The length is read at offset 14 + header length and the data
        /// starts 4 bytes later; a bad length or short buffer yields an empty array.
        /// </summary>
        public byte[] Data
        {
            get
            {
                switch (this.APIType)
                {
                    case "NewCTP":
                        {
                            int readPos = 0;
                            try
                            {

                                Byte Length = CustomMessage[readPos];
                                readPos++;

                                readPos += Length;

                                readPos += 1;//跨过一个数，下同

                                readPos += 8;

                                readPos += 4;

                                int length = BitConverter.ToInt32(CustomMessage, readPos);
                                readPos += 4;

                                byte[] data = new byte[length];

                                Array.Copy(CustomMessage, readPos, data, 0, length);

                                return data;
                            }
                            catch
                            {
                                return new byte[0];
                            }
                        }
                    default:
                        return new byte[0];
                }
            }
        }

        /// <summary>
        /// Reads the 8-byte request ID at offset 2 + header length (5 for "ABC"), whatever the
        /// APIType, and returns 0 when the bytes are missing.
        /// </summary>
        public long RequestIDInCustomMessage
        {
            get
            {
                int readPos = 0;
                try
                {

                    byte Length = CustomMessage[0];
                    readPos++;

                    readPos += Length;

                    readPos += 1;//跨过一个数，下同

                    return BitConverter.ToInt64(CustomMessage, readPos);
                }
                catch
                {
                    return 0;
                }
            }
        }
    }
    #endregion

    #region pbAddOrder
    /// <summary>
    /// APIID is the only member marked required. Prices travel as strings in Price1 and Price2, and
    /// Options holds free-form key/value pairs. As with any protobuf contract, renumbering a tag
    /// breaks compatibility with peers built from the old numbers.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbAddOrder : pbMessage
    {


        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public APIType APIType { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public string TraderAccount { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public string ExchangeName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public string ContractName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(6)]
        public string ContractDate { get; set; }

        [ProtoBuf.ProtoMemberAttribute(7)]
        public OrderTypes Type { get; set; }

        [ProtoBuf.ProtoMemberAttribute(8)]
        public OrderSides Side { get; set; }

        [ProtoBuf.ProtoMemberAttribute(9)]
        public int Lots { get; set; }

        [ProtoBuf.ProtoMemberAttribute(10)]
        public string Price1 { get; set; }

        [ProtoBuf.ProtoMemberAttribute(11)]
        public string Price2 { get; set; }

        [ProtoBuf.ProtoMemberAttribute(12)]
        public DateTime GoodTillDate { get; set; }

        [ProtoBuf.ProtoMemberAttribute(13)]
        public OrderOpenOrClose OpenClose { get; set; }

        [ProtoBuf.ProtoMemberAttribute(14)]
        public PositionType HedgeFlag { get; set; }

        [ProtoBuf.ProtoMemberAttribute(15)]
        public string ClientOrderID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(16)]
        public Dictionary<string, string> Options { get; set; }

        public pbAddOrder() { }
    }
    #endregion

    #region pbCancelOrder
    /// <summary>
    /// Only APIID is required; ClientOrderID and OrderID are both optional, so a receiver may get
    /// either, both or neither.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbCancelOrder : pbMessage
    {


        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public APIType APIType { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public string ClientOrderID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public string OrderID { get; set; }


        public pbCancelOrder() { }
    }
    #endregion

    #region pbClientTest
    /// <summary>
    /// A single DateTime field named TimeStamp.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbClientTest : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1)]
        public DateTime TimeStamp { get; set; }

        public pbClientTest()
        {
        }
    }
    #endregion

    #region pbConvertAndClosePositionDetail
    /// <summary>
    /// Tags 1 to 7 are marked required, while HedgeFlag, Lots and Result are optional. Result holds
    /// a ConvertAndCloseStatus value.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbConvertAndClosePositionDetail : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string TraderAccount { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2, IsRequired = true)]
        public long OpenFillID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3, IsRequired = true)]
        public long CloseFillID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4, IsRequired = true)]
        public OrderSides OpenFillSide { get; set; }




        [ProtoBuf.ProtoMemberAttribute(5, IsRequired = true)]
        public string ExchangeName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(6, IsRequired = true)]
        public string ContractName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(7, IsRequired = true)]
        public string ContractDate { get; set; }

        [ProtoBuf.ProtoMemberAttribute(8)]
        public PositionType HedgeFlag { get; set; }


        [ProtoBuf.ProtoMemberAttribute(9)]
        public int Lots { get; set; }



        [ProtoBuf.ProtoMemberAttribute(10)]
        public ConvertAndCloseStatus Result { get; set; }


        public pbConvertAndClosePositionDetail()
        {
        }
    }
    #endregion

    #region pbGetHistory
    /// <summary>
    /// No field is marked required. UserID and Password travel alongside the account and the
    /// StartTime/EndTime range.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbGetHistory : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1)]
        public string TraderAccount { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public DateTime StartTime { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public DateTime EndTime { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public string UserID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public string Password { get; set; }


        public pbGetHistory() { }
    }
    #endregion

    #region pbGetReferenceData
    /// <summary>
    /// A single int field; when the sender leaves it unset, the receiver reads 0.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbGetReferenceData : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1)]
        public int LastDataIndex { get; set; }

        public pbGetReferenceData()
        {
        }
    }
    #endregion

    #region pbLaunch
    /// <summary>
    /// Starts with the same APIID and APIType tags as the other APIID messages, then adds Demo,
    /// credentials, PasswordNew and BrokerID.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbLaunch : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string APIID { get; set; }


        [ProtoBuf.ProtoMemberAttribute(2)]
        public APIType APIType { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public bool Demo { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public string UserName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public string Password { get; set; }


        [ProtoBuf.ProtoMemberAttribute(6)]
        public string PasswordNew { get; set; }

        [ProtoBuf.ProtoMemberAttribute(7)]
        public string BrokerID { get; set; }

        public pbLaunch()
        {
        }
    }
    #endregion

    #region pbLogin
    /// <summary>
    /// No field is marked required. Restarted is a plain flag sent with the credentials and
    /// ClientVersion.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbLogin : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1)]
        public string UserID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public string Password { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public string NewPassword { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public string ClientVersion { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public bool Restarted { get; set; }


        public pbLogin()
        {
        }
    }
    #endregion

    #region pbLogout
    /// <summary>
    /// Declares no fields of its own, so only the message type sets it apart.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbLogout : pbMessage
    {
        public pbLogout()
        {
        }
    }
    #endregion

    #region pbModifyOrder
    /// <summary>
    /// Unlike pbAddOrder, ClientOrderID is required here and sits at tag 4. Exchange and contract
    /// fields are absent, and the tag numbers do not line up with pbAddOrder's.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbModifyOrder : pbMessage
    {


        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public APIType APIType { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public string TraderAccount { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4, IsRequired = true)]
        public string ClientOrderID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public OrderTypes Type { get; set; }

        [ProtoBuf.ProtoMemberAttribute(6)]
        public int Lots { get; set; }

        [ProtoBuf.ProtoMemberAttribute(7)]
        public string Price1 { get; set; }

        [ProtoBuf.ProtoMemberAttribute(8)]
        public string Price2 { get; set; }

        [ProtoBuf.ProtoMemberAttribute(9)]
        public string OrderID { get; set; }

 

        public pbModifyOrder() { }
    }
    #endregion

    /// <summary>
    /// Does not derive from pbMessage; it appears only as an element of the endpoint lists in
    /// pbRegister.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbRegisterRecord
    {

        [ProtoBuf.ProtoMemberAttribute(1)]
        public string IP { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public int Port { get; set; }

    }



    #region pbRegister
    /// <summary>
    /// APIID is required. On the protobuf wire a null list and an empty list look the same, so
    /// receivers may find TradeEndPoints or PriceEndPoints null.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbRegister : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public APIType APIType { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public bool Demo { get; set; }



        [ProtoBuf.ProtoMemberAttribute(4)]
        public List<pbRegisterRecord> TradeEndPoints { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public List<pbRegisterRecord> PriceEndPoints { get; set; }



        public pbRegister()
        {
        }
    }
    #endregion

    #region pbStrategyOrderAction
    /// <summary>
    /// Pairs an STAction value with a nested pbStrategyOrderInfo message.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbStrategyOrderAction : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1)]
        public STAction Action { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public pbStrategyOrderInfo Order { get; set; }

        public pbStrategyOrderAction() { }
    }
    #endregion

    #region pbSubscribe
    /// <summary>
    /// APIID is required, and a contract is given by ExchangeName, ContractName and ContractDate.
    /// DOM is a separate bool flag.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbSubscribe : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public APIType APIType { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public string ExchangeName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public string ContractName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public string ContractDate { get; set; }

        [ProtoBuf.ProtoMemberAttribute(6)]
        public bool DOM { get; set; }


        public pbSubscribe() { }
    }
    #endregion

    #region pbTerminate
    /// <summary>
    /// Carries only APIID and APIType, on the same first two tags as pbRegister.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbTerminate : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public APIType APIType { get; set; }


        public pbTerminate() { }
    }
    #endregion

    #region pbUnregister
    /// <summary>
    /// Same two fields and tags as pbTerminate; only the message type differs.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbUnregister : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public APIType APIType { get; set; }


        public pbUnregister() { }
    }
    #endregion

    #region pbUnsubscribe
    /// <summary>
    /// Same field list and tag numbers as pbSubscribe.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute()]
    public class pbUnsubscribe : pbMessage
    {

        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public APIType APIType { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public string ExchangeName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public string ContractName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public string ContractDate { get; set; }

        [ProtoBuf.ProtoMemberAttribute(6)]
        public bool DOM { get; set; }


        public pbUnsubscribe() { }
    }
    #endregion





}
