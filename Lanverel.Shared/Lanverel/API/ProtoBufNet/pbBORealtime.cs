/*
 * Carries one trader account's position list; the parameterless constructor leaves both members
 * null.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Lanverel.API.ProtoBufNet
{
    [ProtoContract]
    public class pbBORealtime : pbMessage
    {
        [ProtoMember(1)]
        public string TraderAccount { get; set; }
        [ProtoMember(2)]
        public List<pbPositionInfo> Positions { get; set; }

        public pbBORealtime() { }


    }
}
