/*
 * Holds the state of one remote mount: its identity, mount type, display and GUID names, remote IP
 * address, agent, volume image, recovery point and the replay engine connections behind it.
 * MountInfo turns that state into a new RemoteMountInfo on each read. Disconnect starts closing
 * the connections that still have a mounted image and leaves the caller to await the returned
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Mounts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.ReplayEngine;

namespace Replay.Core.Implementation.Mounts
{
    /// <summary>
    /// Contains the mounted remote image.
    /// </summary>
    public class RemoteMountItem : IRemoteMountItem
    {
        private readonly Collection<IReplayEngineConnection> _replayEngineConnections;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteMountItem"/> class.
        /// </summary>
        /// <param name="replayEngineConnections">Replay Engine connections associated with this remote mount item.</param>
        public RemoteMountItem(IEnumerable<IReplayEngineConnection> replayEngineConnections)
        {
            // ToList copies the incoming sequence once, so it is enumerated only here and later
            // changes to the caller's source do not reach this item. The collection itself is
            // still handed out by Connections and can be changed through it.
            _replayEngineConnections = new Collection<IReplayEngineConnection>(replayEngineConnections.ToList());
        }

        /// <inheritdoc />
        public MountType MountType { get; set; }

        /// <inheritdoc />
        public Guid Id { get; set; }

        /// <inheritdoc />
        public string MountedVolumeGuidName { get; set; }

        /// <inheritdoc />
        public string MountedVolumeDisplayName { get; set; }

        /// <inheritdoc />
        public string RemoteMachineIpAddress { get; set; }

        /// <inheritdoc />
        public AgentInfo AgentInfo { get; set; }

        /// <inheritdoc />
        public IVolumeImage VolumeImage { get; set; }

        /// <inheritdoc />
        public IRecoveryPoint RecoveryPoint { get; set; }

        /// <inheritdoc />
        public Collection<IReplayEngineConnection> Connections
        {
            get { return _replayEngineConnections; }
        }

        /// <inheritdoc />
        public IEnumerable<Guid> ConnectionIds
        {
            // The projection is lazy and reflects the connections present when the result is
            // enumerated, not when the property was read.
            get { return _replayEngineConnections.Select(x => x.Id); }
        }

        /// <inheritdoc />
        public RemoteMountInfo MountInfo
        {
            get
            {
                // VolumeImage and RecoveryPoint are both dereferenced here, so both must be set
                // before this property is read. Each read builds a fresh snapshot.
                return new RemoteMountInfo(MountType)
                {
                    Id = Id,
                    AgentInfo = AgentInfo,
                    VolumeImageInfo = VolumeImage.GetInfo(),
                    RecoveryPointInfo = RecoveryPoint.GetInfo(),
                    RemoteMachineIpAddress = RemoteMachineIpAddress,
                    MountType = MountType,
                    MountedVolumeDisplayName = MountedVolumeDisplayName,
                    MountedVolumeGuidName = MountedVolumeGuidName
                };
            }
        }

        /// <inheritdoc />
        public IEnumerable<Task> Disconnect()
        {
            var disconnectTasks = new List<Task>();

            foreach (IReplayEngineConnection connection in _replayEngineConnections)
            {
                // Null entries and connections without a mounted image are skipped; if none
                // qualify, an empty list is returned.
                if (connection != null && connection.MountedImage != null)
                {
                    // The close tasks are only collected here, not awaited.
                    disconnectTasks.Add(connection.SafeClose());
                }
            }

            return disconnectTasks;
        }
    }
}
