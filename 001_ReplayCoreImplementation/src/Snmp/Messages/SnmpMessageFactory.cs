/*
 * Builds outgoing Get or GetNext requests from a community, a PDU type, a message id and a list of
 * OIDs, always with NoError status and error index 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Messages
{
    public class SnmpMessageFactory : ISnmpMessageFactory
    {
        #region ISnmpMessageFactory Members

        [SuppressMessage("Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "GetNext",
            Justification = "It is a standard term for SNMP")]
        public ISnmpRequest CreateGetRequest(SnmpOctetString community,
            SnmpPduType pduType, int messageId, IEnumerable<SnmpObjectIdentifier> variables)
        {
            // Only the two request kinds have classes here, so any other PDU type throws
            // InvalidOperationException with the type in its message.
            switch (pduType)
            {
                case SnmpPduType.Get:
                    // The error fields are fixed for a new request, and the OID list is copied by
                    // the SnmpRequest constructor.
                    return new SnmpRequestGet(community, messageId, SnmpError.NoError, 0, variables);
                case SnmpPduType.GetNext:
                    return new SnmpRequestGetNext(community, messageId, SnmpError.NoError, 0, variables);
                default:
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.InvariantCulture,
                            "This factory method only creates Get and GetNext requests but got {0}",
                            pduType));
            }
        }

        #endregion
    }
}
