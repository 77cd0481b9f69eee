/*
 * Response message whose bindings map each OID to its value; it reports the Response PDU type and
 * returns its bindings directly for encoding and ToString.
 */
using System.Collections.Generic;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Messages
{
    public class SnmpResponse : SnmpRequestOrResponse
    {
        private readonly IDictionary<SnmpObjectIdentifier, ISnmpDataObject> _variableBindings;

        public SnmpResponse(SnmpOctetString community,
            int id, SnmpError error, int errorIndex,
            IDictionary<SnmpObjectIdentifier, ISnmpDataObject> variableBindings)
            : base(community, id, error, errorIndex)
        {
            // The dictionary is copied, so the caller's later edits don't reach this response. The
            // copy uses the default equality for OID keys, and bindings are encoded in whatever
            // order this dictionary enumerates them.
            _variableBindings = new Dictionary<SnmpObjectIdentifier, ISnmpDataObject>(variableBindings);
        }

        public override SnmpPduType PduType
        {
            get { return SnmpPduType.Response; }
        }

        public override IEnumerable<KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject>> VariableBindings
        {
            get { return _variableBindings; }
        }
    }
}
