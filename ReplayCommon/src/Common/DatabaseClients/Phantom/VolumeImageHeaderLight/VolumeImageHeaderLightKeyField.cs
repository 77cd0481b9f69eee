/*
 * Keys a light volume image header by the volume Guid, the epoch and the agent Guid. Fields
 * reports them under the names Id, Number and AgentId.
 */
namespace Replay.Common.DatabaseClients.Phantom.VolumeImageHeaderLight
{
    using System;
    using System.Collections.Generic;
    using DatabaseClient.Contracts.DatabaseClient;

    /// <summary>
    /// The key of a light volume image header: its volume, epoch and agent.
    /// </summary>
    public class VolumeImageHeaderLightKeyField : IKey
    {
        /// <summary>
        /// The parameter names differ from the property names: volumeId is stored as Id, and epoch
        /// is stored as Number.
        /// </summary>
        public VolumeImageHeaderLightKeyField(Guid volumeId, uint epoch, Guid agentId)
        {
            Id = volumeId;
            Number = epoch;
            AgentId = agentId;
        }

        public Guid Id { get; }

        public uint Number { get; }

        public Guid AgentId { get; }

        public IEnumerable<KeyValuePair<string, object>> Fields
        {
            get
            {
                // Gives the same names, order and types as VolumeImageHeaderKeyField, so one
                // volume, epoch and agent yield equal field lists in both.
                return new[]
                {
                    new KeyValuePair<string, object>("Id", Id),
                    new KeyValuePair<string, object>("Number", Number),
                    new KeyValuePair<string, object>("AgentId", AgentId)
                };
            }
        }
    }
}
