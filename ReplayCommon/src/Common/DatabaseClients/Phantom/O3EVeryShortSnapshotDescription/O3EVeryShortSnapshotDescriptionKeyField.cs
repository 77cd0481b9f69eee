/*
 * Keys a snapshot description for the database client's IKey lookups by one field. Fields gives a
 * single pair, and its key string "Name" must match the field name the database uses.
 */
namespace Replay.Common.DatabaseClients.Phantom.O3EVeryShortSnapshotDescription
{
    using System;
    using System.Collections.Generic;
    using DatabaseClient.Contracts.DatabaseClient;

    /// <summary>
    /// The key of a snapshot description: the name of the snapshot.
    /// </summary>
    public class O3EVeryShortSnapshotDescriptionKeyField : IKey
    {
        public O3EVeryShortSnapshotDescriptionKeyField(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IEnumerable<KeyValuePair<string, object>> Fields
        {
            get
            {
                // Builds a new one-element array on each read, so changing the array a caller gets
                // does not change the key.
                return new[]
                {
                    new KeyValuePair<string, object>("Name", Name)
                };
            }
        }
    }
}
