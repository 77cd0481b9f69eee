namespace Replay.Core.Implementation.Snmp.DataObjects
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Replay.Core.Implementation.Snmp.Enums;
    using Replay.Core.Implementation.Snmp.Utility;

    /// <summary>
    /// SNMP Object Identifier type
    /// </summary>
    public class SnmpObjectIdentifier : SnmpDataObject, IEquatable<SnmpObjectIdentifier>
    {
        /// <summary>
        /// NodeInputSeparator is a const and is fixed at compile time, so it is ready even though
        /// it is declared below this static field.
        /// </summary>
        private static readonly string NodeOutputSeparator = new string(NodeInputSeparator, 1);
        private readonly uint[] _nodes;
        private const char NodeInputSeparator = '.';
        public const uint FirstNodePackFactor = 40;

        public SnmpObjectIdentifier(params uint[] nodes)
            : this((IEnumerable<uint>)nodes)
        {
        }

        public SnmpObjectIdentifier(IEnumerable<uint> nodes)
        {
            // ToArray copies the nodes, so later changes to the source sequence do not alter the
            // identifier.
            _nodes = nodes.ToArray();
        }

        public IEnumerable<uint> Nodes
        {
            get { return _nodes; }
        }

        /// <summary>
        /// Gets a set of encoded bytes of object identifier
        /// </summary>
        protected override IEnumerable<byte> Body
        {
            get
            {
                var result = new byte[1] { (byte)(FirstNodePackFactor * _nodes[0] + _nodes[1]) }.Concat(
                    _nodes.Skip(2).SelectMany(IntToBytesConvertor.PackTo7BitsChunks));
                return result;
            }
        }

        /// <summary>
        /// Returns 0x06 (ObjectIdentifier type)
        /// </summary>
        protected override SnmpDataType SnmpDataType
        {
            get { return SnmpDataType.ObjectIdentifier; }
        }

        public bool Equals(SnmpObjectIdentifier other)
        {
            if (other == null)
            {
                return false;
            }

            // Two identifiers are equal when their node sequences match element by element, for
            // example 1.3.6 and 1.3.6.
            return this.Nodes.SequenceEqual(other.Nodes);
        }

        public override string ToString()
        {
            return string.Join(NodeOutputSeparator, _nodes);
        }

        public SnmpObjectIdentifier Concat(params uint[] suffix)
        {
            return Concat((IEnumerable<uint>)suffix);
        }

        public SnmpObjectIdentifier Concat(IEnumerable<uint> suffix)
        {
            // A new identifier is returned and this instance is left unchanged.
            return new SnmpObjectIdentifier(_nodes.Concat(suffix));
        }

        /// <summary>
        /// Parses the string for nodes separated with '.' character to create a <see cref="SnmpObjectIdentifier"/>
        /// </summary>
        /// <remarks>
        /// This method doesn't do any sort of sanity checks and simply passes the input along to <see
        /// cref="uint.Parse(string)"/>. So input strings like "1.2.PAS.4.5" or "..1." will cause a <see cref="FormatException"/>.
        /// </remarks>
        public static SnmpObjectIdentifier FromDotted(string dotted)
        {
            // A node above uint.MaxValue throws OverflowException.
            var nodes = dotted.Split(NodeInputSeparator).Select(uint.Parse);
            return new SnmpObjectIdentifier(nodes);
        }
    }
}
