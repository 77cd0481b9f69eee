namespace Replay.Core.Implementation.Snmp.Messages
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;

    using Replay.Core.Implementation.Snmp.DataObjects;
    using Replay.Core.Implementation.Snmp.Enums;

    /// <summary>
    /// Represents the SNMP Version 1 Trap message
    /// </summary>
    public class SnmpTrap : SnmpMessage, ISnmpTrap
    {
        private readonly IDictionary<SnmpObjectIdentifier, ISnmpDataObject> _variableBindings;
        private SnmpObjectIdentifier _enterprise;
        private IPAddress _sender;
        private SnmpGenericTrap _genericCode;
        private int _specificCode;
        private TimeSpan _timestamp;

        /// <summary>
        /// Initializes a new instance of the <see cref="SnmpTrap"/> class.
        /// </summary>
        /// <param name="community">Community name (v1)</param>
        /// <param name="enterprise">Enterprise object identifier</param>
        /// <param name="sender">Message sender address</param>
        /// <param name="genericCode">Generic trap code</param>
        /// <param name="specificCode">Specific trap code</param>
        /// <param name="timestamp">Time ticks</param>
        /// <param name="variableBindings">Trap variable list</param>
        public SnmpTrap(
            SnmpOctetString community,
            SnmpObjectIdentifier enterprise,
            IPAddress sender,
            SnmpGenericTrap genericCode,
            int specificCode,
            TimeSpan timestamp,
            IDictionary<SnmpObjectIdentifier, ISnmpDataObject> variableBindings)
            : base(community)
        {
            _enterprise = enterprise;
            _sender = sender;
            _genericCode = genericCode;
            _specificCode = specificCode;
            _timestamp = timestamp;
            // The bindings are copied, so changes the caller makes to its dictionary later do not
            // reach the trap. A null dictionary throws here, at construction.
            _variableBindings = new Dictionary<SnmpObjectIdentifier, ISnmpDataObject>(variableBindings);
        }

        /// <summary>
        /// PDU Type
        /// </summary>
        public override SnmpPduType PduType
        {
            get { return SnmpPduType.TrapV1; }
        }

        /// <summary>
        /// Variable list at the end of the trap packet
        /// </summary>
        public override IEnumerable<KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject>> VariableBindings
        {
            get { return _variableBindings; }
        }

        /// <summary>
        /// Enterprise identifier
        /// </summary>
        public SnmpObjectIdentifier Enterprise
        {
            get { return _enterprise; }
        }

        /// <summary>
        /// Sender IP address
        /// </summary>
        public IPAddress Sender
        {
            get { return _sender; }
        }

        /// <summary>
        /// Generic trap code
        /// </summary>
        public SnmpGenericTrap GenericCode
        {
            get { return _genericCode; }
        }

        /// <summary>
        /// Specific trap code
        /// </summary>
        public int SpecificCode
        {
            get { return _specificCode; }
        }

        /// <summary>
        /// Sytem time stamp
        /// </summary>
        public TimeSpan Timestamp
        {
            get { return _timestamp; }
        }

        /// <summary>
        /// PDU-specific data (other than common data) in binary form
        /// </summary>
        protected override IEnumerable<byte> PduSpecificDataAsBinary
        {
            get
            {
                // These fields must stay in the SNMPv1 Trap-PDU order: enterprise, agent address,
                // generic code, specific code, time stamp. Receivers decode by position, so
                // reordering them breaks parsing. The variable bindings are not part of this list.
                var pduData = new List<byte>();
                pduData.AddRange(_enterprise.Binary);
                // The sender is not checked in the constructor. A null address fails only here,
                // when the binary form is built.
                pduData.AddRange(new SnmpIpAddress(_sender).Binary);
                // The enum is written as its underlying integer value, so the numeric values of
                // SnmpGenericTrap are what appear on the wire.
                pduData.AddRange(new SnmpInteger32((int)_genericCode).Binary);
                pduData.AddRange(new SnmpInteger32(_specificCode).Binary);
                pduData.AddRange(new SnmpTimeTicks(_timestamp).Binary);
                return pduData;
            }
        }

        /// <summary>
        /// To string overload
        /// </summary>
        /// <returns>Message string</returns>
        public override string ToString()
        {
            // The invariant culture keeps the numbers in the text the same on every machine.
            return string.Format(
                CultureInfo.InvariantCulture,
                "[Pdu: {0}, Version: {1}, Community: {2}, Enterprise: {3}, Sender: {4}, Generic: {5}, Specific: {6}, Timestamp: {7}, Bindings: ({8})]",
                PduType,
                Version,
                Community,
                _enterprise,
                _sender,
                _genericCode,
                _specificCode,
                _timestamp,
                string.Join(", ", VariableBindings.Select(VariableBindingToString)));
        }
    }
}
