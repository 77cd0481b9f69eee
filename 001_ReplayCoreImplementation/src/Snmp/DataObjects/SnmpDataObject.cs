namespace Replay.Core.Implementation.Snmp.DataObjects
{
    using System.Collections.Generic;
    using System.Linq;

    using Replay.Core.Implementation.Snmp.Enums;
    using Replay.Core.Implementation.Snmp.Utility;

    /// <summary>
    /// SnmpDataObject is a base type for all SNMP structural elements.
    /// </summary>
    /// <remarks>
    /// SnmpDataObject is an abstract type that can hold all of the SNMP native data complex structures, i.e scalar, array, table etc
    /// It is also used as a top class of the SNMP data dispatching system. When new SNMP data type arrives in a packet, you should create a derived instance
    /// of SnmpDataObject class to hold the particular SNMP-defined data.
    /// </remarks>
    public abstract class SnmpDataObject : ISnmpDataObject
    {
        /// <summary>
        /// Explicit body bytes of the data structure
        /// </summary>
        /// <remarks>
        /// <para>
        /// Used to calculate binary representation of the data structure itself as well
        /// as knowing the length of the structure and including it in the header.
        /// </para>
        /// <para>
        /// See <see cref="Binary"/> property.
        /// </para>
        /// </remarks>
        protected abstract IEnumerable<byte> Body { get; }

        /// <summary>
        /// SNMP Data Type represented by the instance
        /// </summary>
        protected abstract SnmpDataType SnmpDataType { get; }

        /// <summary>
        /// The structure in the form of a binary array
        /// </summary>
        public IEnumerable<byte> Binary
        {
            get
            {
                // The encoding is type tag, then length, then body. For a 3-byte body: the tag
                // byte, the bytes from PackLength(3), then the 3 body bytes.
                var result = new List<byte>();
                // Body is materialized once, so the length written always matches the bytes that
                // follow, and Body is enumerated only once.
                var raw = Body.ToList();
                // The tag is cast to a single byte, so only one-byte type tags can be written.
                result.Add((byte)SnmpDataType);
                result.AddRange(IntToBytesConvertor.PackLength((uint)(raw.Count)));
                result.AddRange(raw);
                return result;
            }
        }
    }
}
