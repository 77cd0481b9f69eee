/*
 * Turns repository storage group info into display info, copying the name, both throughputs and
 * the cleaner status unchanged.
 */
using Replay.Core.Contracts.O3E.Phantom;
using System.Dynamic;
using System.Linq;

namespace Replay.Core.Implementation.O3E.Phantom.ServerManagement
{
    public static class O3EStorageGroupDisplayInfoCollectionExtension
    {
        public static O3EStorageGroupDisplayInfoCollection ToDisplayInfo(this O3ERepositoryStorageGroupInfoCollection collection)
        {
         
            // The savings are divided by 100.0, which gives a floating-point fraction even for
            // integer input: a CompressionSavings of 45 becomes 0.45, not the integer 0.
            return new O3EStorageGroupDisplayInfoCollection(collection.Select(x => new O3EStorageGroupDisplayInfo
            {
                Name = x.Name,
                Compression = x.CompressionSavings / 100.0,
                Deduplication = x.DedupeSavings / 100.0,
                ReadThroughput = x.ReadThroughput,
                WriteThroughput = x.WriteThroughput,
                CleanerStatus = x.CleanerStatus
            }).ToList());
        }
    }
}
