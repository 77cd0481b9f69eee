namespace Replay.Core.Implementation.Snmp.DataObjects
{
    using System.Collections.Generic;
    using System.Text;

    using Replay.Core.Implementation.Snmp.Enums;

    /// <summary>
    /// SNMP OctetString type
    /// </summary>
    public class SnmpOctetString : SnmpDataObject
    {
        private readonly byte[] _rawData;
        private readonly string _readable;

        /// <summary>
        /// Construct an octet string from a raw data
        /// </summary>
        public SnmpOctetString(byte[] rawData)
        {
            // The array is not copied. Changing it afterwards alters Body but not the readable
            // text.
            _rawData = rawData;
            // ASCII decoding turns bytes above 0x7F into '?', so the readable text may differ from
            // the raw bytes. Body always uses the raw bytes.
            _readable = Encoding.ASCII.GetString(_rawData);
        }

        /// <summary>
        /// Construct an octet string from a readable form
        /// </summary>
        public SnmpOctetString(string readable)
        {
            _readable = readable;
            // Characters outside ASCII are encoded as '?', so they do not survive the round trip.
            _rawData = Encoding.ASCII.GetBytes(readable);
        }

        /// <summary>
        /// Value of ASN data object
        /// </summary>
        protected override IEnumerable<byte> Body
        {
            get { return _rawData; }
        }

        /// <summary>
        /// Returns 0x04 (OctetString)
        /// </summary>
        protected override SnmpDataType SnmpDataType
        {
            get { return SnmpDataType.OctetString; }
        }

        public override string ToString()
        {
            return _readable;
        }
    }
}
