/*
 * Creates, queues, cancels and deletes clones of volume snapshots, each a separate data file for
 * one snapshot named agent#volume#epoch. StartCreatingCloneOfSnapshot can reuse a finished clone
 * file or return the task already running or queued for that snapshot. Otherwise it builds a new
 * unstarted task that copies the snapshot into an unfinished file and then renames that file into
 * place. Started contexts sit in an in-progress list and unstarted ones in a queue, and one lock
 * guards both; each task's continuation removes its context and starts the oldest queued one while
 * fewer than the limit run. Cancel methods take contexts out of the lists under the lock, then
 * cancel their tokens and wait outside it, and a full default device or Dispose cancels every
 * clone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Implementation;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Core.Implementation.O3E.DR;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E
{
    // ReSharper disable once ClassNeverInstantiated.Global
    class O3ESnapshotClonesFactory : IO3ESnapshotClonesFactory
    {
        /// <summary>
        /// Pairs a snapshot name with its clone task and the token source that cancels it; both
        /// lists are searched by this name.
        /// </summary>
        private sealed class CloneFileContext
        {
            public CloneFileContext(string snapshotName, Task<O3ESnapshotCloneDescription> task,
                CancellationTokenSource cancellationTokenSource)
            {
                SnapshotName = snapshotName;
                Task = task;
                CancellationTokenSource = cancellationTokenSource;
            }

            public string SnapshotName { get; private set; }
            public Task<O3ESnapshotCloneDescription> Task { get; private set; }
            public CancellationTokenSource CancellationTokenSource { get; set; }
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Contexts whose tasks have been started; a context leaves this list in its task's
        /// continuation or when a cancel method takes it out.
        /// </summary>
        private readonly IList<CloneFileContext> _cloningTasksInProgress;
        /// <summary>
        /// Contexts whose tasks were created but not started, kept in arrival order; the
        /// continuation always takes the first, so the queue is served oldest first.
        /// </summary>
        private readonly IList<CloneFileContext> _cloningTasksInQueue;
        private readonly IO3EVolumeSnapshotRegistryInternal _volumeSnapshotRegistry;
        /// <summary>
        /// Guards both lists; every read or change of them in this class happens inside this lock.
        /// </summary>
        private readonly object _usefulLockObject;
        /// <summary>
        /// Caps only starts made without force. With 0, every non-forced request is queued, and a
        /// queued task then starts only when a later call forces it.
        /// </summary>
        private readonly uint _maxConcurrentClones;
        private bool _disposed;

        public O3ESnapshotClonesFactory(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry,
            uint maxConcurrentClones)
        {
            _maxConcurrentClones = maxConcurrentClones;
            _volumeSnapshotRegistry = volumeSnapshotRegistry;
            _cloningTasksInProgress = new List<CloneFileContext>();
            _cloningTasksInQueue = new List<CloneFileContext>();
            _usefulLockObject = new object();
            // Subscribes on the default device only; Dispose removes the same handler from it.
            _volumeSnapshotRegistry.DefaultDevice.DeviceIsFull += DeviceIsFullHandler;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling", Justification = "Appeared after migration to latest CA")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope", Justification = "No")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity", Justification = "I don't see complexity here")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No more exceptions")]
        public Task<O3ESnapshotCloneDescription> StartCreatingCloneOfSnapshot(IO3EVolumeSnapshot snapshot,
            bool forceStartCreation)
        {
            // in case we don't need cloning
            if (snapshot.Specification.Origin == O3EVolumeSnapshotOrigin.CloneOfSyntheticBaseSnapshot)
            {
                _logger.Trace("Snapshot '{0}' has origin '{1}' which does not need cloning", snapshot.Specification.Name,
                    snapshot.Specification.Origin);

                // Callers get null rather than a task here, so they must check before waiting on
                // the result.
                return null;
            }

            // The cast throws InvalidCastException when the snapshot does not implement the
            // internal interface, which supplies the device and the source data file.
            var snapshotInternal = (IO3EVolumeSnapshotInternal)snapshot;
            var device = snapshotInternal.Device;
            string cloneFullPath;

            var snapshotName = snapshot.Specification.Name;

            Guid agentId;
            Guid driverVolumeId;
            uint epoch;

            // Throws before the lock is taken if the name is not in agent#volume#epoch form; the
            // parsed parts address both the final and the unfinished clone paths.
            ExtractAgentIdVolumeIdEpochFromSnapshotName(snapshotName, out agentId, out driverVolumeId, out epoch);

            cloneFullPath = O3EPath.BuildSnapshotBlankFilePath(device, _volumeSnapshotRegistry.RepositoryId, agentId,
                driverVolumeId, epoch);

            // The whole lookup-and-enqueue sequence runs under the lock, so two calls for the same
            // snapshot cannot both create a task; the second finds the first one's context.
            lock (_usefulLockObject)
            {
                CloneFileContext context = _cloningTasksInProgress.FirstOrDefault(x => x.SnapshotName == snapshotName);

                // in case the clone creation for that exact snapshot is currently in progress - return that task
                if (context != null)
                {
                    return context.Task;
                }


                // in case the clone already exists, just return it
                if (device.FileExists(cloneFullPath))
                {
                    _logger.Debug("File '{0}' exist. Will use it as clone of snapshot '{1}'", cloneFullPath, snapshotName);

                    // This task is started at once and is kept in neither list, so each call in
                    // this case opens the file anew and no cancel method can reach it.
                    return Task<O3ESnapshotCloneDescription>.Factory.StartNew(() =>
                    {
                        var dataFile = snapshotInternal.VolumeSnapshotRegistry.CreateOrOpenDataFile(device,
                            cloneFullPath, O3EContentType.SnapshotOrClone);

                        var result = new O3ESnapshotCloneDescription
                        {
                            CloneDataFile = dataFile,
                            IsCloneSyntheticBase = IsFileSyntheticBase(dataFile)
                        };

                        return result;
                    });
                }


                // Only this method looks in the queue; CancelCreatingCloneOfSnapshot searches the
                // in-progress list alone.
                context = _cloningTasksInQueue.FirstOrDefault(x => x.SnapshotName == snapshotName);

                // in case the clone creation for that exact snapshot is currently in queue
                if (context != null)
                {
                    // if force start is needed
                    if (forceStartCreation)
                    {
                        // The context leaves the queue before Start, so another clone's
                        // continuation cannot try to start the same task a second time, which
                        // Task.Start would reject.
                        _cloningTasksInQueue.Remove(context);
                        _cloningTasksInProgress.Add(context);
                        context.Task.Start();
                    }

                    return context.Task;
                }

                _logger.Debug("No clones of snapshot '{0}' are available. Will put creation task to queue now",
                    snapshotName);

                var cancellationTokenSource = new CancellationTokenSource();

                // The task is created unstarted and bound to the token, so a cancel before Start
                // ends it as cancelled without running the body.
                var cloningTask = new Task<O3ESnapshotCloneDescription>(() =>
                {
                    // Runs first so a lack of space fails the clone before any file is made.
                    device.CheckForFreeSpace();

                    var fullUnfinishedClonePath = O3EPath.BuildUnfinishedSnapshotBlankFilePath(device,
                        _volumeSnapshotRegistry.RepositoryId,
                        agentId, driverVolumeId, epoch);

                    // A leftover unfinished file from an interrupted attempt is removed so the
                    // copy starts from an empty file.
                    if (device.FileExists(fullUnfinishedClonePath))
                    {
                        var unfinishedDataFile = snapshotInternal.VolumeSnapshotRegistry.CreateOrOpenDataFile(device,
                            fullUnfinishedClonePath, O3EContentType.SnapshotOrClone);

                        unfinishedDataFile.Delete();
                    }

                    IO3EDataFile cloneDataFile;

                    // Both the reader and the clone writer are disposed before the rename, so the
                    // file is no longer being written when it moves to its final path.
                    using (var reader = snapshotInternal.SnapshotDataFile.StartReading())
                    {
                        cloneDataFile = snapshotInternal.VolumeSnapshotRegistry.CreateOrOpenDataFile(device,
                            fullUnfinishedClonePath, O3EContentType.SnapshotOrClone);


                        try
                        {
                            using (var cloneWriter = cloneDataFile.StartWriting())
                            {
                                // Cancellation reaches the copy only through this token. On
                                // cancellation or any failure, the partial file is deleted and the
                                // exception is rethrown, so the task faults or ends cancelled.
                                reader.MergeTo(cloneWriter, cancellationTokenSource.Token);
                            }
                        }
                        catch
                        {
                            cloneDataFile.Delete();
                            throw;
                        }
                    }

                    try
                    {
                        // Renaming only after a full copy is what lets the final path mean
                        // "complete"; a failed rename deletes the unfinished file and rethrows.
                        cloneDataFile.Rename(cloneFullPath);
                    }
                    catch
                    {
                        cloneDataFile.Delete();
                        throw;
                    }

                    _logger.Debug("Clone of snapshot '{0}' has been created and located at '{1}'", snapshotName,
                        cloneFullPath);


                    // A freshly copied clone is always reported as not a synthetic base.
                    var result = new O3ESnapshotCloneDescription
                    {
                        CloneDataFile = cloneDataFile,
                        IsCloneSyntheticBase = false
                    };

                    return result;
                }, cancellationTokenSource.Token, TaskCreationOptions.LongRunning);

                context = new CloneFileContext(snapshotName, cloningTask, cancellationTokenSource);

                // This continuation runs however the clone ends, including after cancellation. The
                // cancel methods remove such contexts from the lists themselves.
                cloningTask.ContinueWith(parent =>
                {
                    // Only the logging depends on the outcome; the list update below runs however
                    // the task ended.
                    if (!parent.IsCompletedSuccessfully())
                    {
                        _logger.ErrorException(parent.Exception, "Creating clone of snapshot '{0}' has failed",
                            snapshotName);
                    }

                    try
                    {
                        lock (_usefulLockObject)
                        {
                            // Remove does nothing when a cancel method has already taken the
                            // context out.
                            _cloningTasksInProgress.Remove(context);

                            // Starts at most one queued task per finished task. Example: limit 2,
                            // A and B running, C and D queued; A ends, the count drops to 1, so C
                            // starts and D waits. Had E been force-started beside A and B, A
                            // ending leaves 2 running and nothing starts.
                            if (_cloningTasksInProgress.Count < _maxConcurrentClones &&
                                _cloningTasksInQueue.Any())
                            {
                                var taskToStart = _cloningTasksInQueue.First();
                                _cloningTasksInQueue.Remove(taskToStart);
                                taskToStart.Task.Start();
                                _cloningTasksInProgress.Add(taskToStart);

                                _logger.Debug("Clone creation task of snapshot '{0}' has started",
                                    taskToStart.SnapshotName);
                            }
                        }
                    }
                    catch (Exception cloningQueUpdateException)
                    {
                        _logger.ErrorException(cloningQueUpdateException,
                            "Cloning queue management logic failed for some reason");
                    }
                });

                // A forced start ignores the limit, so the in-progress count can go above it.
                if (_cloningTasksInProgress.Count < _maxConcurrentClones ||
                    forceStartCreation /*put it to the process even in case of queue already processes parallel clones*/)
                {
                    context.Task.Start();
                    _cloningTasksInProgress.Add(context);

                    _logger.Debug("Clone creation task of snapshot '{0}' has started", context.SnapshotName);
                }
                else
                {
                    _cloningTasksInQueue.Add(context);

                    _logger.Debug("Clone creation task of snapshot '{0}' has been put to queue",
                        context.SnapshotName);
                }

                // Returned even when only queued, so the caller may hold a task that has not
                // started yet.
                return cloningTask;
            }
        }


        public bool CancelCreatingCloneOfSnapshot(Guid agentId, Guid driverVolumeId, uint epoch)
        {
            // Builds the name in the same agent#volume#epoch form that the name parser splits, so
            // lookups match names made by StartCreatingCloneOfSnapshot.
            var snapshotName = string.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}", agentId, driverVolumeId,
                epoch);

            CloneFileContext context;

            lock (_usefulLockObject)
            {
                // Only started clones are searched; a queued clone is not found, stays queued, and
                // the method returns false.
                context = _cloningTasksInProgress.FirstOrDefault(x => x.SnapshotName == snapshotName);

                if (context != null)
                {
                    _cloningTasksInProgress.Remove(context);
                }
            }

            if (context != null)
            {
                // The wait runs outside the lock, so other callers and the task's own continuation
                // are not held up while the copy stops.
                CancelCloningInternal(context).Wait();
            }

            // True means a started clone was cancelled and its task has ended, whatever that
            // outcome was.
            return context != null;
        }

        public void CancelCreatingOfAllClones()
        {
            IList<CloneFileContext> contexts;
            IList<CloneFileContext> queuedContexts;

            lock (_usefulLockObject)
            {
                // The started and queued contexts are copied before the lists are cleared. Queued
                // contexts never started, so cancelling their tokens is enough to end their tasks.
                contexts = _cloningTasksInProgress.ToList();
                // Both lists are copied and cleared under the lock, so no continuation can start a
                // queued task once this method has taken them.
                queuedContexts = _cloningTasksInQueue.ToList();

                _cloningTasksInQueue.Clear();
                _cloningTasksInProgress.Clear();
            }

            foreach (var queuedContext in queuedContexts)
            {
                queuedContext.CancellationTokenSource.Cancel();
            }

            // Blocks until every started task has ended; CancelCloningInternal swallows errors
            // from waiting, so cancelled or failed clones do not make WaitAll throw.
            Task.WaitAll(contexts.Select(CancelCloningInternal).ToArray());
        }

        /// <summary>
        /// Reports unfinished clone files left in the agent's blanks directory as snapshot names,
        /// and returns an empty list when that directory is absent.
        /// </summary>
        public IEnumerable<string> GetUnfinishedClonesForAgent(Guid agentId)
        {
            var list = new List<string>();
            var device = _volumeSnapshotRegistry.GetAgentRelatedDevice(agentId);
            var directoryPath = O3EPath.BuildSnapshotBlanksDirectoryPath(device, _volumeSnapshotRegistry.RepositoryId,
                agentId);

            var deviceInternal = (IO3EDeviceInternal)device;

            if (deviceInternal.DirectoryExists(directoryPath))
            {
                var directory = deviceInternal.OpenDirectory(directoryPath, false, true);

                var unfinishedCloneFiles =
                    directory.Files.Where(x => x.Name.EndsWith("snapshot-blank-unfinished", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                foreach (var file in unfinishedCloneFiles)
                {
                    // Example: a file named "X-snapshot-blank-unfinished" yields "X", which
                    // DeleteUnfinishedClone later parses back into agent, volume and epoch.
                    var snapshotName = file.Name.Replace("-snapshot-blank-unfinished", string.Empty);
                    list.Add(snapshotName);
                    _logger.Debug("Found leftover clone of snapshot '{0}'", snapshotName);
                }
            }

            return list;
        }

        public void DeleteUnfinishedClone(string snapshotName)
        {
            Guid agentId;
            Guid driverVolumeId;
            uint epoch;
            // The name is parsed here only to find the agent's device; the overload parses it
            // again for the file path.
            ExtractAgentIdVolumeIdEpochFromSnapshotName(snapshotName, out agentId, out driverVolumeId, out epoch);

            var device = _volumeSnapshotRegistry.GetAgentRelatedDevice(agentId);

            DeleteUnfinishedClone(snapshotName, device);
        }

        /// <summary>
        /// Deletes the unfinished file only when it exists, and leaves both task lists untouched.
        /// </summary>
        public void DeleteUnfinishedClone(string snapshotName, IO3EDevice device)
        {
            Guid agentId;
            Guid driverVolumeId;
            uint epoch;

            ExtractAgentIdVolumeIdEpochFromSnapshotName(snapshotName, out agentId, out driverVolumeId, out epoch);

            var unfinishedCloneFilePath = O3EPath.BuildUnfinishedSnapshotBlankFilePath(device,
                _volumeSnapshotRegistry.RepositoryId, agentId,
                driverVolumeId, epoch);

            var deviceInternal = (IO3EDeviceInternal)device;

            if (deviceInternal.FileExists(unfinishedCloneFilePath))
            {
                var dataFile = _volumeSnapshotRegistry.CreateOrOpenDataFile(deviceInternal, unfinishedCloneFilePath,
                    O3EContentType.SnapshotOrClone);

                dataFile.Delete();
            }
        }

        public void DeleteClone(Guid agentId, Guid driverVolumeId, uint epoch)
        {
            _logger.Debug("Deleting snapshot clone  of Agent '{0}' for Volume Image: '{1}:{2}'", agentId, driverVolumeId,
                epoch);
            // The device is looked up from the agent, then the overload does the work.
            var device = (IO3EDeviceInternal)_volumeSnapshotRegistry.GetAgentRelatedDevice(agentId);
            DeleteClone(agentId, driverVolumeId, epoch, device);
        }

        public void DeleteClone(Guid agentId, Guid driverVolumeId, uint epoch, IO3EDevice device)
        {
            var deviceInternal = (IO3EDeviceInternal)device;

            // in case the clone creation is already in progress - stop it and delete unfinished file
            if (CancelCreatingCloneOfSnapshot(agentId, driverVolumeId, epoch))
            {
                var unfinishedCloneFilePath = O3EPath.BuildUnfinishedSnapshotBlankFilePath(device,
                    _volumeSnapshotRegistry.RepositoryId, agentId,
                    driverVolumeId, epoch);

                var dataFile = _volumeSnapshotRegistry.CreateOrOpenDataFile(deviceInternal, unfinishedCloneFilePath,
                    O3EContentType.SnapshotOrClone);

                dataFile.Delete();

                _logger.Debug("Unfinished snapshot clone '{0}' deleted", unfinishedCloneFilePath);
            }
                // otherwise - delete the clone file
            else
            {
                // Without a running clone, the finished clone file is removed if present; a
                // missing file is not an error.
                var cloneFilePath = O3EPath.BuildSnapshotBlankFilePath(device, _volumeSnapshotRegistry.RepositoryId,
                    agentId, driverVolumeId, epoch);

                if (deviceInternal.FileExists(cloneFilePath))
                {
                    var file = _volumeSnapshotRegistry.CreateOrOpenDataFile(deviceInternal, cloneFilePath,
                        O3EContentType.SnapshotOrClone);

                    file.Delete();

                    _logger.Debug("Deleted existing  snapshot clone '{0}'", cloneFilePath);

                    // remove dir if all files are deleted
                    var parentDir = O3EPath.GetParent(cloneFilePath);
                    var parent = device.OpenDirectory(parentDir, false, true);
                    if (!parent.Files.Any())
                    {
                        parent.Delete();
                    }
                }
            }
        }

        public void DeleteAllClones(Guid agentId)
        {
            // Cancels and waits for clones of every agent, not only this one, because the lists
            // are not split by agent.
            CancelCreatingOfAllClones();

            var device = (IO3EDeviceInternal)_volumeSnapshotRegistry.GetAgentRelatedDevice(agentId);

            var clonesDirectoryPath = O3EPath.BuildSnapshotBlanksDirectoryPath(device,
                _volumeSnapshotRegistry.RepositoryId,
                agentId);

            // Holding the lock keeps StartCreatingCloneOfSnapshot from checking for files or
            // enqueuing while the directory is removed.
            lock (_usefulLockObject)
            {
                if (device.DirectoryExists(clonesDirectoryPath))
                {
                    var directory = device.OpenDirectory(clonesDirectoryPath, false, true);
                    // Counted before the delete, only for the log line.
                    var count = directory.Files.Count();
                    directory.Delete();

                    _logger.Debug("Successfully deleted '{0}' files of snapshot clones at '{1}'", count, clonesDirectoryPath);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Works only on the disposing path, and _disposed makes repeated calls do nothing; all
        /// started clones are cancelled and waited on before the device handler is removed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;

            if (_disposed) return;

            CancelCreatingOfAllClones();

            // Checked for null before unsubscribing from the default device.
            if (_volumeSnapshotRegistry.DefaultDevice != null)
            {
                _volumeSnapshotRegistry.DefaultDevice.DeviceIsFull -= DeviceIsFullHandler;
            }

            _disposed = true;
        }

        /// <summary>
        /// Raised by the default device; cancels and waits for all clones on the raising thread.
        /// </summary>
        private void DeviceIsFullHandler(Object sender, EventArgs e)
        {
            CancelCreatingOfAllClones();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No more exceptions")]
        private static Task CancelCloningInternal(CloneFileContext context)
        {
            context.CancellationTokenSource.Cancel();

            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var ready = false;

                    while (!ready)
                    {
                        ready = context.Task.Wait(TimeSpan.FromSeconds(30));

                        if (!ready)
                        {
                            _logger.Warn("Still waiting cloning of snapshot '{0}' to complete", context.SnapshotName);
                        }
                    }
                }
                catch (Exception exception)
                {
                    _logger.DebugException(exception, "Waiting for completion of cloning '{0}' snapshot has failed",
                        context.SnapshotName);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Splits on "#" keeping empty parts, and exactly three parts are required. Example:
        /// "g1#g2#7" with valid GUIDs gives epoch 7; "g1#g2" or "g1#g2#7#x" throws
        /// ArgumentException; a bad GUID fails in Guid.Parse; an epoch of "-1" or above the uint
        /// range fails in uint.Parse.
        /// </summary>
        private static void ExtractAgentIdVolumeIdEpochFromSnapshotName(string name, out Guid agentId,
            out Guid volumeDriverId, out uint epochNumber)
        {
            var parts = name.Split(new[] { "#" }, StringSplitOptions.None);
            if (parts.Count() != 3)
            {
                throw new ArgumentException(O3ELocalization.SnapshotInvalidName, "name");
            }

            agentId = Guid.Parse(parts[0]);
            volumeDriverId = Guid.Parse(parts[1]);
            epochNumber = uint.Parse(parts[2], CultureInfo.InvariantCulture);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters",
         MessageId = "dataFile", Justification = "Will be implemented one day")]
        private static bool IsFileSyntheticBase(IO3EDataFile dataFile)
        {
            return false;
        }
    }
}
