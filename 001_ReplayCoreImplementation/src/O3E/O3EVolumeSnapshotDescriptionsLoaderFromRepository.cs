using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.O3E
{
    // Format of the predefined files in the directory indicate the snapshot state. These files disappear as the snapshot gets
    // created and are replaced with the files shown on the right.
    //
    // The general sequence in which snapshots get created is as follows:
    // 1) Directory is created
    // 2) Snapshot writer is opened:
    //    a) If deduplication is enabled, super epoch file becomes 'condemned', meaning old files are about to be deleted
    // 3) Files in the snapshot are replaced with new data as the epoch is being written
    // 4) The epoch is refreshed, and the files from the super epoch are removed
    // 5) Files are closed and flushed and now the
    //    a) If deduplication is disabled, epoch snapshot is marked as 'completed', indicating that new snapshot file now replaced the
    //       old one. This step is skipped if deduplication is enabled.
    //    b) If deduplication is enabled, old files are removed, and the final epoch files are marked as 'fine-and-shiny'.
    //
    // According to items 2a and 4 above, when deduplication is enabled, if the crash happens between these two steps, the epoch becomes 'condemned'
    // preventing epoch overwrites. Deduplication also enables Virtual Recovery during seeding and planned cutover. That means that yet another snapshot
    // is required as the guest is continuously enabled. The snapshot is called super epoch, and it inherits all the hashes from the closest to it in the sequence
    // of epoch snapshot. This, however, means that any new snapshot that includes records that are deduped must delete the super epoch file to 1) eliminate
    // the possibility of creating inconsistent record state in it, and to 2) preserve the possibility of the virtual recovery enablement (as enablement also
    // includes deduped record lookup).
    //
    // Directory state:
    // directory does not exist - 'stranger'
    // empty directory - 'renegade'
    // metadata.xml, and/or bitmap files, and/or individual file, and 'condemned' - 'condemned'
    // metadata.xml, bitmap files, and 'fine-and-shiny' - 'fine-and-shiny'
    // metadata.xml, bitmap files, but no 'fine-and-shiny' - 'completed'
    internal class O3EVolumeSnapshotDescriptionsLoaderFromRepository
    {
        /// <summary>
        /// Devices are scanned in array order and their snapshots appended one device after
        /// another, so an empty array yields an empty result.
        /// </summary>
        private readonly IO3EDeviceInternal[] _devices;
        private readonly O3ERepositoryId _repositoryId;
        
        public O3EVolumeSnapshotDescriptionsLoaderFromRepository(O3ERepositoryId repositoryId, params IO3EDeviceInternal[] devices)
        {
            _devices = devices;
            _repositoryId = repositoryId;
        }

        public IEnumerable<O3EVeryShortSnapshotDescription> Load()
        {
            var result = new List<O3EVeryShortSnapshotDescription>();

            foreach (var device in _devices)
            {
                // Each device's list is disposed once its items are copied out, so the returned
                // list never refers to it.
                using (IConcurrentList<O3EVeryShortSnapshotDescription> snapshotsFromCurrentDevice = LoadSnapshotsFromDevice(device))
                {
                    result.AddRange(snapshotsFromCurrentDevice);
                }
            }

            return result;
        }

        private IConcurrentList<O3EVeryShortSnapshotDescription> LoadSnapshotsFromDevice(IO3EDeviceInternal device)
        {
            var result = new ConcurrentList<O3EVeryShortSnapshotDescription>();

            // The directory is opened per device because each device stores its own snapshots for
            // this repository.
            string snapshotsDirectory = O3EPath.BuildSnapshotsDirectoryPath(device, _repositoryId);
            IO3EDirectory device3Edirectory = device.OpenDirectory(snapshotsDirectory, false, true);

            // Iterate over agents
            var agentDirectories = device3Edirectory.Subdirectories.ToList();

            // At most eight agent directories are scanned at once, and fewer on machines with
            // fewer cores; with four cores the limit is four.
            var maxConcurrentThreads = Math.Min(Environment.ProcessorCount, 8);

            var concurrencyOptions = new ParallelOptions { MaxDegreeOfParallelism = maxConcurrentThreads };
            
            // Agents run in parallel, so the shared result must be a concurrent list; snapshots
            // come out in no fixed order across agents.
            Parallel.ForEach(agentDirectories, concurrencyOptions, agentDirectory =>
                {
                    var volumeDirectories = agentDirectory.Subdirectories.ToList();
                    foreach (var volumeDirectory in volumeDirectories)
                    {
                        var snapshotDirectories = volumeDirectory.Subdirectories.ToList();
                        foreach (var snapshotDirectory in snapshotDirectories)
                        {
                            // Directory names must parse as a Guid for agent and volume and as an
                            // invariant-culture unsigned integer for the epoch; any other name
                            // throws and ends the whole load.
                            var currentSnapshot = LoadSnapshotFromDirectory(snapshotDirectory, Guid.Parse(agentDirectory.Name), Guid.Parse(volumeDirectory.Name), uint.Parse(snapshotDirectory.Name, CultureInfo.InvariantCulture));
                            if (currentSnapshot != null)
                                result.Add(currentSnapshot);
                        }
                    }
                }
            );
            return result;
        }

        /// <summary>
        /// Marker files are checked in a fixed precedence, so a directory holding both
        /// 'fine-and-shiny' and 'condemned' counts as completed.
        /// </summary>
        private static O3EVeryShortSnapshotDescription LoadSnapshotFromDirectory(IO3EDirectory snapshotDirectory, Guid agentId, Guid volumeDriverId, uint epochNumber)
        {
            var snapshot = new O3EVeryShortSnapshotDescription
                {
                    AgentId = agentId,
                    DriverVolumeId = volumeDriverId,
                    Epoch = epochNumber
                };

            var allFiles = snapshotDirectory.Files.ToList();

            // With no marker file at all the snapshot is reported as incomplete.
            if (allFiles.Any(x => x.Name == "fine-and-shiny"))
                snapshot.CreationState = O3EVolumeSnapshotCreationState.Completed;
            else if (allFiles.Any(x => x.Name == "condemned"))
                snapshot.CreationState = O3EVolumeSnapshotCreationState.Failed;
            else if (allFiles.Any(x => x.Name == "renegade"))
                snapshot.CreationState = O3EVolumeSnapshotCreationState.Failed;
            else if (allFiles.Any(x => x.Name == "stranger"))
                snapshot.CreationState = O3EVolumeSnapshotCreationState.Uninitialized;
            else
                snapshot.CreationState = O3EVolumeSnapshotCreationState.Incomplete;
            
            return snapshot;
        }
    }
}
