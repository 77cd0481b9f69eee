namespace Replay.Core.Implementation.Snmp.DataObjects
{
    using System;
    using System.Collections.Generic;

    using Replay.Core.Implementation.Snmp.Enums;
    using Replay.Core.Implementation.Snmp.Utility;

    /// <summary>
    /// SnmpTimeTicks
    /// </summary>
    public class SnmpTimeTicks : SnmpDataObject
    {
        private readonly TimeSpan _value;

        /// <summary>
        /// Instantiate a new instance of SnmpTimeTicks
        /// </summary>
        public SnmpTimeTicks(TimeSpan value)
        {
            _value = value;
        }

        /// <summary>
        /// Instantiate a new instance of SnmpTimeTicks
        /// </summary>
        /// <param name="value">Interval value (hundredth part of a second)</param>
        public SnmpTimeTicks(uint value)
        {
            // Hundredths of a second are converted to milliseconds. 150 gives 1500 ms. Multiplying
            // as a double keeps large values from overflowing uint.
            _value = TimeSpan.FromMilliseconds(value * 10d);
        }

        /// <summary>
        /// Interval value
        /// </summary>
        public uint Value
        {
            // Converting back drops anything finer than a hundredth: 1234 ms gives 123.
            get { return (uint)(_value.TotalMilliseconds / 10); }
        }

        /// <summary>
        /// Value of ASN data object
        /// </summary>
        protected override IEnumerable<byte> Body
        {
            // The uint overload is used, so time ticks are always packed as an unsigned value.
            get { return IntToBytesConvertor.PackToBytes(this.Value); }
        }

        /// <summary>
        /// Returns 0x43 (TimeTicks)
        /// </summary>
        protected override SnmpDataType SnmpDataType
        {
            get { return SnmpDataType.TimeTicks; }
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }
}
