/*
 * Serializes an SNMP message into BER bytes, built from the inside out. Subclasses supply the PDU
 * type, the PDU-specific header fields and the variable bindings, and may override the version.
 * Each binding becomes a 0x30 sequence of OID and value. The bindings are wrapped in another 0x30
 * sequence after the PDU header, and the PDU gets its type byte and length. Version, community and
 * PDU then go inside the outer 0x30 sequence. Each layer is built completely before its length
 * prefix is computed, and nothing is cached, so every read of Binary encodes the whole message
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;
using Replay.Core.Implementation.Snmp.Utility;

namespace Replay.Core.Implementation.Snmp.Messages
{
    public abstract class SnmpMessage : ISnmpMessage
    {
        /// <summary>
        /// Encoding used for a binding whose value is null: the NULL type code followed by a zero
        /// length. Requests, whose bindings all carry null values, get this after each OID.
        /// </summary>
        private static readonly IList<byte> _snmpNullAsBinary = new List<byte> {5, 0};

        private readonly SnmpOctetString _community;

        protected SnmpMessage(SnmpOctetString community)
        {
            _community = community;
        }

        #region ISnmpMessage Members

        /// <summary>
        /// Defaults to V1 and is written as the first integer of the body, so a subclass that
        /// overrides it changes the encoded version.
        /// </summary>
        public virtual SnmpVersion Version
        {
            get { return SnmpVersion.V1; }
        }

        public SnmpOctetString Community
        {
            get { return _community; }
        }

        public IEnumerable<byte> Binary
        {
            get
            {
                List<byte> result = new List<byte>
                                    {
                                        0x30
                                    };
                // The body must be fully built first because its byte count becomes the outer
                // length prefix.
                List<byte> variable = BodyAsBinary.ToList();
                result.AddRange(IntToBytesConvertor.PackLength((uint)variable.Count));
                result.AddRange(variable);
                return result;
            }
        }

        public abstract SnmpPduType PduType { get; }

        public abstract IEnumerable<KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject>> VariableBindings { get; }

        #endregion

        protected abstract IEnumerable<byte> PduSpecificDataAsBinary { get; }

        private IEnumerable<byte> BodyAsBinary
        {
            get
            {
                List<byte> result = new List<byte>();
                // The order is fixed: version, then community, then the single PDU type byte that
                // acts as the PDU's tag, followed by the PDU's own length and content.
                result.AddRange(SnmpInteger32.ToBinary((int)Version));
                result.AddRange(Community.Binary);
                result.Add((byte)PduType);
                List<byte> pduBytes = PduAsBinary.ToList();
                result.AddRange(IntToBytesConvertor.PackLength((uint)pduBytes.Count));
                result.AddRange(pduBytes);
                return result;
            }
        }

        private IEnumerable<byte> PduAsBinary
        {
            get
            {
                List<byte> result = new List<byte>();
                // For requests and responses these are id, error status and error index as
                // integers; the binding list always follows them.
                result.AddRange(PduSpecificDataAsBinary);
                // Each binding is encoded as its own sequence and the results are concatenated;
                // with no bindings the list is still written, as an empty sequence.
                List<byte> variableBindingsBytes = VariableBindings.SelectMany(VariableBindingAsBinary).ToList();
                result.Add(0x30);
                result.AddRange(IntToBytesConvertor.PackLength((uint)variableBindingsBytes.Count));
                result.AddRange(variableBindingsBytes);
                return result;
            }
        }

        /// <summary>
        /// Prints just the OID when the value is null, as for request bindings, and otherwise "OID:
        /// value" using the invariant culture.
        /// </summary>
        protected static string VariableBindingToString(KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject> binding)
        {
            return binding.Value == null
                       ? binding.Key.ToString()
                       : string.Format(CultureInfo.InvariantCulture, "{0}: {1}", binding.Key, binding.Value);
        }

        protected static IEnumerable<byte> VariableBindingAsBinary(KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject> binding)
        {
            return VariableBindingAsBinary(binding.Key, binding.Value);
        }

        [SuppressMessage("Microsoft.Design",
            "CA1011:ConsiderPassingBaseTypesAsParameters",
            Justification = "Only OIDs can be keys")]
        protected static IEnumerable<byte> VariableBindingAsBinary(SnmpObjectIdentifier key, ISnmpDataObject value)
        {
            List<byte> result = new List<byte>
                                {
                                    0x30
                                };
            // valueBytes holds the OID's encoding and keyBytes the value's; the OID is written
            // first, and the sequence length is their combined count.
            List<byte> valueBytes = key.Binary.ToList();
            List<byte> keyBytes = ValueToBinary(value).ToList();
            result.AddRange(IntToBytesConvertor.PackLength((uint)(valueBytes.Count + keyBytes.Count)));
            result.AddRange(valueBytes);
            result.AddRange(keyBytes);

            return result;
        }

        /// <summary>
        /// A null value maps to the shared NULL encoding; otherwise the value's own Binary is used.
        /// </summary>
        private static IEnumerable<byte> ValueToBinary(ISnmpDataObject key)
        {
            return key == null ? _snmpNullAsBinary : key.Binary.ToList();
        }
    }
}
