/*
 * Defines the protobuf contract that reports an API's price-link and trade-link states and its
 * last error; only the identifier is marked required.
 */
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    [ProtoContract]
    public class pbConnectionInfo : pbMessage
    {
        [ProtoMember(1, IsRequired = true)]
        public string APIID { get; set; }

        [ProtoMember(2)]
        public APIType APIType { get; set; }

        [ProtoMember(3)]
        public LinkStates PriceLink { get; set; }

        [ProtoMember(4)]
        public LinkStates TradeLink { get; set; }

        [ProtoMember(5)]
        public string LastError { get; set; }
    }
}
