/*
 * Carries the capacity, encryption key id and mode flags that the builder factory fills in before
 * it creates a base or incremental snapshot builder.
 */
namespace Replay.Core.Implementation.O3E.VolumeSnapshot
{
    public class O3EVolumeSnapshotCreateParameters
    {   
        public ulong TotalCapacityInBytes {get; set;}
        public bool Raw { get; set; }
        public bool Replication { get; set; }
        public bool Incomplete { get; set; }
        public bool DirectToTarget { get; set; }
        public bool Migration { get; set; }
        public bool DirectReplication { get; set; }
        public string EncryptionKeyId { get; set; }
    }
}
