/*
 * Keys a snapshot specification by its name alone. Fields yields one pair under the field name
 * "Name", which is the only field a lookup compares.
 */
namespace Replay.Common.DatabaseClients.Phantom.O3EVolumeSnapshotSpecification
{
    using System;
    using System.Collections.Generic;
    using DatabaseClient.Contracts.DatabaseClient;

    /// <summary>
    /// The key of a snapshot specification: the name of the snapshot.
    /// </summary>
    public class O3EVolumeSnapshotSpecificationKeyField : IKey
    {
        public O3EVolumeSnapshotSpecificationKeyField(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IEnumerable<KeyValuePair<string, object>> Fields
        {
            get
            {
                // A null name still gives one pair, with a null value.
                return new[]
                {
                    new KeyValuePair<string, object>("Name", Name)
                };
            }
        }
    }
}
