/*
 * Holds the three header fields shared by requests and responses: message id, error status and
 * error index. It supplies them to SnmpMessage as the PDU-specific bytes that precede the binding
 * list. It also renders the whole message, bindings included, as a one-line text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Messages
{
    [SuppressMessage("Microsoft.Naming",
        "CA1702:CompoundWordsShouldBeCasedCorrectly",
        MessageId = "RequestOr",
        Justification = "Or is a separate word")]
    public abstract class SnmpRequestOrResponse : SnmpMessage, ISnmpRequestOrResponse
    {
        private readonly int _id;
        private readonly SnmpError _error;
        private readonly int _errorIndex;

        protected SnmpRequestOrResponse(SnmpOctetString community,
            int id, SnmpError error, int errorIndex)
            : base(community)
        {
            _id = id;
            _error = error;
            _errorIndex = errorIndex;
        }

        #region ISnmpRequest Members

        public int Id
        {
            get { return _id; }
        }

        public SnmpError ErrorStatus
        {
            get { return _error; }
        }

        public int ErrorIndex
        {
            get { return _errorIndex; }
        }

        #endregion

        /// <summary>
        /// Written as three integers in this fixed order: id, error status, error index. The error
        /// status is written as the enum's underlying integer value.
        /// </summary>
        protected override IEnumerable<byte> PduSpecificDataAsBinary
        {
            get
            {
                List<byte> result = new List<byte>();
                result.AddRange(SnmpInteger32.ToBinary(Id));
                result.AddRange(SnmpInteger32.ToBinary((int)ErrorStatus));
                result.AddRange(SnmpInteger32.ToBinary(ErrorIndex));
                return result;
            }
        }

        /// <summary>
        /// Bindings are joined with ", " inside parentheses; a binding with a null value shows only
        /// its OID, through VariableBindingToString.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[Pdu: {0}, Version: {1}, Community: {2}, Id: {3}, Error status: {4}, Error index: {5}, Bindings: ({6})]",
                    PduType, Version, Community, Id, ErrorStatus, ErrorIndex, string.Join(", ",
                        VariableBindings.Select(VariableBindingToString)));
        }
    }
}
