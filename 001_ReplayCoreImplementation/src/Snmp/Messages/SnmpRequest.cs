/*
 * Base for requests whose bindings are OIDs without values. It keeps its own copy of the OID list
 * and exposes it both as plain variables and as bindings with null values, which SnmpMessage
 * encodes as NULLs.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Messages
{
    public abstract class SnmpRequest : SnmpRequestOrResponse, ISnmpRequest
    {
        private readonly IEnumerable<SnmpObjectIdentifier> _variables;

        protected SnmpRequest(SnmpOctetString community,
            int id, SnmpError error, int errorIndex,
            IEnumerable<SnmpObjectIdentifier> variables)
            : base(community, id, error, errorIndex)
        {
            // The copy means later changes to the caller's sequence do not alter this request.
            _variables = new List<SnmpObjectIdentifier>(variables);
        }

        #region ISnmpRequest Members

        public override IEnumerable<KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject>> VariableBindings
        {
            get { return _variables.Select(v => new KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject>(v, null)); }
        }

        public IEnumerable<SnmpObjectIdentifier> Variables
        {
            get { return _variables; }
        }

        #endregion

        /// <summary>
        /// Double dispatch: each subclass calls the visitor method for its own PDU type and returns
        /// that result.
        /// </summary>
        public abstract T AcceptVisitor<T>(ISnmpRequestVisitor<T> visitor);
    }
}
