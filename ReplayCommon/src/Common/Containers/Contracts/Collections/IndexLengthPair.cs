/*
 * Describes a run of consecutive bits as a start index and a count. Equality and hashing use both
 * values, so two pairs with the same start and count are equal. The DataContract attributes
 * serialize both properties.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// A run of consecutive bits (or blocks): the index of its first one and how many there are.
    /// </summary>
    [DataContract]
    public class IndexLengthPair : IEquatable<IndexLengthPair>
    {
        public IndexLengthPair()
        {
        }

        public IndexLengthPair(ulong index, ulong length)
        {
            Index = index;
            Length = length;
        }

        [DataMember]
        public ulong Index { get; set; }

        [DataMember]
        public ulong Length { get; set; }

        public bool Equals(IndexLengthPair other)
        {
            // A null pair is never equal to any pair.
            return other != null && other.Index == Index && other.Length == Length;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IndexLengthPair);
        }

        public override int GetHashCode()
        {
            // Multiplying Length by 397 makes swapped pairs such as [1, +2] and [2, +1] hash
            // differently in most cases.
            return Index.GetHashCode() ^ (Length.GetHashCode() * 397);
        }

        public override string ToString()
        {
            // For example, Index 5 and Length 3 give "[5, +3]".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}, +{1}]", Index, Length);
        }
    }
}
