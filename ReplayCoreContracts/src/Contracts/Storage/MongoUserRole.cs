/*
 * Identifies a role by name and database, with value equality so roles can be compared or looked
 * up in sets. Both fields compare ordinally, so case matters, and a null field equals only another
 * null.
 */
using System;

namespace Replay.Core.Contracts.Storage
{
    /// <summary>
    /// A role of a MongoDB user in a database, e.g. "readWrite" in "Replay".
    /// </summary>
    public class MongoUserRole : IEquatable<MongoUserRole>
    {
        public string Name { get; set; }

        public string Database { get; set; }

        public bool Equals(MongoUserRole other)
        {
            return other != null && string.Equals(Name, other.Name, StringComparison.Ordinal) &&
                   string.Equals(Database, other.Database, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MongoUserRole);
        }

        public override int GetHashCode()
        {
            // Null fields hash as empty strings, and because XOR is symmetric, swapping Name and
            // Database gives the same hash.
            return (Name ?? string.Empty).GetHashCode() ^ (Database ?? string.Empty).GetHashCode();
        }
    }
}
