/*
 * Defines the protobuf-net message contracts exchanged with the Hub, in four groups: callbacks the
 * Hub raises, actions that can be invoked on it, actions it makes, and request/response pairs.
 * Apart from the two rate classes nested in pbUserContractInfo, every class derives from pbMessage
 * and declares its wire fields with [ProtoMember] tags, so the serializer can write and read them
 * by tag number. Most classes are property bags with only a parameterless constructor and no
 * shared state. The one class with logic, pbHubReqNonInterfaceMethod, packs method arguments into
 * two parallel lists, one of type tags and one of raw bytes, and its Types and Arguments
 * properties convert between those lists and ordinary C# values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ProtoBuf;
using Lanverel.API.ProtoBufNet;

namespace Lanverel.API.ProtoBufNet {
	////////////////////////////////////////////////////////////////////////////////////////////////
	/////////   Callback messages raised by the Hub.   /////////////////////////////////////////////
	////////////////////////////////////////////////////////////////////////////////////////////////
	    // Generate Enter List ==== HUBCALLBACK ====
			    #region pbSTUserConnectionState
        // Class: pbSTUserConnectionState
		[ProtoContract]
		public class pbSTUserConnectionState : pbMessage {
		    
		    /// <summary>
		    /// Tag numbers, not declaration order, identify each field on the wire; renumbering a
		    /// member makes its data unreadable to any peer still using the old number.
		    /// </summary>
		    [ProtoMember(1)]
	    	public string UserID { get; set; }

		    [ProtoMember(2)]
	    	public bool Connected { get; set; }
		    
			#region Constructors
			/// <summary>
			/// Parameterless constructor that protobuf-net can use to create the instance before it
			/// fills fields from the stream.
			/// </summary>
			public pbSTUserConnectionState() : base() {}

			// Constructor
			public pbSTUserConnectionState(string u, bool c) : this() {
				this.UserID = u;
				this.Connected = c;
			}

			#endregion
		}
			    #endregion
			    #region pbUpstreamConnectionStatus
        // Class: pbUpstreamConnectionStatus
		[ProtoContract]
		public class pbUpstreamConnectionStatus : pbMessage {
		    
		    [ProtoMember(1)]
	    	public string APIID { get; set; }

		    /// <summary>
		    /// Type and Status are enums, and protobuf-net writes enums as their integer values, so
		    /// reordering those enums changes what these tags mean to a receiver.
		    /// </summary>
		    [ProtoMember(2)]
	    	public ConnectionType Type { get; set; }

		    [ProtoMember(3)]
	    	public APIStates Status { get; set; }

		    [ProtoMember(4)]
	    	public string IDB { get; set; }
		    
			#region Constructors
			public pbUpstreamConnectionStatus() : base() {}

			#endregion
		}
			    #endregion
			    #region pbUserAccessInfo
        // Class: pbUserAccessInfo
		[ProtoContract]
		public class pbUserAccessInfo : pbMessage {
            [ProtoMember(1)]
	    	public string UserID { get; set; }
            [ProtoMember(2)]
	    	public string TraderAccount { get; set; }
            /// <summary>
            /// Access is a plain int; nothing in this class limits its range.
            /// </summary>
            [ProtoMember(3)]
	    	public int Access { get; set; }
            #region Constructors
            public pbUserAccessInfo() : base() {}
            #endregion
        }
			    #endregion
			    #region pbUserCommodity
        // Class: pbUserCommodity
		[ProtoContract]
		public class pbUserCommodity : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public string TraderAccount { get; set; }
            [ProtoMember(3)]
	    	public string ExchangeName { get; set; }
            [ProtoMember(4)]
	    	public string ContractName { get; set; }
            [ProtoMember(5)]
	    	public double Margin { get; set; }
            [ProtoMember(6)]
	    	public bool Enabled { get; set; }
            [ProtoMember(7)]
	    	public string Currency { get; set; }
            /// <summary>
            /// PointValue and TickSize are carried as strings while TicksPerPoint is an int, so any
            /// arithmetic on them has to parse the strings first.
            /// </summary>
            [ProtoMember(8)]
	    	public string PointValue { get; set; }
            [ProtoMember(9)]
	    	public int TicksPerPoint { get; set; }
            [ProtoMember(10)]
	    	public string TickSize { get; set; }
            [ProtoMember(11)]
	    	public bool IsDeleted { get; set; }
            [ProtoMember(12)]
	    	public string ContractDate { get; set; }
		    /// <summary>
		    /// Commission and Dirty have no [ProtoMember] tag, so protobuf-net skips them: they
		    /// live only on the local instance and read 0 and false after deserialization.
		    /// </summary>
		    public double Commission { get; set; }
		    public bool Dirty { get; set; }
            #region Constructors
            public pbUserCommodity() : base() {}
            #endregion
        }
			    #endregion
			    #region pbUserContractInfo
        // Class: MarginRates
        [ProtoContract]
        public class MarginRates
        {
            /// <summary>
            /// MarginRates is not a pbMessage and travels only inside pbUserContractInfo as tag 10;
            /// each dictionary maps an order side to a decimal rate and is written as repeated
            /// key/value entries.
            /// </summary>
            [ProtoMember(1)]
            public Dictionary<OrderSides, decimal> MarginPerLot { get; set; }
            [ProtoMember(2)]
            public Dictionary<OrderSides, decimal> MarginPerValue { get; set; }
        }
        // Class: CommissionRates
        [ProtoContract]
        public class CommissionRates
        {
            /// <summary>
            /// Same shape as MarginRates, but keyed by OrderOpenOrClose; it is carried as tag 9 of
            /// pbUserContractInfo.
            /// </summary>
            [ProtoMember(1)]
            public Dictionary<OrderOpenOrClose, decimal> CommissionPerLot { get; set; }
            [ProtoMember(2)]
            public Dictionary<OrderOpenOrClose, decimal> CommissionPerValue { get; set; }
        }
		/// <summary>
		/// The six identifying fields are marked IsRequired, which makes protobuf-net write them
		/// even when they hold their default value; for the APIType enum that means the zero member
		/// still goes on the wire.
		/// </summary>
		[ProtoContract]
		public class pbUserContractInfo : pbMessage {
            [ProtoMember(1, IsRequired = true)]
	    	public string APIID { get; set; }
            [ProtoMember(2, IsRequired = true)]
	    	public APIType APIType { get; set; }
            [ProtoMember(3, IsRequired = true)]
	    	public string AccountName { get; set; }
            [ProtoMember(4, IsRequired = true)]
	    	public string ExchangeName { get; set; }
            [ProtoMember(5, IsRequired = true)]
	    	public string ContractName { get; set; }
            [ProtoMember(6, IsRequired = true)]
	    	public string ContractDate { get; set; }
            /// <summary>
            /// Unlike in pbUserCommodity, Dirty is tagged here and so does cross the wire together
            /// with Enabled.
            /// </summary>
            [ProtoMember(7)]
	    	public bool Dirty { get; set; }
            [ProtoMember(8)]
	    	public bool Enabled { get; set; }
            /// <summary>
            /// The nested rate objects are not created by the constructor; they stay null until
            /// assigned or read from the stream.
            /// </summary>
            [ProtoMember(9)]
	    	public CommissionRates CommissionRates { get; set; }
            [ProtoMember(10)]
	    	public MarginRates MarginRates { get; set; }
            #region Constructors
            public pbUserContractInfo() : base() {}
            #endregion
        }
			    #endregion
			    #region pbUserMessage
        // Class: pbUserMessage
		[ProtoContract]
		public class pbUserMessage : pbMessage {
            [ProtoMember(1)]
	    	public string Subject { get; set; }
            [ProtoMember(2)]
	    	public string Text { get; set; }
            // Constructor that assigns values
            public pbUserMessage(string s, string t)
            {
                // This is the only constructor declared, so every instance built in code gets both
                // fields set from its arguments.
                Subject = s;
                Text = t;
            }
        }
			    #endregion
			    #region pbWarningMessage
        // Class: pbWarningMessage
		[ProtoContract]
		public class pbWarningMessage : pbMessage {
            /// <summary>
            /// Subject here is the Subject type, not a string as in pbUserMessage, so the two
            /// messages cannot share a subject value directly.
            /// </summary>
            [ProtoMember(1)]
	    	public Subject Subject { get; set; }
            [ProtoMember(2)]
	    	public string Title { get; set; }
            [ProtoMember(3)]
	    	public string Message { get; set; }
            /// <summary>
            /// BufferSeconds has no default set in this class and is 0 unless assigned.
            /// </summary>
            [ProtoMember(4)]
	    	public int BufferSeconds { get; set; }
            #region Constructors
            public pbWarningMessage() : base() {}
            #endregion
        }
			    #endregion
			    #region pbWatchListSelection
        // Class: pbWatchListSelection
		[ProtoContract]
		public class pbWatchListSelection : pbMessage {
            /// <summary>
            /// Both fields are plain strings; the class enforces no format on either.
            /// </summary>
            [ProtoMember(1)]
	    	public string CFN { get; set; }
            [ProtoMember(2)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbWatchListSelection() : base() {}
            #endregion
        }
			    #endregion
			// End Enter List
	////////////////////////////////////////////////////////////////////////////////////////////////
	/////////   Actions that you can invoke on the Hub.  ///////////////////////////////////////////
	////////////////////////////////////////////////////////////////////////////////////////////////
	    // Generate Enter List ==== HUBMETHOD ====
			    #region pbHubAmendOrder
        // Class: pbHubAmendOrder
		[ProtoContract]
		public class pbHubAmendOrder : pbMessage {
            /// <summary>
            /// Prices travel as strings (Price1, Price2) and Lots as an int. Options is a free-form
            /// string map that protobuf-net writes as repeated key/value entries and that stays
            /// null when unset.
            /// </summary>
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public string OrderID { get; set; }
            [ProtoMember(3)]
	    	public string TraderAccount { get; set; }
            [ProtoMember(4)]
	    	public string ExchangeName { get; set; }
            [ProtoMember(5)]
	    	public string ContractName { get; set; }
            [ProtoMember(6)]
	    	public string ContractDate { get; set; }
            [ProtoMember(7)]
	    	public string OrderType { get; set; }
            [ProtoMember(8)]
	    	public int Lots { get; set; }
            [ProtoMember(9)]
	    	public string Price1 { get; set; }
            [ProtoMember(10)]
	    	public string Price2 { get; set; }
            [ProtoMember(11)]
	    	public Dictionary<string,string> Options { get; set; }
            #region Constructors
            public pbHubAmendOrder() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubCancelOrder
        // Class: pbHubCancelOrder
		[ProtoContract]
		public class pbHubCancelOrder : pbMessage {
            /// <summary>
            /// Needs only APIID and OrderID, plus the same Options map that the amend message uses.
            /// </summary>
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public string OrderID { get; set; }
            [ProtoMember(3)]
	    	public Dictionary<string,string> Options { get; set; }
            #region Constructors
            public pbHubCancelOrder() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubLogout
        // Class: pbHubLogout
		[ProtoContract]
		public class pbHubLogout : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubLogout() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubOneTimePassword
        // Class: pbHubOneTimePassword
		[ProtoContract]
		public class pbHubOneTimePassword : pbMessage {
            /// <summary>
            /// OTP travels as a plain string in field 2, next to the APIID it applies to.
            /// </summary>
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public string OTP { get; set; }
            #region Constructors
            public pbHubOneTimePassword() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubPushForward
        // Class: pbHubPushForward
		[ProtoContract]
		public class pbHubPushForward : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubPushForward() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubReadyToListen
        // Class: pbHubReadyToListen
		[ProtoContract]
		public class pbHubReadyToListen : pbMessage {
            #region Constructors
            /// <summary>
            /// Declares no fields of its own, so the message type itself is the whole signal,
            /// together with whatever pbMessage contributes.
            /// </summary>
            public pbHubReadyToListen() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubResolveSymbol
        // Class: pbHubResolveSymbol
		[ProtoContract]
		public class pbHubResolveSymbol : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public string ExchangeName { get; set; }
            [ProtoMember(3)]
	    	public string ContractName { get; set; }
            [ProtoMember(4)]
	    	public string ContractDate { get; set; }
            #region Constructors
            public pbHubResolveSymbol() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubServerConfig
        // Class: pbHubServerConfig
		[ProtoContract]
		public class pbHubServerConfig : pbMessage {
            /// <summary>
            /// ForceAutoOC is an int and CTPCashExcludePositivePL a bool; both read 0/false when
            /// they are absent from the stream.
            /// </summary>
            [ProtoMember(1)]
	    	public int ForceAutoOC { get; set; }
            [ProtoMember(2)]
	    	public bool CTPCashExcludePositivePL { get; set; }
            #region Constructors
            public pbHubServerConfig() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubUpstreamInfo
        // Class: pbHubUpstreamInfo
		[ProtoContract]
		public class pbHubUpstreamInfo : pbMessage {
            /// <summary>
            /// Carries the full upstream setup in 26 tagged fields, including Password and License
            /// as plain strings. HostPort and PricePort are strings, while ProcessPort is an int.
            /// </summary>
            [ProtoMember(1)]
	    	public string AccountID { get; set; }
            [ProtoMember(2)]
	    	public string APIID { get; set; }
            [ProtoMember(3)]
	    	public string Password { get; set; }
            [ProtoMember(4)]
	    	public string ApplicationID { get; set; }
            [ProtoMember(5)]
	    	public string License { get; set; }
            [ProtoMember(6)]
	    	public string HostAddress { get; set; }
            [ProtoMember(7)]
	    	public string PriceAddress { get; set; }
            [ProtoMember(8)]
	    	public string HostPort { get; set; }
            [ProtoMember(9)]
	    	public string PricePort { get; set; }
            [ProtoMember(10)]
	    	public string ClientType { get; set; }
            [ProtoMember(11)]
	    	public string APIType { get; set; }
            [ProtoMember(12)]
	    	public string TraderLocation { get; set; }
            [ProtoMember(13)]
	    	public string PriceFeedRank { get; set; }
            [ProtoMember(14)]
	    	public string CancelLimitGroup { get; set; }
            [ProtoMember(15)]
	    	public string AntiSelfMatchGroup { get; set; }
            [ProtoMember(16)]
	    	public string BrokerID { get; set; }
            [ProtoMember(17)]
	    	public string GroupPermission { get; set; }
            [ProtoMember(18)]
	    	public string DefaultTraderAccount { get; set; }
            [ProtoMember(19)]
	    	public string Config { get; set; }
            [ProtoMember(20)]
	    	public string Filter { get; set; }
            /// <summary>
            /// Load, RunInHubMode and ActivelyStart are bools and read false whenever the sender
            /// omits them.
            /// </summary>
            [ProtoMember(21)]
	    	public bool Load { get; set; }
            [ProtoMember(22)]
	    	public bool RunInHubMode { get; set; }
            [ProtoMember(23)]
	    	public int IndexInDB { get; set; }
            [ProtoMember(24)]
	    	public string ProcessHost { get; set; }
            [ProtoMember(25)]
	    	public int ProcessPort { get; set; }
            [ProtoMember(26)]
	    	public bool ActivelyStart { get; set; }
            #region Constructors
            public pbHubUpstreamInfo() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubUpstreamRestart
        // Class: pbHubUpstreamRestart
		[ProtoContract]
		public class pbHubUpstreamRestart : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            /// <summary>
            /// RestartTime is a DateTime, serialized by protobuf-net's own DateTime handling at tag
            /// 2.
            /// </summary>
            [ProtoMember(2)]
	    	public DateTime RestartTime { get; set; }
            #region Constructors
            public pbHubUpstreamRestart() : base() {}
            #endregion
        }
			    #endregion

	////////////////////////////////////////////////////////////////////////////////////////////////
	////////////// Actions the Hub makes.  /////////////////////////////////////////////////////////
	////////////////////////////////////////////////////////////////////////////////////////////////
			    #region pbHubClientSysInfoSubmitted
        // Class: pbHubClientSysInfoSubmitted
		[ProtoContract]
		public class pbHubClientSysInfoSubmitted : pbMessage {
            /// <summary>
            /// RequestID is a long here, whereas the Req/Res classes below use string RequestIDs;
            /// the two cannot be compared without conversion.
            /// </summary>
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public long RequestID { get; set; }
            [ProtoMember(3)]
	    	public string ReturnStatus { get; set; }
            #region Constructors
            public pbHubClientSysInfoSubmitted() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubCommodityCollection
        // Class: pbHubCommodityCollection
		[ProtoContract]
		public class pbHubCommodityCollection : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            /// <summary>
            /// The constructor does not create the list, so CommodityInfos is null until it is
            /// assigned or filled from the stream.
            /// </summary>
            [ProtoMember(2)]
	    	public List<pbCommodityInfo> CommodityInfos { get; set; }
            #region Constructors
            public pbHubCommodityCollection() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubContractInfoCollection
        // Class: pbHubContractInfoCollection
		[ProtoContract]
		public class pbHubContractInfoCollection : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public List<pbContractInfo> ContractInfos { get; set; }
            #region Constructors
            public pbHubContractInfoCollection() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubContractCommissionCollection
        // Class: pbHubContractCommissionCollection
		[ProtoContract]
		public class pbHubContractCommissionCollection : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            /// <summary>
            /// Same layout as pbHubContractMarginCollection: APIID at tag 1, UpTraderAccount at tag
            /// 2, then the typed list at tag 3.
            /// </summary>
            [ProtoMember(2)]
	    	public string UpTraderAccount { get; set; }
            [ProtoMember(3)]
	    	public List<pbContractCommission> ContractCommissions { get; set; }
            #region Constructors
            public pbHubContractCommissionCollection() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubContractMarginCollection
        // Class: pbHubContractMarginCollection
		[ProtoContract]
		public class pbHubContractMarginCollection : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public string UpTraderAccount { get; set; }
            [ProtoMember(3)]
	    	public List<pbContractMargin> ContractMargins { get; set; }
            #region Constructors
            public pbHubContractMarginCollection() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubHostConnected
        // Class: pbHubHostConnected
		[ProtoContract]
		public class pbHubHostConnected : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubHostConnected() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubHostDisconnected
        // Class: pbHubHostDisconnected
		[ProtoContract]
		public class pbHubHostDisconnected : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubHostDisconnected() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubInstrumentStatus
        // Class: pbHubInstrumentStatus
		[ProtoContract]
		public class pbHubInstrumentStatus : pbMessage {
            /// <summary>
            /// APIID sits at tag 6 here, after the instrument fields, rather than at tag 1 as in
            /// most other Hub messages.
            /// </summary>
            [ProtoMember(1)]
	    	public string ExchangeName { get; set; }
            [ProtoMember(2)]
	    	public string ContractName { get; set; }
            [ProtoMember(3)]
	    	public string ContractDate { get; set; }
            [ProtoMember(4)]
	    	public InstrumentStatus Status { get; set; }
            [ProtoMember(5)]
	    	public DateTime Timestamp { get; set; }
            [ProtoMember(6)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubInstrumentStatus() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubLoginStatus
        // Class: pbHubLoginStatus
		[ProtoContract]
		public class pbHubLoginStatus : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            /// <summary>
            /// IsSuccess decodes as false when it is absent, so a sender must set it explicitly to
            /// report success.
            /// </summary>
            [ProtoMember(2)]
	    	public bool IsSuccess { get; set; }
            [ProtoMember(3)]
	    	public string Error { get; set; }
            [ProtoMember(4)]
	    	public string Message { get; set; }
            #region Constructors
            public pbHubLoginStatus() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubMessage
        // Class: pbHubMessage
		[ProtoContract]
		public class pbHubMessage : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public string Message { get; set; }
            #region Constructors
            public pbHubMessage() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubOnForceLogout
        // Class: pbHubOnForceLogout
		[ProtoContract]
		public class pbHubOnForceLogout : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubOnForceLogout() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubOrderQueueFailure
        // Class: pbHubOrderQueueFailure
		[ProtoContract]
		public class pbHubOrderQueueFailure : pbMessage {
            /// <summary>
            /// Same two-field shape as pbHubOrderSentFailure; only the message type tells the two
            /// failures apart.
            /// </summary>
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public string OrderID { get; set; }
            #region Constructors
            public pbHubOrderQueueFailure() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubOrderSentFailure
        // Class: pbHubOrderSentFailure
		[ProtoContract]
		public class pbHubOrderSentFailure : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            [ProtoMember(2)]
	    	public string OrderID { get; set; }
            #region Constructors
            public pbHubOrderSentFailure() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubOTPRequired
        // Class: pbHubOTPRequired
		[ProtoContract]
		public class pbHubOTPRequired : pbMessage {
            #region Constructors
            /// <summary>
            /// No fields at all; receiving this type is the whole message.
            /// </summary>
            public pbHubOTPRequired() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubPositionCollection
        // Class: pbHubPositionCollection
		[ProtoContract]
		public class pbHubPositionCollection : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            /// <summary>
            /// The list is null until it is assigned or filled from the stream, since the
            /// constructor does not create it.
            /// </summary>
            [ProtoMember(2)]
	    	public List<pbPositionInfo> PositionInfos { get; set; }
            #region Constructors
            public pbHubPositionCollection() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubPriceConnected
        // Class: pbHubPriceConnected
		[ProtoContract]
		public class pbHubPriceConnected : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubPriceConnected() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubPriceDisconnected
        // Class: pbHubPriceDisconnected
		[ProtoContract]
		public class pbHubPriceDisconnected : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubPriceDisconnected() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubReady
        // Class: pbHubReady
		[ProtoContract]
		public class pbHubReady : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubReady() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubTraderAccountCollection
        // Class: pbHubTraderAccountCollection
		[ProtoContract]
		public class pbHubTraderAccountCollection : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            /// <summary>
            /// Accounts follows the same pattern as the other collection messages: APIID first,
            /// then the list, which starts out null.
            /// </summary>
            [ProtoMember(2)]
	    	public List<pbAccountInfo> Accounts { get; set; }
            #region Constructors
            public pbHubTraderAccountCollection() : base() {}
            #endregion
        }
			    #endregion
			    #region pbHubUpstreamIdentity
        // Class: pbHubUpstreamIdentity
		[ProtoContract]
		public class pbHubUpstreamIdentity : pbMessage {
            [ProtoMember(1)]
	    	public string APIID { get; set; }
            #region Constructors
            public pbHubUpstreamIdentity() : base() {}
            #endregion
        }
			    #endregion
		// Generate Info ==== Requests ====
		    #region pbHubReqAddOrder
		    [ProtoContract]
		    public class pbHubReqAddOrder : pbMessage {
                /// <summary>
                /// Side, open/close and hedge flags travel as strings (BuyOrSell, OC, HedgeFlag),
                /// as do both prices. RequestID is a string, the same type that pbHubResAddOrder
                /// carries.
                /// </summary>
                [ProtoMember(1)]
		    	public string APIID { get; set; }
                [ProtoMember(2)]
		    	public string RequestID { get; set; }
                [ProtoMember(3)]
		    	public string TraderAccount { get; set; }
                [ProtoMember(4)]
		    	public string ExchangeName { get; set; }
                [ProtoMember(5)]
		    	public string ContractName { get; set; }
                [ProtoMember(6)]
		    	public string ContractDate { get; set; }
                [ProtoMember(7)]
		    	public string OrderType { get; set; }
                [ProtoMember(8)]
		    	public string BuyOrSell { get; set; }
                [ProtoMember(9)]
		    	public int Lots { get; set; }
                [ProtoMember(10)]
		    	public string Price1 { get; set; }
                [ProtoMember(11)]
		    	public string Price2 { get; set; }
                [ProtoMember(12)]
		    	public string OC { get; set; }
                [ProtoMember(13)]
		    	public string HedgeFlag { get; set; }
                [ProtoMember(14)]
		    	public Dictionary<string,string> Options { get; set; }
                #region Constructors
                public pbHubReqAddOrder() : base() {}
                #endregion
        	}
		    #endregion
		    #region pbHubReqCanAmend
		    /// <summary>
		    /// Carries only APIID, RequestID and ExchangeName; no order or contract fields.
		    /// </summary>
		    [ProtoContract]
		    public class pbHubReqCanAmend : pbMessage {
                [ProtoMember(1)]
		    	public string APIID { get; set; }
                [ProtoMember(2)]
		    	public string RequestID { get; set; }
                [ProtoMember(3)]
		    	public string ExchangeName { get; set; }
                #region Constructors
                public pbHubReqCanAmend() : base() {}
                #endregion
        	}
		    #endregion
		    #region pbHubReqGetAuthRequestBytes
		    /// <summary>
		    /// Declared internal, so only code in the same assembly can use the type; protobuf-net
		    /// still reads and writes it by its tags, with ID as a long.
		    /// </summary>
		    [ProtoContract]
		    internal class pbHubReqGetAuthRequestBytes : pbMessage {
                [ProtoMember(1)]
		    	public string APIID { get; set; }
                [ProtoMember(2)]
		    	public string RequestID { get; set; }
                [ProtoMember(3)]
		    	public long ID { get; set; }
                #region Constructors
                public pbHubReqGetAuthRequestBytes() : base() {}
                #endregion
        	}
		    #endregion
		    #region pbHubReqNonInterfaceMethod
		    /// <summary>
		    /// Carries a call by name: MethodName and MethodType select the target, and the
		    /// arguments travel as two parallel lists, where entry i of ArgumentTypeList names the
		    /// encoding of entry i of ArgumentList. Types and Arguments have no [ProtoMember] tag,
		    /// so only the two lists go on the wire.
		    /// </summary>
		    [ProtoContract]
		    public class pbHubReqNonInterfaceMethod : pbMessage {
                [ProtoMember(1)]
		    	public string APIID { get; set; }
                [ProtoMember(2)]
		    	public string RequestID { get; set; }
                /// <summary>
                /// MethodType is a single byte; this class does not interpret its values.
                /// </summary>
                [ProtoMember(3)]
		    	public byte MethodType { get; set; }
                [ProtoMember(4)]
		    	public string MethodName { get; set; }
                /// <summary>
                /// The recognised tags are "null", "double", "int", "string" and "bytes"; any other
                /// entry makes both Types and Arguments throw.
                /// </summary>
                [ProtoMember(5)]
		    	public List<string> ArgumentTypeList { get; set; }
                /// <summary>
                /// Each entry holds the raw encoded bytes of the argument at the same index in
                /// ArgumentTypeList.
                /// </summary>
                [ProtoMember(6)]
		    	public List<byte[]> ArgumentList { get; set; }

			    // support for using C# types instead of mangled Protobuf types
			    public Type[] Types	{
				    // Walks ArgumentTypeList only, never the byte list, and maps each tag to a
				    // Type. For example, tags ["int","null","bytes"] give [typeof(int),
				    // typeof(object), typeof(byte[])]. "null" maps to object because a null value
				    // has no type of its own.
				    get	{
					    Type[] list	= new Type[ArgumentTypeList.Count];
					    // foreach gives no position, so Index tracks which slot of the result
					    // array to fill.
					    int	Index =	0;
					    foreach	(string	FieldType in ArgumentTypeList) {
						    // Tags are matched exactly and case-sensitively, so "Int" or "string "
						    // falls through to the throw.
						    if (FieldType == "null")	list[Index]	= typeof(object);
						    else if	(FieldType == "double")	list[Index]	= typeof(double);
						    else if	(FieldType == "int")	list[Index]	= typeof(int);
						    else if	(FieldType == "string")	list[Index]	= typeof(string);
						    else if	(FieldType == "bytes")	list[Index]	= typeof(Byte[]);
						    else throw new Exception("Argument type unsupported by pbHubReqNonInterfaceMethod interface: " + FieldType);
						    Index++;
					    }
					    // An empty type list yields an empty array, not null.
					    return list;
				    }
			    }

			    // support for using C# types instead of mangled Protobuf types
			    public Object[]	Arguments {
				    // Decodes each argument by reading the tag at an index and converting the byte
				    // array at the same index. For example, tags ["int","string"] with byte arrays
				    // {3,0,0,0} and {104,105} give [3, "hi"] on a little-endian machine. This
				    // needs both lists in step, which the constructor and the setter maintain.
				    get	{
					    Object[] list =	new Object[ArgumentList.Count];
					    int	Index =	0;
					    foreach	(string	FieldType in ArgumentTypeList) {
						    // A "null" tag yields null without reading its byte array, which the
						    // setter leaves empty. BitConverter reads ints and doubles from offset
						    // 0 in this machine's byte order, so sender and receiver must share
						    // endianness. A "bytes" entry is returned as the stored array itself,
						    // not a copy.
						    if (FieldType == "null")	 list[Index] = null;
						    else if	(FieldType == "double")	 list[Index] =	BitConverter.ToDouble(ArgumentList[Index], 0);
						    else if	(FieldType == "int")	 list[Index] =	BitConverter.ToInt32(ArgumentList[Index], 0);
						    else if	(FieldType == "string")	 list[Index] =	System.Text.Encoding.UTF8.GetString(ArgumentList[Index]);
						    else if	(FieldType == "bytes")	 list[Index] =	ArgumentList[Index];
						    else throw new Exception("Argument type unsupported by pbHubReqNonInterfaceMethod interface: " + FieldType);
						    Index++;
					    }
					    // The returned array is new on each read, so editing it does not change
					    // the message; only assigning through the setter does.
					    return list;
				    }
				    // Encodes each value by testing its runtime type and appending a tag and its
				    // bytes in the same step, so the two lists stay aligned. For example, {3,
				    // "hi", null} gives tags ["int","string","null"] and byte arrays of 4, 2 and 0
				    // bytes. Assigning a null array throws from the foreach.
				    set	{
					    // Builds into fresh lists and installs them only at the end, so if an
					    // unsupported value throws partway through, the message keeps its previous
					    // arguments.
					    List<string> newTypeList =	new List<string>();
					    List<byte[]> newList =	new List<byte[]>();
					    foreach	(object	obj	in value) {
						    // Null gets its own tag plus an empty byte array, so the positions of
						    // later arguments still line up between the two lists.
						    if (obj == null) { 	// null type
							    newTypeList.Add("null");
							    newList.Add(new byte[0]);
						    }
						    else if	(obj is	Double)	{ // double type
							    newTypeList.Add("double");
							    // Produces 8 bytes for a double; the int branch produces 4. Both
							    // use this machine's byte order.
							    newList.Add(BitConverter.GetBytes((Double)obj));
						    }
						    else if	(obj is	Int32)	{ // Int32 type
							    newTypeList.Add("int");
							    newList.Add(BitConverter.GetBytes((Int32)obj));
						    }
						    else if	(obj is	String)	{ // string	type
							    newTypeList.Add("string");
							    // Strings are stored as UTF-8, so the byte count can exceed the
							    // character count; "é", for example, takes 2 bytes.
							    newList.Add(System.Text.Encoding.UTF8.GetBytes((String)obj));
						    }
						    else if (obj is	Byte[])	{ // bytes type
							    newTypeList.Add("bytes");
							    // The array is stored by reference, so changing it after
							    // assignment changes what gets serialized.
							    newList.Add((Byte[])obj);
						    }
						    else throw new Exception("Argument type unsupported by pbHubReqNonInterfaceMethod interface: " + obj.GetType().Name);
					    }
					    // Both lists are replaced together, so they are never left with different
					    // lengths or orders.
					    ArgumentTypeList =	newTypeList;
					    ArgumentList =	newList;
				    }
			    }

                #region Constructors
                /// <summary>
                /// Creates both lists empty so that Types and Arguments on a new instance return
                /// empty arrays instead of failing on a null list.
                /// </summary>
                public pbHubReqNonInterfaceMethod() : base()
                {
                    ArgumentTypeList = new List<string>();
                    ArgumentList = new List<byte[]>();
                }
                #endregion
        	}
		    #endregion
		    #region pbHubReqSubscribePrice
		    [ProtoContract]
		    public class pbHubReqSubscribePrice : pbMessage {
                [ProtoMember(1)]
		    	public string APIID { get; set; }
                [ProtoMember(2)]
		    	public string RequestID { get; set; }
                [ProtoMember(3)]
		    	public string ExchangeName { get; set; }
                [ProtoMember(4)]
		    	public string ContractName { get; set; }
                [ProtoMember(5)]
		    	public string ContractDate { get; set; }
                /// <summary>
                /// DOM is a bool; the subscribe and unsubscribe messages share the same six tagged
                /// fields in the same order.
                /// </summary>
                [ProtoMember(6)]
		    	public bool DOM { get; set; }
                #region Constructors
                public pbHubReqSubscribePrice() : base() {}
                #endregion
        	}
		    #endregion
		    #region pbHubReqUnSubscribePrice
		    [ProtoContract]
		    public class pbHubReqUnSubscribePrice : pbMessage {
                [ProtoMember(1)]
		    	public string APIID { get; set; }
                [ProtoMember(2)]
		    	public string RequestID { get; set; }
                [ProtoMember(3)]
		    	public string ExchangeName { get; set; }
                [ProtoMember(4)]
		    	public string ContractName { get; set; }
                [ProtoMember(5)]
		    	public string ContractDate { get; set; }
                [ProtoMember(6)]
		    	public bool DOM { get; set; }
                #region Constructors
                public pbHubReqUnSubscribePrice() : base() {}
                #endregion
        	}
		    #endregion
		// Generate Info ==== Responses ====
		    #region pbHubResAddOrder
		    [ProtoContract]
		    public class pbHubResAddOrder : pbMessage {
                /// <summary>
                /// AdapterOrderID, Success, Error and Message form the outcome; Success decodes as
                /// false when it is absent from the stream.
                /// </summary>
                [ProtoMember(1)]
		    	public string APIID { get; set; }
                [ProtoMember(2)]
		    	public string RequestID { get; set; }
                [ProtoMember(3)]
		    	public string AdapterOrderID { get; set; }
                [ProtoMember(4)]
		    	public bool Success { get; set; }
                [ProtoMember(5)]
		    	public string Error { get; set; }
                [ProtoMember(6)]
		    	public string Message { get; set; }
                #region Constructors
                public pbHubResAddOrder() : base() {}
                #endregion
        	}
		    #endregion
		    #region pbHubResGetAuthRequestBytes
		    [ProtoContract]
		    internal class pbHubResGetAuthRequestBytes : pbMessage {
                [ProtoMember(1)]
		    	public string APIID { get; set; }
                [ProtoMember(2)]
		    	public string RequestID { get; set; }
                /// <summary>
                /// AuthBytes is written as a single length-delimited field and stays null when
                /// absent; like its request type, the class is internal.
                /// </summary>
                [ProtoMember(3)]
		    	public byte[] AuthBytes { get; set; }
                #region Constructors
                public pbHubResGetAuthRequestBytes() : base() {}
                #endregion
        	}
		    #endregion
	}
