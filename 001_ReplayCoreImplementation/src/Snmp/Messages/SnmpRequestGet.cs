/*
 * Get request: reports the Get PDU type for encoding and routes visitors to HandleGet with itself;
 * the copied OID list and the header fields come from the base classes.
 */
using System.Collections.Generic;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Messages
{
    public class SnmpRequestGet : SnmpRequest, ISnmpRequestGet
    {
        public SnmpRequestGet(SnmpOctetString community,
            int id, SnmpError error, int errorIndex,
            IEnumerable<SnmpObjectIdentifier> variables)
            : base(community, id, error, errorIndex, variables)
        {
        }

        public override SnmpPduType PduType
        {
            get { return SnmpPduType.Get; }
        }

        public override T AcceptVisitor<T>(ISnmpRequestVisitor<T> visitor)
        {
            return visitor.HandleGet(this);
        }
    }
}
