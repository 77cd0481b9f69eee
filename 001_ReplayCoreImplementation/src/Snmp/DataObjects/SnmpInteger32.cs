namespace Replay.Core.Implementation.Snmp.DataObjects
{
    using System.Collections.Generic;
    using System.Globalization;

    using Replay.Core.Implementation.Snmp.Enums;
    using Replay.Core.Implementation.Snmp.Utility;

    /// <summary>
    /// Snmp Integer32 class
    /// </summary>
    public class SnmpInteger32 : SnmpDataObject
    {
        /// <summary>
        /// The value hold by this instance
        /// </summary>
        private readonly int _value;

        /// <summary>
        /// Construct an instance by assigning a given value
        /// </summary>
        /// <param name="value">Integer value</param>
        public SnmpInteger32(int value)
        {
            _value = value;
        }

        /// <summary>
        /// Actual value held by the type
        /// </summary>
        protected override IEnumerable<byte> Body
        {
            // _value is an int, so the signed overload is used and negative values go through the
            // signed packing.
            get { return IntToBytesConvertor.PackToBytes(_value); }
        }

        /// <summary>
        /// Returns 0x02 (Integer32 type)
        /// </summary>
        protected override SnmpDataType SnmpDataType
        {
            get { return SnmpDataType.Integer32; }
        }

        /// <summary>
        /// Return string value of the integer
        /// </summary>
        /// <returns>String value of the integer</returns>
        public override string ToString()
        {
            // With the invariant culture, the text form does not depend on the current culture's
            // number format.
            return _value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the bytes representation of the given integer
        /// </summary>
        /// <param name="value">Integer value</param>
        /// <returns>Encoded array of bytes similar to an SnmpInteger32 object</returns>
        internal static IEnumerable<byte> ToBinary(int value)
        {
            // This returns the whole encoded element (tag, length and body), not only the value
            // bytes.
            SnmpInteger32 obj = new SnmpInteger32(value);
            return obj.Binary;
        }
    }
}
