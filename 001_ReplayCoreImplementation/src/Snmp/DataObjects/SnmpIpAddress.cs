namespace Replay.Core.Implementation.Snmp.DataObjects
{
    using System.Collections.Generic;
    using System.Net;

    using Replay.Core.Implementation.Snmp.Enums;

    /// <summary>
    /// SNMP IP Address type
    /// </summary>
    public class SnmpIpAddress : SnmpDataObject
    {
        private readonly IPAddress _address;

        /// <summary>
        /// Instantiate a new SnmpIpAddress object with the value from IPAddress
        /// </summary>
        /// <param name="address">IP Address</param>
        public SnmpIpAddress(IPAddress address)
        {
            // Null is not rejected here. It fails later, when Body is read.
            _address = address;
        }

        /// <summary>
        /// IP address
        /// </summary>
        public IPAddress Address
        {
            get { return _address; }
        }

        /// <summary>
        /// Value of ASN data object
        /// </summary>
        protected override IEnumerable<byte> Body
        {
            // IPv4 gives 4 bytes and IPv6 gives 16. The length header always follows the actual
            // byte count.
            get { return _address.GetAddressBytes(); }
        }

        /// <summary>
        /// Returns 0x40 (IpAddress)
        /// </summary>
        protected override SnmpDataType SnmpDataType
        {
            get { return SnmpDataType.IpAddress; }
        }
    }
}
