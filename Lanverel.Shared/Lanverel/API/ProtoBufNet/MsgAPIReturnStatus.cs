/*
 * Defines the protobuf contract for a reply that pairs an API and request identifier with a
 * success flag, an error text and a message.
 */
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    [ProtoContract]
    public class pbHubResReturnStatus : pbMessage
    {
        [ProtoMember(1)]
        public string APIID { get; set; }

        [ProtoMember(2)]
        public string RequestID { get; set; }

        [ProtoMember(3)]
        public bool IsSuccess { get; set; }

        [ProtoMember(4)]
        public string Error { get; set; }

        /// <summary>
        /// This is a public field rather than a property, and protobuf-net still serializes it as
        /// member 5.
        /// </summary>
        [ProtoMember(5)]
        public string Message;
    }
}
