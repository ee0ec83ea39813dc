/*
 * Defines the message model that IPBAPIAdapter sends and receives. pbMessage is the protobuf-net
 * root type, and each concrete message is registered on it with a ProtoInclude tag; shared enums
 * cover orders, fills, logins, links and instruments. GetBytes frames a message as its short class
 * name, written as a length-prefixed string, followed by the protobuf payload. GetMessage reverses
 * this by resolving that name inside the Lanverel.API.ProtoBufNet namespace and deserializing the
 * rest into that type. Both ends must therefore agree on class names, ProtoInclude tags,
 * ProtoMember numbers and enum positions. pbPriceInfo is the one message with a shown body: a
 * market-data update with depth lists, price items, value equality over its prices and a shallow
 * copy.
 */
using ProtoBuf;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Lanverel.API.ProtoBufNet
{
    /// <summary>
    /// Pairs the two custom-message types: a pbAdapterCustomMsg is relayed down together with a
    /// login ID string, and a pbAdapterCustomMsgRsp is relayed up on its own.
    /// </summary>
    public interface IAdapterCustomMsgRelay
    {
        void RelayToDownstream(pbAdapterCustomMsg Msg, string loginID);
        void RelayToUpstream(pbAdapterCustomMsgRsp Rsp);
    }
    
    // protobuf-net writes the ProtoInclude number into the payload to mark which subtype follows,
    // so a tag must not be renumbered or reused while peers still decode the old one; a new
    // message takes an unused number. The tags fall in three ranges: 1–25, 101–115 and 201–240.
    [ProtoContract]
    [ProtoInclude(1, typeof(pbPriceInfo))]
    [ProtoInclude(2, typeof(pbContractInfo))]
    [ProtoInclude(3, typeof(pbAccountInfo))]
    [ProtoInclude(4, typeof(pbFillInfo))]
    [ProtoInclude(5, typeof(pbOrderInfo))]
    [ProtoInclude(6, typeof(pbPositionInfo))]
    [ProtoInclude(7, typeof(pbConnectionInfo))]
    [ProtoInclude(8, typeof(pbExchangeInfo))]
    [ProtoInclude(9, typeof(pbCommodityInfo))]
    [ProtoInclude(10, typeof(pbCurrencyInfo))]
    [ProtoInclude(11, typeof(pbUserContractInfo))]
    [ProtoInclude(12, typeof(pbCompressedBulkData))]
    [ProtoInclude(13, typeof(pbCompressedReferenceData))]
    [ProtoInclude(14, typeof(pbForceLogout))]
    [ProtoInclude(15, typeof(pbLoginStatus))]
    [ProtoInclude(16, typeof(pbReferenceDataUpdated))]
    [ProtoInclude(17, typeof(pbServerAckTest))]
    [ProtoInclude(18, typeof(pbUserAccessInfo))]
    [ProtoInclude(19, typeof(pbUserCommodity))]
    [ProtoInclude(20, typeof(pbInstrumentStatus))]
    [ProtoInclude(21, typeof(pbLoginPermissions))]
    [ProtoInclude(22, typeof(pbContractMargin))]
    [ProtoInclude(23, typeof(pbContractCommission))]
    [ProtoInclude(24, typeof(pbAdapterCustomMsg))]
    [ProtoInclude(25, typeof(pbWarningMessage))]

    [ProtoInclude(101, typeof(pbRegister))]
    [ProtoInclude(102, typeof(pbUnregister))]
    [ProtoInclude(103, typeof(pbLaunch))]
    [ProtoInclude(104, typeof(pbTerminate))]
    [ProtoInclude(105, typeof(pbSubscribe))]
    [ProtoInclude(106, typeof(pbUnsubscribe))]
    [ProtoInclude(107, typeof(pbAddOrder))]
    [ProtoInclude(108, typeof(pbCancelOrder))]
    [ProtoInclude(109, typeof(pbModifyOrder))]
    [ProtoInclude(110, typeof(pbClientTest))]
    [ProtoInclude(111, typeof(pbModifyOrder))]
    [ProtoInclude(112, typeof(pbGetReferenceData))]
    [ProtoInclude(113, typeof(pbLogin))]
    [ProtoInclude(114, typeof(pbLogout))]
    [ProtoInclude(115, typeof(pbAdapterCustomMsgRsp))]

    [ProtoInclude(201, typeof(pbHubReqSubscribePrice))]
    [ProtoInclude(202, typeof(pbHubReqUnSubscribePrice))]
    [ProtoInclude(203, typeof(pbHubHostConnected))]
    [ProtoInclude(204, typeof(pbHubLogout))]
    [ProtoInclude(205, typeof(pbHubOneTimePassword))]
    [ProtoInclude(206, typeof(pbHubPriceConnected))]
    [ProtoInclude(207, typeof(pbHubPushForward))]
    [ProtoInclude(208, typeof(pbHubReady))]
    [ProtoInclude(209, typeof(pbHubServerConfig))]
    [ProtoInclude(210, typeof(pbHubUpstreamIdentity))]
    [ProtoInclude(211, typeof(pbHubUpstreamInfo))]
    [ProtoInclude(212, typeof(pbHubUpstreamRestart))]
    [ProtoInclude(213, typeof(pbHubInstrumentStatus))]
    [ProtoInclude(214, typeof(pbHubHostDisconnected))]
    [ProtoInclude(215, typeof(pbHubPriceDisconnected))]
    [ProtoInclude(216, typeof(pbHubOnForceLogout))]
    [ProtoInclude(217, typeof(pbHubReqCanAmend))]
    [ProtoInclude(218, typeof(pbHubResolveSymbol))]
    [ProtoInclude(219, typeof(pbHubCancelOrder))]
    [ProtoInclude(220, typeof(pbHubAmendOrder))]
    [ProtoInclude(221, typeof(pbHubReqAddOrder))]
    [ProtoInclude(222, typeof(pbHubResAddOrder))]
    [ProtoInclude(223, typeof(pbHubContractMarginCollection))]
    [ProtoInclude(224, typeof(pbHubContractCommissionCollection))]
    [ProtoInclude(225, typeof(pbHubCommodityCollection))]
    [ProtoInclude(226, typeof(pbHubTraderAccountCollection))]
    [ProtoInclude(227, typeof(pbHubPositionCollection))]
    [ProtoInclude(228, typeof(pbHubLoginStatus))]
    [ProtoInclude(229, typeof(pbHubReadyToListen))]
    [ProtoInclude(230, typeof(pbHubContractInfoCollection))]
    [ProtoInclude(231, typeof(pbHubResReturnStatus))]
    [ProtoInclude(232, typeof(pbHubClientSysInfoSubmitted))]
    [ProtoInclude(233, typeof(pbHubOTPRequired))]
    [ProtoInclude(234, typeof(pbHubMessage))]
    [ProtoInclude(235, typeof(pbHubOrderQueueFailure))]
    [ProtoInclude(236, typeof(pbHubOrderSentFailure))]
    [ProtoInclude(238, typeof(pbHubReqGetAuthRequestBytes))]
    [ProtoInclude(239, typeof(pbHubResGetAuthRequestBytes))]
    [ProtoInclude(240, typeof(pbHubReqNonInterfaceMethod))]
    
    public class pbMessage
    {
        // Decodes count bytes of buf starting at offset, as built by GetBytes: a length-prefixed
        // UTF-8 class name, then a protobuf body that runs to the end of that slice. For a
        // pbPriceInfo, the slice starts with the byte 11, followed by the 11 bytes of the name.
        public static pbMessage GetMessage(byte[] buf, int offset, int count)
        {
            // Any exception while reading the name, resolving the type or deserializing ends in
            // the catch and a null return, so callers must treat null as an undecodable frame.
            try
            {
                MemoryStream mms = new MemoryStream(buf, offset, count);
                BinaryReader br = new BinaryReader(mms, Encoding.UTF8);
                // ReadString consumes the length prefix and the name, which leaves the shared
                // stream on the first protobuf byte, exactly where Deserialize must start.
                string msgType = br.ReadString();
                // Only the short name travels on the wire, so the namespace is added back here;
                // without an assembly name, Type.GetType searches only the calling assembly and
                // the core library.
                Type t = Type.GetType("Lanverel.API.ProtoBufNet." + msgType);
                // Deserializes into the concrete type named by the header rather than into
                // pbMessage, and the cast requires that type to derive from pbMessage.
                pbMessage msg = (pbMessage)ProtoBuf.Meta.RuntimeTypeModel.Default.Deserialize(mms, null, t);
                br.Close();
                return msg;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        // Builds the frame GetMessage expects in one array: the runtime class's short name as a
        // BinaryWriter length-prefixed UTF-8 string, then the protobuf-net serialization of the
        // message. A null message throws at GetType instead of returning null.
        public static byte[] GetBytes(pbMessage message)
        {
            MemoryStream mms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(mms, Encoding.UTF8);
            // Name drops the namespace, so only classes declared in Lanverel.API.ProtoBufNet can
            // be resolved again by GetMessage, and renaming a class changes every frame it
            // produces.
            string msgType = message.GetType().Name;
            bw.Write(msgType);
            // The body follows the name on the same stream with no length of its own, which is why
            // GetMessage reads the body up to the end of its slice.
            ProtoBuf.Meta.RuntimeTypeModel.Default.Serialize(mms, message);
            // ToArray copies the whole stream regardless of its position, so the result holds both
            // the header and the body.
            byte[] buffer = mms.ToArray();
            bw.Close();
            return buffer;
        }
    }

    /// <summary>
    /// As in every enum here, members take implicit values by position from 0 (Open is 0, CloseOpen
    /// is 5), and protobuf-net transmits an enum as that number, so a new member must go at the end
    /// to keep existing values.
    /// </summary>
    public enum OrderOpenOrClose
    {
        Open,
        Close,
        CloseToday,
        Auto,
        OpenClose,
        CloseOpen
    }

    public enum OrderTypes
    {
        Market,
        Limit,
        Stop,
        StopLimit,
        GTC_Limit,
        GTC_Stop,
        GTC_StopLimit,
        GTD_Limit,
        GTD_Stop,
        GTD_StopLimit,
        Float_Limit,
        Others,
    }

    /// <summary>
    /// Positions run from Submitted at 0 to SenderDisconnected at 20, so PartFilled is 16 while
    /// Filled is 6; any numeric comparison of states follows these positions.
    /// </summary>
    public enum OrderStates
    {
        Submitted,
        Queued,
        Sent,
        Working,
        AmendPending,
        CancelPending,
        Filled,
        Cancelled,
        Rejected,
        UnconfirmedFilled,
        UnconfirmedPartFilled,
        HeldOrder,
        Transferred,
        Others,
        Armed,
        Triggered,
        PartFilled,
        BalCancelled,
        CancelHeldOrder,
        ExternalCancelled,
        SenderDisconnected,
    }
    
    public enum OrderSides
    {
        Buy,
        Sell
    }

    public enum ClientStates
    {
        Normal,
        Cut,
        Closed
    }

    public enum MarketStates
    {
        Open,
        Closed
    }

    /// <summary>
    /// Server_user_loggin_success is 0, the default of any field of this type that is never
    /// assigned.
    /// </summary>
    public enum LoginStates
    {
        Server_user_loggin_success,
        Server_user_wrong_password,
        Server_user_already_logged_in,
        Server_user_invalid_newPassword,
        Server_wrong_version,
        Server_user_invalid_credentials,
        Server_2FA_Failed,
        Server_need_reset_password
    }

    public enum FillStates
    {
        Queued,
        Sent,
        Cannot_Submit,
        Accepted,
        Accepted_With_Error,
        Rejected,
        ConfirmedRejected,
        Unknown,
    }

    public enum MarginType
    {
        gross,
        openClose,
        openCloseCT,
    }

    public enum PositionType
    {
        Speculate,
        Hedge,
        Arbitrage
    }

    public enum STAction
    {
        add,
        amend,
        cancel,
        cancelAll,
        cancelAllBuys,
        cancelAllSells,
    }

    /// <summary>
    /// state for server response
    /// </summary>
    public enum STReturnCode
    {
        /// <summary>
        /// Success is 0, so a field of this type that is never assigned holds Success.
        /// </summary>
        Success,
        No_ST_group,
        Invalid_contract_name,
        Invalid_contract_data,
        Contract_already_exists,
        No_contract_to_delete_or_update,
        Operation_failed
    }

    public enum STOperation
    {
        Snapshot,
        Create,
        Update,
        Delete
    }

    public enum APIStates
    {
        disconnected,
        connected,
        loggedOut
    }

    public enum LinkStates
    {
        Disconnected,
        Connected,
        LoggedIn,
        Ready,
        NoChange
    }
    
    public enum SplitPositionDetailOption
    {
        ToQuarter,
        ToMonth
    }
    
    public enum SplitPositionDetailStatus
    {
        no_error,
        no_trade_permission,
        cannot_split,
        id_not_found_or_not_matched,
        invalid_lots,
        cannot_create_user_commodity
    }
    
    public enum ConvertAndCloseStatus
    {
        no_error,
        no_trade_permission,
        id_not_found_or_not_matched
    }
    
    public enum CompositeOrderStates
    {
        Normal,
        InMatchingZone,
        MarkedForMatching
    }

    public enum APIType
    {
        PATS,   // 0
        CTP,    // 1
        SGXOTC, // 2
        GL,     // 3
        CQG,    // 4
        STRATEGY,   // 5
        MASTER  // 6
    }
    
    public enum ConnectionType
    {
        host,   // 0
        price,  // 1
    }

    public enum InstrumentStatus
    {
        PreOpen,    // 0
        Suspended,  // 1
        Normal,     // 2
        Auction,    // 3
        Closed,     // 4
        SimulatedClosed // 5
    }

    public enum PriceType
    {
        Realtime,
        Manual
    }

    /// <summary>
    /// 26 reasons, from GENERAL_ERROR at 0 to
    /// ONE_MONTH_PRIOR_TO_DELIVERY_MONTH_POSITION_LIMIT_EXCEEDED at 25; a field left at its default
    /// reads as GENERAL_ERROR.
    /// </summary>
    public enum NonExecReason
    {
        GENERAL_ERROR,
        INCORRECT_STATE,
        CANNOT_TRADE_COMMODITY,
        CANNOT_TRADE_BY_GROUP_POLICY,
        CONTRACT_POSITION_LIMIT_REACHED,
        MARGIN_CALL_LEVEL_REACHED,
        INSUFFICIENT_CASH,
        MARGIN_LIMIT_EXCEEDED,
        REPEATED_CLIENT_ORDER_ID,
        USER_CANNOT_TRADE_ACCOUNT,
        EXCHANGE_NOT_CONNECTED,
        UNKNOWN_CONTRACT,
        INVALID_LOTS,
        INVALID_PRICE,
        UNSUPPORTED_ORDER_TYPE,
        INVALID_CONTRACT_STATUS_FOR_TRADE,
        NOT_ENOUGH_POSITION_TO_CLOSE,
        NO_DEFAULT_ACCOUNT,
        FORCE_CANCELLED_BY_ADMIN,
        CANCEL_LIMIT_REACHED,
        CAN_SELF_MATCH,
        CURRENCY_NOT_SETUP,
        INVALID_OPEN_CLOSE_FOR_CONTRACT,
        ALL_TIME_POSITION_LIMIT_EXCEEDED,
        DELIVERY_MONTH_POSITION_LIMIT_EXCEEDED,
        ONE_MONTH_PRIOR_TO_DELIVERY_MONTH_POSITION_LIMIT_EXCEEDED
    }

    /// <summary>
    /// Market-data message for one contract, identified by APIID, APIType, exchange, contract name
    /// and contract date. Fields 1–5 are marked required in the contract and 6–27 optional.
    /// </summary>
    [ProtoContract]
    public class pbPriceInfo : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }
        [ProtoMember(2, IsRequired = true)]
        public APIType APIType { get; set; }
        [ProtoMember(3, IsRequired = true)]
        public string ExchangeName { get; set; }
        [ProtoMember(4, IsRequired = true)]
        public string ContractName { get; set; }
        [ProtoMember(5, IsRequired = true)]
        public string ContractDate { get; set; }
        [ProtoMember(6, IsRequired = false)]
        public MarketStates Status { get; set; }
        /// <summary>
        /// Depth levels are held in list order, and Equals compares them position by position, so
        /// the same levels in a different order are not equal.
        /// </summary>
        [ProtoMember(7, IsRequired = false)]
        public List<pbPriceItem> BidDOM { get; set; }
        [ProtoMember(8,  IsRequired = false)]
        public List<pbPriceItem> OfferDOM { get; set; }
        [ProtoMember(9,  IsRequired = false)]
        public pbPriceItem Last { get; set; }
        [ProtoMember(10,  IsRequired = false)]
        public pbPriceItem Opening { get; set; }
        [ProtoMember(11,  IsRequired = false)]
        public pbPriceItem Closing { get; set; }
        [ProtoMember(12,  IsRequired = false)]
        public pbPriceItem High { get; set; }
        [ProtoMember(13,  IsRequired = false)]
        public pbPriceItem Low { get; set; }
        [ProtoMember(14,  IsRequired = false)]
        public pbPriceItem ImpliedBid { get; set; }
        [ProtoMember(15,  IsRequired = false)]
        public pbPriceItem ImpliedOffer { get; set; }
        [ProtoMember(16,  IsRequired = false)]
        public pbPriceItem Average { get; set; }
        [ProtoMember(17,  IsRequired = false)]
        public pbPriceItem PrevSettlement { get; set; }
        [ProtoMember(18,  IsRequired = false)]
        public pbPriceItem Settlement { get; set; }
        [ProtoMember(19,  IsRequired = false)]
        public pbPriceItem Min { get; set; }
        [ProtoMember(20,  IsRequired = false)]
        public pbPriceItem Max { get; set; }
        [ProtoMember(21,  IsRequired = false)]
        public pbPriceItem Total { get; set; }
        [ProtoMember(22,  IsRequired = false)]
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// protobuf-net writes nothing for an empty list, so after a round trip an empty depth list
        /// and an absent one look alike; this flag is the serialized way to tell them apart.
        /// </summary>
        [ProtoMember(23,  IsRequired = false)]
        public bool IsBidDOMEmpty { get; set; }
        [ProtoMember(24,  IsRequired = false)]
        public bool IsOfferDOMEmpty { get; set; }
        [ProtoMember(25,  IsRequired = false)]
        public string MtMPrice { get; set; }
        [ProtoMember(26,  IsRequired = false)]
        public string MtMContracts { get; set; }
        [ProtoMember(27,  IsRequired = false)]
        public PriceType Type { get; set; }
        /// <summary>
        /// ReferencePrice and PvIndOffer have no ProtoMember number, so protobuf-net neither writes
        /// nor reads them; on a decoded message they are null, and only in-process copies carry
        /// them.
        /// </summary>
        public pbPriceItem ReferencePrice { get; set; }
        public pbPriceItem PvIndOffer { get; set; }

        /// <summary>
        /// Value equality over the price content only: Last, Total, High, Low, Opening, Closing,
        /// PrevSettlement, the two MtM strings and both depth lists. Identity fields, Status,
        /// Timestamp, Settlement and the other price items are not compared, so two messages that
        /// differ only in those fields compare equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            // Requires an exact type match, so an instance of a subclass of pbPriceInfo never
            // equals one of this class.
            if (obj.GetType() == typeof(pbPriceInfo))
            {
                pbPriceInfo c = (pbPriceInfo)obj;
                // object.Equals counts two nulls as equal and one null as unequal; otherwise it
                // defers to pbPriceItem's own Equals.
                if (!object.Equals(Last, c.Last)) return false;
                if (!object.Equals(Total, c.Total)) return false;
                if (!object.Equals(High, c.High)) return false;
                if (!object.Equals(Low, c.Low)) return false;
                if (!object.Equals(Opening, c.Opening)) return false;
                if (!object.Equals(Closing, c.Closing)) return false;
                if (!object.Equals(PrevSettlement, c.PrevSettlement)) return false;
                if (MtMPrice != c.MtMPrice) return false;
                if (MtMContracts != c.MtMContracts) return false;
                // A null list equals only a null list; an empty list and a null list are unequal.
                if (BidDOM == null && c.BidDOM != null) return false;
                if (BidDOM != null && c.BidDOM == null) return false;
                if (BidDOM != null)
                {
                    // Example: a BidDOM with 3 levels against one with 2 returns false here,
                    // without comparing any level.
                    if (BidDOM.Count != c.BidDOM.Count) return false;
                    for (int i = 0; i < BidDOM.Count; i++)
                    {
                        if (!BidDOM[i].Equals(c.BidDOM[i])) return false;
                    }
                }
                if (OfferDOM == null && c.OfferDOM != null) return false;
                if (OfferDOM != null && c.OfferDOM == null) return false;
                if (OfferDOM != null)
                {
                    if (OfferDOM.Count != c.OfferDOM.Count) return false;
                    for (int i = 0; i < OfferDOM.Count; i++)
                    {
                        if (!OfferDOM[i].Equals(c.OfferDOM[i])) return false;
                    }
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares BidDOM, OfferDOM and every pbPriceItem
        /// with the original. Changing a list or an item through the copy also changes the
        /// original; only reassigning a property on the copy stays independent.
        /// </summary>
        public pbPriceInfo GetCopy()
        {
            pbPriceInfo pr = (pbPriceInfo)this.MemberwiseClone();
            return pr;
        }
    }
    
    /// <summary>
    /// Single member, CTPSysInfoReportResult, with value 0.
    /// </summary>
    public enum Subject
    {
        CTPSysInfoReportResult,
    }
}
