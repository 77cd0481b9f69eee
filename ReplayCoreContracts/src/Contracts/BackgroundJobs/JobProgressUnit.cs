/*
 * Defines a closed set of five progress units, each a single shared instance built by the private
 * constructor and known by its name. Parse maps a stored name back to one of them, and Equals, the
 * hash and both operators compare names without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// The unit in which a job counts its progress; the name is given in BackgroundJobStaticInfo.
    /// </summary>
    public sealed class JobProgressUnit : IEquatable<JobProgressUnit>
    {
        public static readonly JobProgressUnit None = new JobProgressUnit("none");
        public static readonly JobProgressUnit Percent = new JobProgressUnit("percent");
        public static readonly JobProgressUnit Bytes = new JobProgressUnit("bytes");
        public static readonly JobProgressUnit Agents = new JobProgressUnit("machines");
        public static readonly JobProgressUnit DataBlocks = new JobProgressUnit("blocks");

        private static readonly IEnumerable<JobProgressUnit> _all = new[] { None, Percent, Bytes, Agents, DataBlocks };

        private JobProgressUnit(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Finds a unit by name, ignoring case; an empty name means <see cref="None"/>.
        /// </summary>
        public static JobProgressUnit Parse(string name)
        {
            // Null and empty both give None; a string of spaces is not empty, matches no name and
            // throws.
            if (string.IsNullOrEmpty(name))
            {
                return None;
            }
            // Matches the Name and not the field name: Parse("MACHINES") returns Agents, while
            // Parse("Agents") finds nothing and throws an ArgumentException.
            var unit = _all.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
            if (unit == null)
            {
                throw new ArgumentException(string.Format("Unknown job progress unit '{0}'", name), "name");
            }
            return unit;
        }

        public bool Equals(JobProgressUnit other)
        {
            return !ReferenceEquals(other, null) && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as JobProgressUnit);
        }

        public override int GetHashCode()
        {
            // Lowercases before hashing so that names the case-blind Equals treats as equal, such
            // as "Bytes" and "bytes", also hash alike.
            return Name.ToLowerInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }

        public static bool operator ==(JobProgressUnit left, JobProgressUnit right)
        {
            // Tests the left side for null first, so two nulls compare equal and a null against a
            // unit compares unequal without calling Equals on null.
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(JobProgressUnit left, JobProgressUnit right)
        {
            return !(left == right);
        }
    }
}
