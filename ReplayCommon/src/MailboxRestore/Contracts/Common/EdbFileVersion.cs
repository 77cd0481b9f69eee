/*
 * Wraps an int of version bits, one bit per Exchange database format, with operators for
 * combining, masking and comparing them. Only _value is serialized, so the bit values in the
 * constants and in _names must stay the same for stored data to keep its meaning. SingleVersions
 * and ToString both walk _names, which fixes their order and the names they show.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Exchange;

namespace MailboxRestore.Contracts.Common
{
    /// <summary>
    /// The Exchange versions whose database files (.edb) the mailbox restore reads, as a set of flags; each
    /// "More" value holds its version and every later one. An <see cref="ExchangeServerVersion"/> converts to
    /// the flag of its database format.
    /// </summary>
    [DataContract(Name = "EdbFileVersion", Namespace = "http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Common")]
    public struct EdbFileVersion : IEquatable<EdbFileVersion>
    {
        public static readonly EdbFileVersion Ex2007 = new EdbFileVersion(1);

        public static readonly EdbFileVersion Ex2010 = new EdbFileVersion(2);

        public static readonly EdbFileVersion Ex2013 = new EdbFileVersion(4);

        public static readonly EdbFileVersion Ex2016 = new EdbFileVersion(8);

        public static readonly EdbFileVersion Ex2019 = new EdbFileVersion(16);

        public static readonly EdbFileVersion Exchange2019More = Ex2019;

        /// <summary>
        /// Each More value is its own bit joined with the next later More value: Exchange2010More
        /// is 2 | 4 | 8 | 16 = 30, which holds 2010 through 2019.
        /// </summary>
        public static readonly EdbFileVersion Exchange2016More = Ex2016 | Exchange2019More;

        public static readonly EdbFileVersion Exchange2013More = Ex2013 | Exchange2016More;

        public static readonly EdbFileVersion Exchange2010More = Ex2010 | Exchange2013More;

        public static readonly EdbFileVersion Exchange2007More = Ex2007 | Exchange2010More;

        /// <summary>
        /// Bit values in oldest-first order; a bit missing from this table is skipped by
        /// SingleVersions and ToString.
        /// </summary>
        private static readonly KeyValuePair<string, int>[] _names =
        {
            new KeyValuePair<string, int>("Ex2007", 1),
            new KeyValuePair<string, int>("Ex2010", 2),
            new KeyValuePair<string, int>("Ex2013", 4),
            new KeyValuePair<string, int>("Ex2016", 8),
            new KeyValuePair<string, int>("Ex2019", 16)
        };

        /// <summary>
        /// The default value of the struct is 0, which holds no version.
        /// </summary>
        [DataMember]
        private int _value;

        private EdbFileVersion(int value)
        {
            _value = value;
        }

        /// <summary>
        /// Gets the single versions this value holds, oldest first.
        /// </summary>
        public IEnumerable<EdbFileVersion> SingleVersions
        {
            get
            {
                // Yields one value per set bit found in the table, so Exchange2013More gives
                // Ex2013, Ex2016 and Ex2019 in that order.
                foreach (var name in _names)
                {
                    if ((_value & name.Value) != 0)
                    {
                        yield return new EdbFileVersion(name.Value);
                    }
                }
            }
        }

        /// <summary>
        /// True when every bit of flag is set here, e.g. Exchange2010More.HasFlag(Ex2013) is true;
        /// a flag of 0 always matches.
        /// </summary>
        public bool HasFlag(EdbFileVersion flag)
        {
            return (_value & flag._value) == flag._value;
        }

        /// <summary>
        /// Implicit, yet it throws NotSupportedException for any ExchangeServerVersion without a
        /// listed format, so a plain assignment can fail.
        /// </summary>
        public static implicit operator EdbFileVersion(ExchangeServerVersion version)
        {
            switch (version)
            {
                case ExchangeServerVersion.Exchange2007:
                    return Ex2007;
                case ExchangeServerVersion.Exchange2010:
                    return Ex2010;
                case ExchangeServerVersion.Exchange2013:
                    return Ex2013;
                case ExchangeServerVersion.Exchange2016:
                    return Ex2016;
                case ExchangeServerVersion.Exchange2019:
                    return Ex2019;
                default:
                    throw new NotSupportedException("Exchange version " + version + " has no database format that the mailbox restore reads.");
            }
        }

        public static EdbFileVersion operator |(EdbFileVersion left, EdbFileVersion right)
        {
            return new EdbFileVersion(left._value | right._value);
        }

        /// <summary>
        /// Intersection, e.g. Exchange2013More &amp; Ex2010 is 0.
        /// </summary>
        public static EdbFileVersion operator &(EdbFileVersion left, EdbFileVersion right)
        {
            return new EdbFileVersion(left._value & right._value);
        }

        public static bool operator ==(EdbFileVersion left, EdbFileVersion right)
        {
            return left._value == right._value;
        }

        public static bool operator !=(EdbFileVersion left, EdbFileVersion right)
        {
            return left._value != right._value;
        }

        public bool Equals(EdbFileVersion other)
        {
            return _value == other._value;
        }

        public override bool Equals(object obj)
        {
            return obj is EdbFileVersion && Equals((EdbFileVersion)obj);
        }

        /// <summary>
        /// The raw bits serve as the hash, which matches Equals, since it compares only them.
        /// </summary>
        public override int GetHashCode()
        {
            return _value;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var name in _names)
            {
                if ((_value & name.Value) != 0)
                {
                    parts.Add(name.Key);
                }
            }

            // Example: Exchange2016More gives "Ex2016, Ex2019"; a value with no known bit gives
            // "0".
            return parts.Count == 0 ? "0" : string.Join(", ", parts);
        }
    }
}
